/*
 * Turns a saved WindowMatch back into a live window. Candidates filters the enumerated windows by
 * process and class, ComputeOrdinal gives a window's index in that list when a match is saved, and
 * Resolve uses the stored ordinal to pick among candidates. Resolve never adds to the taken
 * collection, so the caller must record each handle it binds to keep two slots off the same
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HuntMultiView {
    // Binds windows to matches. All open windows that fit a match's
    // process/class are its candidates — stably sorted by process, then
    // handle. The match's ordinal picks its candidate, falling back to the
    // closest free candidate.
    internal static class WindowResolver {
        // Sorted by process id, then handle, for a stable order.
        public static List<WindowInfo> Candidates(WindowMatch match, List<WindowInfo> all) {
            var found = new List<WindowInfo>();
            if (match == null || all == null) return found;
            foreach (WindowInfo w in all) {
                if (match.MatchesIgnoringTitle(w)) {
                    found.Add(w);
                }
            }
            return found.OrderBy(delegate(WindowInfo w) { return w.ProcessId; })
                        .ThenBy(delegate(WindowInfo w) { return w.Handle.ToInt64(); })
                        .ToList();
        }

        // The ordinal of a given window within its candidate family.
        public static int ComputeOrdinal(WindowInfo target, List<WindowInfo> all) {
            if (target == null) return 0;
            // Candidates ignores both the ordinal and the title, so the index counts every window
            // of the same process and class.
            var match = WindowMatch.FromWindow(target, 0);
            var siblings = Candidates(match, all);
            for (int i = 0; i < siblings.Count; i++) {
                if (siblings[i].Handle == target.Handle) return i;
            }
            // A target missing from all yields 0, the same as the first candidate.
            return 0;
        }

        public static WindowInfo Resolve(WindowMatch match, List<WindowInfo> all, ICollection<IntPtr> taken) {
            if (match == null) return null;
            var candidates = Candidates(match, all);
            if (candidates.Count == 0) return null;
            int ord = match.Ordinal;
            // Example: with three candidates and Ordinal 1, the second candidate is returned at
            // once if it is free and its title equals the saved one, or if the saved title is
            // empty.
            if (ord >= 0 && ord < candidates.Count) {
                WindowInfo at = candidates[ord];
                if (!IsTaken(taken, at) && match.TitleMatches(at)) return at;
            }
            // Same title, lowest ordinal distance from the hint.
            WindowInfo closest = ClosestFree(candidates, match, taken, requireTitle: true);
            if (closest != null) return closest;
            // No exact-title window is free: hand over the free candidate
            // without a title, nearest slot first.
            if (ord >= 0 && ord < candidates.Count && !IsTaken(taken, candidates[ord])) {
                return candidates[ord];
            }
            return ClosestFree(candidates, match, taken, requireTitle: false);
        }

        private static bool IsTaken(ICollection<IntPtr> taken, WindowInfo w) {
            return taken != null && w != null && taken.Contains(w.Handle);
        }

        private static WindowInfo ClosestFree(List<WindowInfo> candidates, WindowMatch match,
                                              ICollection<IntPtr> taken, bool requireTitle) {
            WindowInfo best = null;
            long bestDistance = long.MaxValue;
            for (int i = 0; i < candidates.Count; i++) {
                WindowInfo w = candidates[i];
                if (IsTaken(taken, w)) continue;
                if (requireTitle && !match.TitleMatches(w)) continue;
                // Distance is the index gap from the saved ordinal, and the strict comparison
                // keeps the earlier candidate on ties; with ordinal 2 and free candidates at 0 and
                // 4, index 0 wins.
                long distance = Math.Abs((long)i - match.Ordinal);
                if (distance < bestDistance) {
                    bestDistance = distance;
                    best = w;
                }
            }
            return best;
        }
    }
}
