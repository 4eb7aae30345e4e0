/*
 * Lists the visible, titled top-level windows other than one excluded handle, recording each one's
 * trimmed title, class name and owning process id. The result comes back in a fixed order, so
 * callers see the same sequence on every call. EnumWindows runs the callback synchronously, so the
 * list is complete once that call returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HuntMultiView {
    internal static class WindowEnumerator {
        public static List<WindowInfo> GetWindows(IntPtr exclude) {
            var result = new List<WindowInfo>();
            // Every path returns true, so enumeration continues past skipped windows instead of
            // stopping at the first one.
            NativeMethods.EnumWindows(delegate(IntPtr hWnd, IntPtr lParam) {
                if (hWnd == exclude || !NativeMethods.IsWindowVisible(hWnd)) {
                    return true;
                }
                // Cloaked windows are invisible layers of minimized-to-tray/UWP apps.
                if (NativeMethods.IsCloaked(hWnd)) {
                    return true;
                }
                int length = NativeMethods.GetWindowTextLength(hWnd);
                if (length <= 0) {
                    return true;
                }
                // The capacity is one more than the reported length to leave room for the
                // terminating null; a title that grows between the two calls is cut to this
                // capacity.
                var sb = new StringBuilder(length + 1);
                NativeMethods.GetWindowText(hWnd, sb, sb.Capacity);
                string title = sb.ToString().Trim();
                if (title.Length == 0) {
                    return true;
                }
                var cls = new StringBuilder(256);
                NativeMethods.GetClassName(hWnd, cls, cls.Capacity);
                uint processId;
                NativeMethods.GetWindowThreadProcessId(hWnd, out processId);
                result.Add(new WindowInfo {
                    Handle = hWnd,
                    Title = title,
                    ClassName = cls.ToString(),
                    ProcessName = string.Empty,
                    ProcessId = (int)processId,
                });
                return true;
            }, IntPtr.Zero);
            // Ties on title fall through to class, process id and finally the handle value, so two
            // windows with the same title never swap places between calls.
            return result.OrderBy(delegate(WindowInfo x) { return x.Title; })
                         .ThenBy(delegate(WindowInfo x) { return x.ClassName; })
                         .ThenBy(delegate(WindowInfo x) { return x.ProcessId; })
                         .ThenBy(delegate(WindowInfo x) { return x.Handle.ToInt64(); })
                         .ToList();
        }
    }
}
