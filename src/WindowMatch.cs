/*
 * Describes a saved window by title, class name, process name and an ordinal, and tests it against
 * live WindowInfo entries at several levels of strictness. BasicMatches compares two windows
 * exactly. Matches treats empty saved fields as wildcards. MatchesIgnoringTitle and TitleMatches
 * split that test in two, so the resolver can choose among look-alike windows first by process and
 * class and then by title. Describe builds a short label.
 */
using System;
using System.Web.Script.Serialization;

namespace HuntMultiView {
    // Identity + ordinal addressing of a window. The handle of the *current*
    // instance is deliberately not part of the match, so a saved profile
    // still binds after the target restarts. Several matching windows are
    // told apart by ordinal — their position in the stable
    // (process-id → handle) sequence.
    internal sealed class WindowMatch {
        public string Title { get; set; }
        public string ClassName { get; set; }
        public string ProcessName { get; set; }
        public int Ordinal { get; set; }

        public static WindowMatch FromWindow(WindowInfo w, int ordinal) {
            return new WindowMatch {
                Title = w.Title,
                ClassName = w.ClassName,
                ProcessName = w.ProcessName,
                Ordinal = ordinal,
            };
        }

        // Equality on identity fields only — NOT the ordinal.
        public static bool BasicMatches(WindowInfo a, WindowInfo b) {
            if (a == null || b == null) return false;
            // Null fields are read as empty strings, so a null and an empty process name compare
            // equal; process names ignore case, while class and title are case-sensitive.
            return string.Equals(a.ProcessName ?? string.Empty, b.ProcessName ?? string.Empty,
                                 StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.ClassName ?? string.Empty, b.ClassName ?? string.Empty,
                                 StringComparison.Ordinal)
                && string.Equals(a.Title ?? string.Empty, b.Title ?? string.Empty,
                                 StringComparison.Ordinal);
        }

        // Only the non-empty criteria of the match are compared.
        public bool Matches(WindowInfo w) {
            if (w == null) return false;
            // An empty or null saved field accepts any value, so a match with all three fields
            // empty accepts every non-null window.
            bool processOk = string.IsNullOrEmpty(ProcessName)
                || string.Equals(ProcessName, w.ProcessName, StringComparison.OrdinalIgnoreCase);
            bool classOk = string.IsNullOrEmpty(ClassName)
                || string.Equals(ClassName, w.ClassName, StringComparison.Ordinal);
            bool titleOk = string.IsNullOrEmpty(Title)
                || string.Equals(Title, w.Title, StringComparison.Ordinal);
            return processOk && classOk && titleOk;
        }

        // Process + class only, title ignored.
        public bool MatchesIgnoringTitle(WindowInfo w) {
            if (w == null) return false;
            bool processOk = string.IsNullOrEmpty(ProcessName)
                || string.Equals(ProcessName, w.ProcessName, StringComparison.OrdinalIgnoreCase);
            bool classOk = string.IsNullOrEmpty(ClassName)
                || string.Equals(ClassName, w.ClassName, StringComparison.Ordinal);
            return processOk && classOk;
        }

        public bool TitleMatches(WindowInfo w) {
            if (w == null) return false;
            return string.IsNullOrEmpty(Title)
                || string.Equals(Title, w.Title, StringComparison.Ordinal);
        }

        public string Describe() {
            string t = Title ?? string.Empty;
            // Titles over 30 characters keep their first 29 plus an ellipsis, giving exactly 30
            // characters; the ordinal is shown one-based, so Ordinal 0 with title "Game" reads
            // "Game #1".
            if (t.Length > 30) t = t.Substring(0, 29) + "…";
            return t + " #" + (Ordinal + 1);
        }
    }
}
