/*
 * One tile of the replica: the connected source window and its saved match, the DWM thumbnail and
 * whether it shows a frame, the crop in pixels and as a ratio, the fill override, where the tile
 * was last drawn and from which part of the source, the cached source frame, the manual or
 * automatic minimap region and the hunt-assist switches with their HuntRuntime. Index 4 is the side
 * slot, which carries no timer or rune alert. LayoutModes holds the stored layout codes (1, 2, 4,
 * 14) and TimerPositions the four HUD corners of the slot menu.
 */
using System;
using System.Drawing;

namespace HuntMultiView
{
    internal sealed class SlotState
    {
        /// <summary>
        /// Votes one basis needs, and its lead over the other, before AutoRegionBasis follows it;
        /// votes saturate at AutoVoteCap so a long-held basis can still be overturned in a few
        /// probes.
        /// </summary>
        private const int AutoVotesNeeded = 2;
        private const int AutoVoteCap = 4;
        /// <summary>
        /// Consecutive probes without a frame before a confirmed frame is dropped; one miss is
        /// forgiven because a menu or a tooltip can briefly cover the minimap.
        /// </summary>
        private const int AutoFrameMissLimit = 2;

        private int _autoFrameMisses;

        public SlotState(int index)
        {
            Index = index;
            // Main slots start with every assist switch on, the state legacy presets also get; the
            // side slot never runs them.
            bool main = index < 4;
            HuntEnabled = RuneAlertEnabled = TimerVisible = TimerAlertEnabled = main;
        }

        public int Index;
        public WindowInfo Source;
        public WindowMatch Match;

        // ---- thumbnail ------------------------------------------------------

        public IntPtr Thumbnail;
        /// <summary>
        /// The thumbnail handle the last successful ApplyThumbnailProperties went to; differs from
        /// Thumbnail when a new registration has not been configured yet.
        /// </summary>
        public IntPtr PropertiesHandle;
        /// <summary>
        /// True once DWM accepted properties that make the thumbnail visible.
        /// </summary>
        public bool ThumbnailReady;
        public bool ThumbnailUsesCrop;

        // ---- view geometry --------------------------------------------------

        /// <summary>
        /// Crop in source pixels, recomputed from NormalizedCrop whenever the source size is known
        /// (SlotCropGeometry.Refresh); null shows the whole source.
        /// </summary>
        public Rectangle? Crop;
        public RegionSpec NormalizedCrop;
        /// <summary>
        /// -1 follows the replica's default fill mode; 0 to 2 are MultiViewForm's Fill* values.
        /// </summary>
        public int FillModeOverride = -1;
        /// <summary>
        /// RenderRect is where the tile is drawn in client pixels, RenderSourceRect the part of
        /// the source drawn there, SourceSize the source client size they were computed for.
        /// </summary>
        public Rectangle RenderRect;
        public Rectangle RenderSourceRect;
        public Size SourceSize;
        public SideSourceFrame SourceFrame;
        public IntPtr SourceFrameHandle;

        // ---- analysis region ------------------------------------------------

        /// <summary>
        /// Null means automatic. Otherwise a ratio of RenderRect, or of the slot cell when
        /// ManualRegionUsesSlotBounds is set (presets before schema 5).
        /// </summary>
        public RegionSpec ManualAnalysisRegion;
        public bool ManualRegionUsesSlotBounds;

        /// <summary>
        /// AutoMinimap's cache. AutoRegionBasis: 0 undecided, 1 the full client, 2 the user crop.
        /// The AutoKey* fields hold the geometry the cached basis and frame were found under, and
        /// AutoFrame a confirmed minimap frame in client pixels.
        /// </summary>
        public int AutoRegionBasis;
        public int AutoVotesFull;
        public int AutoVotesCrop;
        public Rectangle AutoFrame;
        public Rectangle AutoKeyCrop;
        public Size AutoKeySource;
        public Rectangle AutoKeyRender;
        public Rectangle AutoKeyRenderSource;
        public int AutoProbeTick;

        // ---- hunt assist ----------------------------------------------------

        public readonly HuntRuntime Hunt = new HuntRuntime();
        public bool HuntEnabled;
        public bool RuneAlertEnabled;
        public bool TimerVisible;
        public bool TimerAlertEnabled;
        /// <summary>
        /// One of TimerPositions' corners.
        /// </summary>
        public int TimerPosition;
        /// <summary>
        /// 0 normal, 1 high (the default), 2 very high.
        /// </summary>
        public int MovementSensitivity = 1;
        public bool CursorColorEnabled;
        public int CursorColorArgb = Color.FromArgb(255, 75, 75).ToArgb();

        /// <summary>
        /// A source counts only while its window still exists.
        /// </summary>
        public bool HasSource
        {
            get { return Source != null && Source.Handle != IntPtr.Zero && NativeMethods.IsWindow(Source.Handle); }
        }

        // The minimap is scanned while either the timer or the rune alert wants it.
        public bool AnalysisEnabled { get { return HuntEnabled || RuneAlertEnabled; } }

        /// <summary>
        /// The live window's title, else the saved match's, else "SLOT n".
        /// </summary>
        public string DisplayName
        {
            get
            {
                string title = Source != null ? Source.Title : null;
                if (string.IsNullOrEmpty(title) && Match != null) title = Match.Title;
                return string.IsNullOrEmpty(title) ? "SLOT " + (Index + 1) : title;
            }
        }

        public int EffectiveFill(int defaultMode)
        {
            return FillModeOverride >= 0 ? FillModeOverride : defaultMode;
        }

        /// <summary>
        /// Pushes properties to this slot's thumbnail. Readiness follows what DWM accepted: a
        /// rejected call or hidden properties leave the slot not ready.
        /// </summary>
        public void ApplyThumbnailProperties(NativeMethods.DWM_THUMBNAIL_PROPERTIES properties)
        {
            if (Thumbnail == IntPtr.Zero) { ThumbnailReady = false; return; }
            bool applied = NativeMethods.DwmUpdateThumbnailProperties(Thumbnail, ref properties) == 0;
            PropertiesHandle = applied ? Thumbnail : IntPtr.Zero;
            ThumbnailReady = applied && (properties.dwFlags & NativeMethods.DWM_TNP_VISIBLE) != 0 && properties.fVisible;
        }

        public void SetTimerEnabled(bool enabled)
        {
            HuntEnabled = enabled;
            if (enabled) Hunt.ResetTimer();
            else Hunt.PauseTimer();
        }

        // Turning the alert either way starts rune confirmation from scratch.
        public void SetRuneEnabled(bool enabled)
        {
            RuneAlertEnabled = enabled;
            Hunt.ResetRuneTracking();
            Hunt.RuneStatus = enabled ? "WAITING" : "OFF";
        }

        // A new dead zone measures from a fresh anchor.
        public void SetSensitivity(int value)
        {
            if (value < 0 || value > 2) return;
            MovementSensitivity = value;
            Hunt.MovementSensitivity = value;
            Hunt.ResetPlayerTracking();
        }

        // Back to a full 60 seconds, only for a slot whose timer is on.
        public void ResetEnabledTimer()
        {
            if (HuntEnabled) Hunt.ResetTimer();
        }

        public void ResetAutoRegion()
        {
            AutoRegionBasis = 0;
            AutoVotesFull = AutoVotesCrop = 0;
            AutoFrame = Rectangle.Empty;
            AutoProbeTick = 0;
            _autoFrameMisses = 0;
        }

        /// <summary>
        /// Counts one probe's verdict (0 none, 1 full client, 2 user crop); a vote for one basis
        /// also takes one from the other. Returns true when AutoRegionBasis changed.
        /// </summary>
        public bool VoteAutoBasis(int choice)
        {
            if (choice == 1) { AutoVotesFull = Math.Min(AutoVoteCap, AutoVotesFull + 1); AutoVotesCrop = Math.Max(0, AutoVotesCrop - 1); }
            else if (choice == 2) { AutoVotesCrop = Math.Min(AutoVoteCap, AutoVotesCrop + 1); AutoVotesFull = Math.Max(0, AutoVotesFull - 1); }
            else return false;
            int basis = AutoRegionBasis;
            if (AutoVotesFull >= AutoVotesNeeded && AutoVotesFull > AutoVotesCrop) basis = 1;
            else if (AutoVotesCrop >= AutoVotesNeeded && AutoVotesCrop > AutoVotesFull) basis = 2;
            if (basis == AutoRegionBasis) return false;
            AutoRegionBasis = basis;
            return true;
        }

        /// <summary>
        /// Stores the frame a probe confirmed, or counts a miss when it found none. A frame within
        /// 2 px of the stored one is no change. Returns true when AutoFrame changed.
        /// </summary>
        public bool NoteAutoFrame(Rectangle frame)
        {
            if (frame.IsEmpty)
            {
                if (AutoFrame.IsEmpty || ++_autoFrameMisses < AutoFrameMissLimit) return false;
                AutoFrame = Rectangle.Empty;
                _autoFrameMisses = 0;
                return true;
            }
            _autoFrameMisses = 0;
            if (!AutoFrame.IsEmpty && Math.Abs(frame.Left - AutoFrame.Left) <= 2 && Math.Abs(frame.Top - AutoFrame.Top) <= 2
                && Math.Abs(frame.Right - AutoFrame.Right) <= 2 && Math.Abs(frame.Bottom - AutoFrame.Bottom) <= 2)
                return false;
            AutoFrame = frame;
            return true;
        }
    }

    // Layout codes as presets store them.
    internal static class LayoutModes
    {
        public const int Single = 1;
        public const int Dual = 2;
        public const int Grid = 4;
        public const int HorizontalRow = 14;

        public static bool IsValid(int mode)
        {
            return mode == Single || mode == Dual || mode == Grid || mode == HorizontalRow;
        }

        // Main tiles shown; any other code is drawn as the 2×2 grid.
        public static int VisibleSlots(int mode)
        {
            return mode == Single ? 1 : mode == Dual ? 2 : 4;
        }
    }

    // Corner of the slot's tile where the HUD draws its timer, in the slot menu's order.
    internal static class TimerPositions
    {
        private static readonly string[] Labels = { "오른쪽 위", "왼쪽 위", "오른쪽 아래", "왼쪽 아래" };

        public static bool IsValid(int position)
        {
            return position >= 0 && position < Labels.Length;
        }

        public static int Next(int position)
        {
            return IsValid(position) ? (position + 1) % Labels.Length : 0;
        }

        public static string Label(int position)
        {
            return Labels[IsValid(position) ? position : 0];
        }
    }
}
