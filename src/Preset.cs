/*
 * Plain serializable data for a saved layout profile: main window bounds, layout mode and split
 * values, display options, and side-panel settings with two SideMediaProfile entries. Each
 * PresetSlot carries a WindowMatch that rebinds it to a live window. The read-only properties at
 * the end translate stored mode codes into the values the rest of the program works with.
 */
using System.Collections.Generic;

namespace HuntMultiView {
    // Window layout profile. Slots reference their window through a
    // WindowMatch.
    internal sealed class Preset {
        public int SchemaVersion { get; set; }
        public string Name { get; set; }

        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public int LayoutMode { get; set; }
        public int DualSplitMilli { get; set; }
        public int GridHorizontalSplitMilli { get; set; }
        public int GridTopSplitMilli { get; set; }
        public int GridBottomSplitMilli { get; set; }

        // Weighted Four split ratios in thousandths.
        public int Row4Weight0 { get; set; }
        public int Row4Weight1 { get; set; }
        public int Row4Weight2 { get; set; }
        public int Row4Weight3 { get; set; }

        public bool TopMost { get; set; }
        public int OpacityPercent { get; set; }
        public bool ClickThrough { get; set; }
        public bool Locked { get; set; }
        public bool ShowSlotLabels { get; set; }
        public int AspectMode { get; set; }

        public int WindowAspectSizingMode { get; set; }

        public int DividerMode { get; set; }

        // 0 disabled, 1 enabled.
        public int SideEnabledMode { get; set; }
        public int SideOnLeft { get; set; }
        public int SideSplitMilli { get; set; }
        public int SideAspectMode { get; set; }
        public int SideSourceMode { get; set; }
        public int SideMirrorTarget { get; set; }

        public int SideMediaMode { get; set; }
        public SideMediaProfile SideVideoProfile { get; set; }
        public SideMediaProfile SideWebtoonProfile { get; set; }

        public List<PresetSlot> Slots { get; set; }

        /// <summary>
        /// SideEnabled is true only for SideEnabledMode 1; any other stored value reads as
        /// disabled.
        /// </summary>
        public bool SideEnabled				{ get { return SideEnabledMode 		== 1; } }
        /// <summary>
        /// SideFillMode maps aspect codes 4→3, 2→2, 3→1 and all others to 0; FillMode maps 2 and 3
        /// the same way and has no case for 4, so AspectMode 4 gives 0.
        /// </summary>
        public int SideFillMode				{ get { return SideAspectMode == 4 ? 3 : SideAspectMode == 2	? 2	: SideAspectMode == 3 ? 1 : 0; } }
        public int FillMode                 { get { return AspectMode     == 2 ? 2 : AspectMode     == 3	? 1 : 0; } }
        public bool ShowDividers { get { return DividerMode == 1; } }
    }

    /// <summary>
    /// Per-view settings: the window match, the crop held both as HasCrop with pixel fields and as
    /// NormalizedCrop, fill mode, hunt, rune and cursor switches, and timer placement and alerts.
    /// </summary>
    internal sealed class PresetSlot {
        public WindowMatch Match { get; set; }
        public bool HasCrop { get; set; }
        public RegionSpec NormalizedCrop { get; set; }
        public int ViewFillMode { get; set; }
        public int CropX { get; set; }
        public int CropY { get; set; }
        public int CropWidth { get; set; }
        public int CropHeight { get; set; }
        public bool HuntEnabled { get; set; }
        public int MovementSensitivityMode { get; set; }
        public bool RuneAlertEnabled					{ get; set; }
        public bool TimerVisible					    { get; set; }
        public bool CursorColorEnabled					{ get; set; }
        public int  CursorColorArgb					    { get; set; }
        public int TimerPosition { get; set; }
        public int TimerAlertMode { get; set; }
        /// <summary>
        /// Every TimerAlertMode except 2 counts as enabled, so an unset value of 0 leaves alerts
        /// on.
        /// </summary>
        public bool TimerAlertEnabled			    { get { return TimerAlertMode != 2; } }

        // Manual analysis region (null = automatic region).
        public RegionSpec ManualAnalysisRegion { get; set; }
        public int ManualRegionSpace { get; set; }
    }
}
