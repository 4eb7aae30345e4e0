/*
 * One live top-level window as WindowEnumerator found it: its handle, trimmed title, class name,
 * owning process name and id.
 */
using System;

namespace HuntMultiView
{
    internal sealed class WindowInfo
    {
        public IntPtr Handle { get; set; }
        public string Title { get; set; }
        public string ClassName { get; set; }
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
    }
}
