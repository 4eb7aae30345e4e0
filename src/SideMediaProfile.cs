/*
 * Holds one side-panel media profile: a width value, a fill mode, the saved window match and an
 * optional crop. Default gives 680 and fill 3 for mode 1, and 720 and fill 0 otherwise. Source is
 * left out of JavaScriptSerializer output.
 */
using System.Web.Script.Serialization;

namespace HuntMultiView {
    internal sealed class SideMediaProfile {
        public int MainWidthMilli { get; set; }
        public int FillMode { get; set; }
        public WindowMatch Match { get; set; }
        public RegionSpec Crop { get; set; }
        [ScriptIgnore]
        public WindowInfo Source { get; set; }
        public static SideMediaProfile Default(int mode) {
            return new SideMediaProfile { MainWidthMilli = mode == 1 ? 680 : 720,
                FillMode = mode == 1 ? SideSourceGeometry.FillHeight : MultiViewForm.FillLetterbox };
        }
        public SideMediaProfile Copy() {
            // Match and Crop get fresh objects, so edits to the copy leave the original alone,
            // while Source is shared by reference.
            return new SideMediaProfile {
                MainWidthMilli = MainWidthMilli,
                FillMode = FillMode,
                Source = Source,
                Match = Match == null ? null : new WindowMatch
                    { Title = Match.Title, ClassName = Match.ClassName, ProcessName = Match.ProcessName, Ordinal = Match.Ordinal },
                Crop = Crop == null ? null : new RegionSpec
                    { X = Crop.X, Y = Crop.Y, Width = Crop.Width, Height = Crop.Height },
            };
        }
    }
}
