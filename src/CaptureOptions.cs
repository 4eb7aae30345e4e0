/*
 * Holds one shared recording flag; volatile keeps cross-thread reads current.
 */
namespace HuntMultiView
{
    internal static class CaptureOptions
    {
        internal static volatile bool AllowRecording;
    }
}
