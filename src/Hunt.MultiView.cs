/*
 * Hosts a borderless replica window, top-most by default, that shows live DWM thumbnails of up to
 * four main game windows and a fifth side slot. The side slot is either an independent browser or
 * video window or a mirror of one main slot. It also runs the hunt-session recorder that reads
 * values off those games. UpdateAllThumbnails is the single relayout path: it measures each
 * source, rebuilds the source-aspect layout, constrains the window, sizes the side toolbars and
 * pushes thumbnail properties for every entry in _slots. Timers drive source repair (1.5 s),
 * analysis and hunt ticks (250 ms), and HUD and cursor tints (80 ms). Hunt reads capture frames
 * through a probe window, decode them on the thread pool and return via BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace HuntMultiView
{
    internal sealed partial class MultiViewForm : Form
    {
        /// <summary>
        /// Four main slots (indexes 0 to 3) plus the side slot at index 4. Loops that stop at
        /// SlotCount - 1 or at a literal 4 touch only the main slots.
        /// </summary>
        private const int SlotCount = 5;
        /// <summary>
        /// The side slot is the last index, so a check such as slot &lt; SideIndex selects exactly
        /// the main slots.
        /// </summary>
        private const int SideIndex = 4;
        /// <summary>
        /// _sideSplit is the share of client width kept by the main frame, not by the side pane:
        /// UpdateSplitterFromPoint sets it to p.X / width with the side on the right. With 0.72 the
        /// side pane gets roughly the remaining 28 percent.
        /// </summary>
        private const float DefaultSideSplit = 0.72f;
        /// <summary>
        /// The side slot either shows its own connected window (SideIndependent) or re-shows the
        /// source of the main slot named by _sideMirrorTarget (SideMirror).
        /// </summary>
        internal const int SideIndependent = 0;
        internal const int SideMirror = 1;
        /// <summary>
        /// Minimum size used whenever source-aspect sizing is off. Its height is also the base from
        /// which the aspect-locked minimums are derived.
        /// </summary>
        private static readonly Size BaseMinimumSize = new Size(360, 180);
        /// <summary>
        /// Ids handed to RegisterHotKey in OnShown and matched against WParam in WndProc; they only
        /// have to differ from each other for this window.
        /// </summary>
        private const int HotkeyClickThrough = 5393665;
        private const int HotkeyLayoutLock = 5393666;
        private const int HotkeyControlCenter = 5393667;

        /// <summary>
        /// Letterbox keeps the aspect ratio, Cover crops the source to fill the cell, and Stretch
        /// distorts it to fill. The side pane also accepts SideSourceGeometry.FillHeight, a
        /// full-height fill.
        /// </summary>
        internal const int FillLetterbox = 0;
        internal const int FillCover = 1;
        internal const int FillStretch = 2;

        /// <summary>
        /// When empty, OnShown enables the side view; otherwise the named preset is applied after
        /// the window is shown.
        /// </summary>
        private readonly string _startupPreset;
        /// <summary>
        /// The SlotState objects are replaced wholesale by ClearSlot, SwapSlots, SetSideMirror and
        /// ApplyPreset. Code that holds one across a dialog or timer compares it with
        /// ReferenceEquals afterwards to detect that the slot changed meanwhile.
        /// </summary>
        private readonly SlotState[] _slots = new SlotState[SlotCount];
        /// <summary>
        /// Scratch array refilled on every UpdateAllThumbnails pass. The sizes are measured once
        /// and then shared by layout and thumbnail placement.
        /// </summary>
        private readonly Size[] _thumbnailSourceSizes = new Size[SlotCount];
        private readonly HudOverlayForm _hud;
        /// <summary>
        /// One tint overlay per slot, created lazily by UpdateCursorColors and hidden rather than
        /// destroyed until the form closes.
        /// </summary>
        private readonly CursorTintForm[] _cursorTints = new CursorTintForm[SlotCount];
        private readonly ContextMenuStrip _menu = new ContextMenuStrip();
        private readonly PresetStore _presetStore = new PresetStore();
        /// <summary>
        /// Timer cadences are set in the constructor: health every 1.5 s, analysis every 250 ms,
        /// HUD every 80 ms, and wheel animation every 15 ms.
        /// </summary>
        private readonly Timer _windowHealthTimer = new Timer();
        private readonly Timer _analysisTimer = new Timer();
        private readonly Timer _hudTimer = new Timer();
        private readonly Timer _wheelAnimationTimer = new Timer();
        /// <summary>
        /// Measures real elapsed time between animation steps, so the zoom speed does not depend on
        /// how regularly the 15 ms timer actually fires.
        /// </summary>
        private readonly Stopwatch _wheelClock = new Stopwatch();
        private readonly SmoothWheelZoom _wheelZoom = new SmoothWheelZoom();
        /// <summary>
        /// Index 0 holds the video profile and index 1 the webtoon profile, selected by
        /// _sideMediaMode. Each profile remembers width share, fill mode, window and crop.
        /// </summary>
        private readonly SideMediaProfile[] _sideProfiles = new SideMediaProfile[] {
            SideMediaProfile.Default(0), SideMediaProfile.Default(1)
        };
        /// <summary>
        /// Sessions exist only for the four main slots. GetHuntSession returns null for the side
        /// slot and for out-of-range indexes.
        /// </summary>
        private readonly HuntSlotSession[] _huntSessions = new HuntSlotSession[] {
            new HuntSlotSession { Slot = 0 }, new HuntSlotSession { Slot = 1 },
            new HuntSlotSession { Slot = 2 }, new HuntSlotSession { Slot = 3 }
        };
        /// <summary>
        /// Lets HuntLiveTickAll run at most once per second, although the analysis timer calls it
        /// four times a second.
        /// </summary>
        private DateTime _huntLastTick = DateTime.MinValue;
        private ControlCenterForm _controlCenter;
        private NotifyIcon _tray;
        private ContextMenuStrip _trayMenu;

        /// <summary>
        /// The slot under the pointer at the last mouse down or menu opening. RebuildDynamicMenus
        /// builds the per-slot commands for it.
        /// </summary>
        private int _contextSlot;
        private int _layoutMode = LayoutModes.Single;
        private bool _layoutLocked;
        private bool _clickThrough;
        /// <summary>
        /// -1 means no slot is focused. Any other value makes that slot fill the whole client area,
        /// while every other slot, the side slot included, counts as hidden.
        /// </summary>
        private int _focusedSlot = -1;
        private bool _showSlotLabels;
        private bool _showDividers;
        private int _fillMode = FillLetterbox;
        private int _sideFillMode;
        private float _sideSplit = DefaultSideSplit;
        private bool _sideEnabled;
        private bool _sideOnLeft;
        private int _sideSourceMode = SideIndependent;
        /// <summary>
        /// The results of RegisterHotKey. A failed click-through hotkey makes ToggleClickThrough
        /// warn once, because the tray would then be the only way out.
        /// </summary>
        private int _sideMirrorTarget;
        private bool _hotkeyClickThroughOk;
        private bool _hotkeyLayoutLockOk;
        private bool _hotkeyControlCenterOk;
        private bool _warnedAboutHotkey;
        /// <summary>
        /// Saved by FocusSlot and restored by RestoreFocusedSlot. CapturePreset also uses it, so a
        /// preset saved in focus mode stores the normal layout bounds.
        /// </summary>
        private Rectangle _beforeFocusBounds;
        private FormWindowState _beforeFocusState;
        /// <summary>
        /// The window drag works in screen coordinates: the pointer position and the form location
        /// at mouse down, plus the pointer's later offset.
        /// </summary>
        private Point _dragStart;
        private Point _formStart;
        private bool _dragging;
        /// <summary>
        /// Set as soon as closing begins, so late timer ticks, thumbnail updates and HUD renders
        /// during teardown become no-ops.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// Pixels on either side of a divider that still count as grabbing it.
        /// </summary>
        private const int SplitterGrab = 8;
        private SplitterDragKind _splitterDrag = SplitterDragKind.None;

        /// <summary>
        /// Names the divider being dragged. Row401, Row412 and Row423 are the boundaries between
        /// cells 0/1, 1/2 and 2/3 of the 1×4 row, and UpdateRow4Weights maps them to split indexes
        /// 0, 1 and 2.
        /// </summary>
        private enum SplitterDragKind
        {
            None,
            DualVertical,
            GridHorizontal,
            GridTopVertical,
            GridBottomVertical,
            Row401,
            Row412,
            Row423,
            SideVertical,
        }

        /// <summary>
        /// Split ratios are stored raw and passed through ClampRatio wherever they are used. The
        /// row weights are relative values, divided by their sum before use.
        /// </summary>
        private float _dualSplit = 0.5f;
        private float _gridHorizontalSplit = 0.5f;
        private float _gridTopSplit = 0.5f;
        private float _gridBottomSplit = 0.5f;
        private readonly float[] _row4Weights = { 0.25f, 0.25f, 0.25f, 0.25f };

        /// <summary>
        /// The tick of the last immediate HUD render, used by SyncHud to skip renders requested
        /// less than 40 ms apart.
        /// </summary>
        private int _lastHudImmediateTick;
        private bool _hasHudImmediateTick;
        /// <summary>
        /// A counter rather than a flag, so nested suspensions (a modal dialog opened during a
        /// capture) keep the tints hidden until every caller has resumed.
        /// </summary>
        private int _cursorSuspendDepth;
        private bool _sourceAspectSizing = true;
        /// <summary>
        /// Reentrancy guards. Setting Bounds or relayout inside these paths raises Resize and Move
        /// events that would otherwise start another full update mid-way.
        /// </summary>
        private bool _updatingCursorColors;
        private bool _updatingThumbnails;
        private bool _applyingPreset;
        private bool _applyingWheelBounds;
        /// <summary>
        /// A snapshot of one wheel-zoom gesture (ratio, offset, minimum, starting bounds, work area
        /// and pointer), taken on every wheel event and reused by each animation tick.
        /// </summary>
        private double _wheelRatio;
        private double _wheelWidthOffset;
        private Size _wheelMinimum;
        private Rectangle _wheelAnchorBounds;
        private Rectangle _wheelWorkArea;
        private Point _wheelPointer;
        /// <summary>
        /// Null whenever source-aspect sizing is not in effect; UsesSourceAspectSizing depends on
        /// it being set.
        /// </summary>
        private SourceAspectLayout _sourceLayout;
        private int _sideMediaMode;
        /// <summary>
        /// The side crop as a normalized region. UpdateThumbnail resolves it against the current
        /// source size on every pass, so the crop follows a resized browser or player window.
        /// </summary>
        private RegionSpec _sideNormalizedCrop;
        /// <summary>
        /// Once the side view has been shown, collapsing it leaves a 28 px restore strip. SlotAt
        /// maps clicks on that strip to the side slot.
        /// </summary>
        private bool _sideWasOpened;
        private ToolStrip _sideBar;
        private ToolStrip _sideCompactBar;
        private ToolStripDropDownButton _sideCommands;
        private ToolStripButton _videoButton;
        private ToolStripButton _webtoonButton;
        private ToolStripMenuItem _videoCommand;
        private ToolStripMenuItem _webtoonCommand;
        private Button _sideRestore;
        /// <summary>
        /// Set while the replica has dropped TopMost so the side original can come forward.
        /// RestoreMediaTopMost turns TopMost back on at the next activation.
        /// </summary>
        private bool _restoreTopMostAfterMedia;
        private Timer _sideCropTimer;
        /// <summary>
        /// The measured width of the full side toolbar. A narrower side pane swaps to the compact
        /// menu bar.
        /// </summary>
        private int _sideFullWidth;
        private HuntProbeForm _huntProbe;
        /// <summary>
        /// There is only one probe window, so only one CaptureHuntFrames run may be in flight at a
        /// time.
        /// </summary>
        private bool _huntProbeBusy;
        private HuntHubForm _huntHub;

        /// <summary>
        /// Valid for slots 0 to 3 only. Everything else, including the side slot, yields null.
        /// </summary>
        internal HuntSlotSession GetHuntSession(int slot)
        {
            return (slot >= 0 && slot < SlotCount - 1) ? _huntSessions[slot] : null;
        }

        internal string HuntSlotName(int slot)
        {
            // A slot with neither a live source nor a saved match gets a numbered fallback label.
            // HuntStore.SlotCharacter then receives the 1-based slot number with that name.
            SlotState s = _slots[slot];
            string name = s.HasSource || s.Match != null ? s.DisplayName : ("화면 " + (slot + 1));
            return HuntStore.SlotCharacter(slot + 1, name);
        }

        internal event Action HuntSessionsChanged;

        private void RaiseHuntChanged()
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null invocation.
            Action h = HuntSessionsChanged;
            if (h != null) h();
        }

        /// <summary>
        /// Keeps a single hub instance. The FormClosed handler clears the field, so the next call
        /// builds a new hub instead of touching a disposed one, and TopMost is copied so the hub is
        /// not buried under a top-most replica.
        /// </summary>
        internal void ShowHuntHub(int page)
        {
            if (_huntHub == null || _huntHub.IsDisposed)
            {
                _huntHub = new HuntHubForm(this);
                _huntHub.FormClosed += delegate { _huntHub = null; };
                _huntHub.TopMost = TopMost;
                _huntHub.Show(this);
            }
            else
            {
                _huntHub.TopMost = TopMost;
                if (_huntHub.WindowState == FormWindowState.Minimized) _huntHub.WindowState = FormWindowState.Normal;
                _huntHub.Show();
            }
            // The page is selected after Show, so the hub exists on both branches before it
            // switches pages.
            _huntHub.ShowPage(page);
            _huntHub.BringToFront();
            _huntHub.Activate();
        }

        /// <summary>
        /// Returns a user-facing reason or null. Checks run in order: slot range, connected source,
        /// minimized game window, hidden or minimized replica.
        /// </summary>
        private string HuntUnavailable(int slot)
        {
            if (slot < 0 || slot >= SlotCount - 1) return "화면 번호가 잘못됐습니다.";
            SlotState s = _slots[slot];
            if (!s.HasSource) return "화면 " + (slot + 1) + "에 게임 창이 연결되어 있지 않습니다.";
            if (NativeMethods.IsIconic(s.Source.Handle)) return "게임 창이 최소화되어 있습니다. 최소화를 풀어 주세요.";
            if (!Visible || WindowState == FormWindowState.Minimized) return "복제 화면 창이 최소화되어 있습니다.";
            return null;
        }

        /// <summary>
        /// Positions a probe window on the monitor showing this slot and attaches the game window's
        /// region to it. It then screenshots the probe count times, 70 ms apart. Every outcome
        /// reaches done through finish or an early call, with either the bitmaps and the source
        /// rectangle, or null and an error text.
        /// </summary>
        internal void CaptureHuntFrames(int slot, Rectangle region, int count, Action<List<Bitmap>, Rectangle, string> done)
        {
            string problem = HuntUnavailable(slot);
            if (problem != null) { done(null, Rectangle.Empty, problem); return; }
            if (_huntProbeBusy) { done(null, Rectangle.Empty, "다른 화면을 읽는 중입니다. 잠시 후 다시 시도해 주세요."); return; }
            SlotState s = _slots[slot];
            // Both an invalid frame and one flagged WholeWindow are refused, so the region is
            // never resolved against uncertain geometry.
            SideSourceFrame frame = SideSourceGeometry.Read(s.Source.Handle, s.Thumbnail);
            if (!frame.IsValid || frame.WholeWindow) { done(null, Rectangle.Empty, "게임 창 크기를 읽지 못했습니다."); return; }
            // An empty region means the whole frame; otherwise the region is clipped to it.
            // Example: frame 1366×768 and region (1300,700,200,100) give (1300,700,66,68); a
            // region entirely outside gives an empty rectangle and fails the 4-pixel check.
            Rectangle whole = new Rectangle(Point.Empty, frame.Size);
            Rectangle source = region.IsEmpty ? whole : Rectangle.Intersect(whole, region);
            if (source.Width < 4 || source.Height < 4) { done(null, Rectangle.Empty, "읽을 부분이 게임 화면 밖에 있습니다."); return; }
            // The tile is the slot's rendered area in screen coordinates, or the whole client area
            // when the slot is not rendered.
            Rectangle tile = s.RenderRect.Width > 0 ? RectangleToScreen(s.RenderRect) : RectangleToScreen(ClientRectangle);
            Rectangle placement = tile;
            // For a sub-region, the probe is centred over where that region appears in the tile.
            // Example: RenderSourceRect 1920×1080 shown in a 960×540 RenderRect gives hs = vs =
            // 0.5, so a region centred at (1000,1000) maps to local (500,500).
            if (!region.IsEmpty && s.RenderSourceRect.Width > 0 && s.RenderRect.Width > 0)        {
                double hs = (double)s.RenderRect.Width / s.RenderSourceRect.Width;
                double vs = (double)s.RenderRect.Height / s.RenderSourceRect.Height;
                Point local = new Point(
                    (int)(s.RenderRect.X + (source.X + source.Width / 2.0 - s.RenderSourceRect.X) * hs),
                    (int)(s.RenderRect.Y + (source.Y + source.Height / 2.0 - s.RenderSourceRect.Y) * vs));
                // If the mapped centre falls outside the tile, the probe is centred horizontally
                // with its height ending near the tile's bottom.
                if (!s.RenderRect.Contains(local)) local = new Point(s.RenderRect.X + s.RenderRect.Width / 2, s.RenderRect.Bottom - source.Height);
                Point origin = PointToScreen(local);
                placement = new Rectangle(origin.X - source.Width / 2, origin.Y - source.Height / 2, source.Width, source.Height);
            }
            // The probe is shrunk only when the source is larger than the monitor. Example:
            // 2560×1440 on a 1920×1080 monitor gives scale 0.75 and a 1920×1080 probe.
            Rectangle monitor = Screen.FromRectangle(tile).Bounds;
            double scale = Math.Min(1, Math.Min((double)monitor.Width / source.Width,
                                                (double)monitor.Height / source.Height));
            Size size = new Size(Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)));
            // Each axis is clamped so the whole probe stays on that monitor.
            Point at = new Point(
                Math.Max(monitor.Left, Math.Min(monitor.Right - size.Width, placement.X)),
                Math.Max(monitor.Top, Math.Min(monitor.Bottom - size.Height, placement.Y)));

            // The probe form is reused across captures and recreated only after disposal.
            if (_huntProbe == null || _huntProbe.IsDisposed) _huntProbe = new HuntProbeForm();
            _huntProbeBusy = true;
            bool hudHidden = false;
            List<Bitmap> pictures = new List<Bitmap>();
            // The first tick only waits (ticks < 2), giving the newly attached thumbnail time to
            // be composed, so the first screenshot comes after about 140 ms.
            Timer timer = new Timer { Interval = 70 };
            int ticks = 0;
            Action<string> finish = null;
            // Single cleanup path: it stops the timer, detaches the probe, resumes the HUD if this
            // call hid it, and balances SuspendCursorTints. It also clears the busy flag and
            // disposes partial frames on error before reporting.
            finish = delegate(string error)
            {
                timer.Stop(); timer.Dispose();
                try { _huntProbe.Detach(); _huntProbe.Hide(); } catch { }
                if (hudHidden && _hud != null && !_hud.IsDisposed) _hud.ResumeOverlay();
                ResumeCursorTints();
                _huntProbeBusy = false;
                if (error != null) { foreach (Bitmap bad in pictures) bad.Dispose(); pictures.Clear(); }
                done(error == null ? pictures : null, source, error);
            };
            try
            {
                SuspendCursorTints();
                // The HUD is hidden only when it is visible and not already CaptureExcluded, since
                // a visible included HUD would land in the screenshots.
                if (_hud != null && !_hud.IsDisposed && !_hud.CaptureExcluded && _hud.Visible)
                {
                    _hud.SuspendOverlay(); hudHidden = true;
                }
                _huntProbe.Bounds = new Rectangle(at, size);
                if (!_huntProbe.Visible) _huntProbe.Show();
                // The position and size are applied again through the native call after Show, so
                // the probe sits exactly at the computed spot before the thumbnail is attached.
                NativeMethods.SetWindowPos(_huntProbe.Handle, new IntPtr(-1), at.X, at.Y,
                    size.Width, size.Height, 0x0010);
                // A failed attach goes through finish, so the busy flag, the HUD and the tints are
                // still restored.
                if (!_huntProbe.Attach(s.Source.Handle, frame, source))
                { finish("게임 화면을 가져오지 못했습니다."); return; }
            }
            catch (Exception ex) { finish("게임 화면을 가져오지 못했습니다: " + ex.Message); return; }
            timer.Tick += delegate
            {
                ticks++;
                // Skips the first tick so the probe has at least one 70 ms interval to show the
                // attached frame.
                if (ticks < 2) return;
                try
                {
                    // Waits for the compositor's next pass, so the copy below reads the frame that
                    // is currently presented.
                    NativeMethods.DwmFlush();
                    Rectangle p = _huntProbe.Bounds;
                    // Samples the four corners and the centre of the probe. If any sampled point
                    // belongs to a window other than the probe, the screenshot would contain that
                    // window, so the whole read is abandoned.
                    Point[] corners = new Point[] { p.Location,
                        new Point(p.Right - 1, p.Top),
                        new Point(p.Left, p.Bottom - 1),
                        new Point(p.Right - 1, p.Bottom - 1),
                        new Point(p.Left + p.Width / 2, p.Top + p.Height / 2) };
                    foreach (Point corner in corners)
                    {
                        IntPtr top = NativeMethods.WindowFromPoint(new NativeMethods.POINT(corner.X, corner.Y));
                        if (NativeMethods.GetAncestor(top, 2) != _huntProbe.Handle) { finish("다른 창이 화면을 가리고 있어 읽지 못했습니다."); return; }
                    }
                    Bitmap shot = new Bitmap(p.Width, p.Height, PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(shot))
                        g.CopyFromScreen(p.Location, Point.Empty, p.Size, CopyPixelOperation.SourceCopy);
                    if (size != source.Size)
                    {
                        // 모니터 한도 때문에 캡처 장치만 축소된 경우입니다. 분석용 프레임은
                        // 게임 창의 실제 논리 픽셀 수로 되돌린 뒤 전달합니다.
                        Bitmap logical = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
                        using (Graphics g = Graphics.FromImage(logical))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(shot, new Rectangle(Point.Empty, source.Size));
                        }
                        shot.Dispose(); shot = logical;
                    }
                    // Frames accumulate one per tick until count is reached; finish then hands the
                    // list to done and the caller owns the bitmaps.
                    pictures.Add(shot);
                    if (pictures.Count >= count) finish(null);
                }
                catch (Exception ex) { finish("화면을 읽지 못했습니다: " + ex.Message); }
            };
            timer.Start();
        }

        /// <summary>
        /// Takes three full-frame captures and decodes each on a thread-pool thread. It merges them
        /// with HuntReader.Combine and always disposes the partial readings and the bitmaps.
        /// The merged reading goes back to the UI thread, and the callback owns it.
        /// </summary>
        internal void ReadHuntScreen(int slot, bool inventory, Action<HuntReading, string> done)
        {
            CaptureHuntFrames(slot, Rectangle.Empty, 3, delegate(List<Bitmap> pictures, Rectangle sourceRect, string error)
            {
                if (error != null) { done(null, error); return; }
                // Decoding runs off the UI thread; only the final callback is marshalled back.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    HuntReading combined = null;
                    string failure = null;
                    List<HuntReading> parts = new List<HuntReading>();
                    try
                    {
                        foreach (Bitmap p in pictures) parts.Add(HuntReader.Read(new PixelFrame(p), inventory));
                        combined = HuntReader.Combine(parts);
                        // The diagnostic save runs inside the try, before the finally disposes the
                        // bitmaps, so the last frame is still usable here.
                        if (HuntDiagnostics.Enabled && pictures.Count > 0)
                            HuntDiagnostics.Save(slot, pictures[pictures.Count - 1], combined);
                    }
                    catch (Exception ex) { failure = "판독 오류: " + ex.Message; }
                    finally { foreach (HuntReading part in parts) part.Dispose(); foreach (Bitmap p in pictures) p.Dispose(); }
                    try
                    {
                        // BeginInvoke throws once the form's handle is gone; the catch then
                        // disposes the reading nobody will receive.
                        BeginInvoke((Action)delegate { done(combined, failure); });
                    }
                    catch
                    {
                        // Form closed — don't leak the reading.
                        if (combined != null) combined.Dispose();
                    }
                });
            });
        }

        /// <summary>
        /// Ignores the request while a read is pending and asks for confirmation before restarting
        /// a running session. The session is reset before the read, so a failed read leaves it
        /// reset and not running, with only the status text set.
        /// </summary>
        internal void StartHunt(int slot)
        {
            HuntSlotSession s = _huntSessions[slot];
            if (s.Busy) return;
            if (s.Running && !ConfirmHunt("화면 " + (slot + 1) + "은(는) 이미 사냥 중입니다. 처음부터 다시 시작할까요?")) return;
            s.Reset();
            s.Character = HuntSlotName(slot);
            s.Busy = true;
            s.Status = "사냥 전 수치를 읽는 중…";
            RaiseHuntChanged();
            ReadHuntScreen(slot, true, delegate(HuntReading reading, string error)
            {
                s.Busy = false;
                if (reading == null) { s.Status = error ?? "읽지 못했습니다."; RaiseHuntChanged(); return; }
                // The start reading becomes owned by the session; the session's own reset or end
                // handling disposes it.
                s.Start = reading;
                s.ExpRect = reading.ExpRect;
                s.Running = true;
                // All clocks start at the moment the start reading arrives. LastEvidenceUtc stays
                // MinValue, so the verdict is "unknown" until the first piece of evidence.
                s.StartUtc = s.LastTickUtc = s.LastActivityUtc = DateTime.UtcNow;
                s.LastEvidenceUtc = DateTime.MinValue;
                s.LastLiveReadUtc = DateTime.UtcNow;
                // The live EXP value is seeded from the start reading, so the first differing live
                // read counts as activity.
                s.LiveExp = reading.ExpCounter;
                s.LivePercent = reading.ExpPercentMilli;
                s.LiveExpUtc = DateTime.UtcNow;
                s.Status = reading.HasAny ? ("사냥 중 · 끝나면 사냥 종료를 누르세요." +
                    (reading.Note.Length > 0 ? " (" + reading.Note + ")" : "")) :
                    ("사냥은 시작했지만 수치를 읽지 못했습니다. " + reading.Note);
                RaiseHuntChanged();
            });
        }

        /// <summary>
        /// Requires an existing start reading and no pending read. A failed read keeps the session
        /// running and asks the user to try again.
        /// </summary>
        internal void EndHunt(int slot)
        {
            HuntSlotSession s = _huntSessions[slot];
            if (s.Busy || s.Start == null) return;
            s.Busy = true;
            s.Status = "사냥 후 수치를 읽는 중…";
            RaiseHuntChanged();
            ReadHuntScreen(slot, true, delegate(HuntReading reading, string error)
            {
                s.Busy = false;
                if (reading == null) { s.Status = (error ?? "읽지 못했습니다.") + " 다시 사냥 종료를 누르세요."; RaiseHuntChanged(); return; }
                // The final tick must run while Running is still true, because HuntLiveTick
                // returns at once for a stopped session. With final set, it only books the last
                // time gap and skips captures.
                HuntLiveTick(slot, DateTime.UtcNow, true);
                // A previous end reading from an earlier attempt is disposed before it is
                // replaced.
                if (s.End != null) s.End.Dispose();
                s.End = reading;
                s.Running = false;
                s.EndUtc = DateTime.UtcNow;
                s.ComputeResults();
                s.Status = "사냥 결과를 확인하고 캘린더에 기록하세요." +
                    (reading.Note.Length > 0 ? " (" + reading.Note + ")" : "");
                RaiseHuntChanged();
            });
        }

        /// <summary>
        /// Re-takes the start reading of a running session. Any value the new read misses is
        /// carried over from the old one, and the EXP counter and percentage are always carried as
        /// a pair.
        /// </summary>
        internal void RereadHuntStart(int slot)
        {
            HuntSlotSession s = _huntSessions[slot];
            if (s.Busy || !s.Running) return;
            s.Busy = true;
            s.Status = "사냥 전 수치를 다시 읽는 중…";
            RaiseHuntChanged();
            ReadHuntScreen(slot, true, delegate(HuntReading reading, string error)
            {
                s.Busy = false;
                if (reading == null) { s.Status = error ?? "읽지 못했습니다."; RaiseHuntChanged(); return; }
                HuntReading old = s.Start;
                if (old != null)
                {
                    if (!reading.Meso.HasValue) reading.Meso = old.Meso;
                    if (!reading.Fragments.HasValue) reading.Fragments = old.Fragments;
                    // The counter and its percentage come from the same read, so they are replaced
                    // together or not at all.
                    if (!reading.ExpCounter.HasValue) { reading.ExpCounter = old.ExpCounter; reading.ExpPercentMilli = old.ExpPercentMilli; }
                    old.Dispose();
                }
                s.Start = reading;
                // A read that found no EXP area keeps the earlier one, so live tracking does not
                // stop.
                if (!reading.ExpRect.IsEmpty) s.ExpRect = reading.ExpRect;
                s.Status = "사냥 중 · 사냥 전 수치를 다시 읽었습니다." +
                    (reading.Note.Length > 0 ? " (" + reading.Note + ")" : "");
                RaiseHuntChanged();
            });
        }

        internal void ResetHunt(int slot)
        {
            _huntSessions[slot].Reset();
            RaiseHuntChanged();
        }

        /// <summary>
        /// Saves only after an end reading or a manual edit, returning false otherwise so the
        /// caller can tell that nothing was written.
        /// </summary>
        internal bool SaveHuntRecord(int slot)
        {
            HuntSlotSession s = _huntSessions[slot];
            if (s.End == null && !s.Edited) return false;
            HuntStore.Add(s.ToRecord());
            s.Saved = true;
            s.Status = "캘린더에 기록했습니다.";
            RaiseHuntChanged();
            return true;
        }

        private bool ConfirmHunt(string text)
        {
            return ShowMessage(text, "사냥 기록", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>
        /// Builds the hunt-record submenu. The title shows the live state and elapsed time while
        /// running, and start and end are enabled only with a connected source and no pending read.
        /// </summary>
        private void AddHuntRecordMenu(int slot, SlotState state)
        {
            HuntSlotSession s = _huntSessions[slot];
            ToolStripMenuItem parent = new ToolStripMenuItem("사냥 기록" + (s.Running ? "  ·  " + s.LiveState + " " + HuntFormat.Duration(s.Elapsed) : ""));
            ToolStripMenuItem start = new ToolStripMenuItem(s.Running ? "사냥 다시 시작 (지금 수치 읽기)" : "사냥 시작 (지금 수치 읽기)");
            // Start stays available while running because it doubles as a restart, which StartHunt
            // confirms first.
            start.Enabled = state.HasSource && !s.Busy;
            start.Click += delegate { StartHunt(slot); ShowHuntHub(1); };
            parent.DropDownItems.Add(start);
            ToolStripMenuItem end = new ToolStripMenuItem("사냥 종료 (결과 보기)");
            end.Enabled = state.HasSource && s.Running && !s.Busy;
            end.Click += delegate { EndHunt(slot); ShowHuntHub(1); };
            parent.DropDownItems.Add(end);
            parent.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem record = new ToolStripMenuItem("사냥 기록기 열기");
            record.Click += delegate { ShowHuntHub(1); };
            parent.DropDownItems.Add(record);
            ToolStripMenuItem cal = new ToolStripMenuItem("사냥 캘린더");
            cal.Click += delegate { ShowHuntHub(2); };
            parent.DropDownItems.Add(cal);
            ToolStripMenuItem split = new ToolStripMenuItem("보스 · 캐릭터 · 분배 계산기");
            split.Click += delegate { ShowHuntHub(3); };
            parent.DropDownItems.Add(split);
            _menu.Items.Add(parent);
        }

        /// <summary>
        /// Throttled to once per second. Each running session ticks inside its own try, so one
        /// failing slot cannot stop the others, and the change event fires once per pass.
        /// </summary>
        private void HuntLiveTickAll()
        {
            DateTime now = DateTime.UtcNow;
            if ((now - _huntLastTick).TotalMilliseconds < 1000) return;
            _huntLastTick = now;
            bool any = false;
            for (int i = 0; i < SlotCount - 1; i++)
            {
                if (!_huntSessions[i].Running) continue;
                any = true;
                try { HuntLiveTick(i, now, false); } catch (Exception) { }
            }
            if (any) RaiseHuntChanged();
        }

        /// <summary>
        /// Classifies the time since the previous tick as hunting, resting or unknown and adds it
        /// to the matching total. Evidence comes from two sources: the EXP counter's bright-pixel
        /// signature read from the replica, and minimap player tracking.
        /// </summary>
        private void HuntLiveTick(int slot, DateTime now, bool final)
        {
            HuntSlotSession s = _huntSessions[slot];
            if (!s.Running) return;
            SlotState state = _slots[slot];
            // The idle limit is never below 5 seconds, whatever the stored setting says.
            int idleLimit = Math.Max(5, HuntStore.Data.Settings.IdleSeconds);
            // The gap is clamped to 0 to 5 seconds, so a stall such as a blocked UI or a sleeping
            // machine adds at most 5 seconds. Example: a last tick 12 s ago books 5 s.
            double gap = Math.Max(0, Math.Min(5, (now - s.LastTickUtc).TotalSeconds));
            s.LastTickUtc = now;
            bool evidence = false;
            Rectangle captured = Rectangle.Empty;

            // Compare just the bright pixels of the EXP counter each second, so scene
            // animation outside the meter never counts as character movement.
            if (!final && !s.ExpRect.IsEmpty && state.HasSource && IsSlotVisible(slot)
                && state.RenderSourceRect.Width > 0 && state.RenderRect.Width > 0)
            {
                double hs = (double)state.RenderRect.Width / state.RenderSourceRect.Width;
                double vs = (double)state.RenderRect.Height / state.RenderSourceRect.Height;
                // In source pixels, the EXP area is widened by 24 on each side and 1 above and
                // below, to allow for the digits shifting as the number grows.
                Rectangle metric = Rectangle.Inflate(s.ExpRect, 24, 1);
                // Only sampled when the area's centre is inside the visible part of the source,
                // which a crop can exclude.
                if (state.RenderSourceRect.Contains(new Point(metric.X + metric.Width / 2, metric.Y + metric.Height / 2)))
                {
                    // Source coordinates are mapped into client coordinates. Left and top are
                    // truncated and right and bottom rounded up, so partially covered pixels are
                    // included. Example: RenderRect.X 10, hs 0.5 and metric.Left 101 give a left
                    // edge of 60.
                    captured = Rectangle.FromLTRB(
                        (int)(state.RenderRect.X + (metric.Left - state.RenderSourceRect.X) * hs),
                        (int)(state.RenderRect.Y + (metric.Top - state.RenderSourceRect.Y) * vs),
                        (int)Math.Ceiling(state.RenderRect.X + (metric.Right - state.RenderSourceRect.X) * hs),
                        (int)Math.Ceiling(state.RenderRect.Y + (metric.Bottom - state.RenderSourceRect.Y) * vs));
                    captured = Rectangle.Intersect(captured, state.RenderRect);
                    // Needs at least 8×3 client pixels, opacity of at least 0.5, an uncovered
                    // surface and a non-minimized game, or the screen copy would not show the
                    // counter.
                    if (captured.Width >= 8 && captured.Height >= 3 && Opacity >= 0.5
                        && IsSurfaceVisible(captured) && !NativeMethods.IsIconic(state.Source.Handle))
                    {
                        using (Bitmap shot = CaptureClientRect(captured))
                        {
                            if (shot != null)
                            {
                                long sig = BrightSignature(shot);
                                // Only a change from an earlier signature counts as activity; the
                                // first signature just seeds the comparison.
                                if (s.HasSignature && sig != s.ExpSignature) s.LastActivityUtc = now;
                                s.ExpSignature = sig; s.HasSignature = true;
                                // Seeing the counter at all is evidence, even when it did not
                                // change; that is what lets the verdict say resting instead of
                                // unknown.
                                evidence = true;
                            }
                        }
                    }
                }
            }
            // Minimap tracking that sees the player is also evidence. Movement within the last 3
            // seconds moves the activity time forward, but never backwards.
            if (state.HuntEnabled && state.Hunt.PlayerSeen)
            {
                evidence = true;
                if (state.Hunt.LastMovementUtc > s.LastActivityUtc
                    && (now - state.Hunt.LastMovementUtc).TotalSeconds < 3)
                    s.LastActivityUtc = state.Hunt.LastMovementUtc;
            }
            if (evidence) s.LastEvidenceUtc = now;
            // Evidence older than 10 seconds makes the verdict unknown ("판단 불가").
            bool usable = s.LastEvidenceUtc != DateTime.MinValue && (now - s.LastEvidenceUtc).TotalSeconds < 10;
            // Example: with idleLimit 30, activity 40 s ago and evidence 1 s ago, the verdict is
            // resting ("쉬는 중") and the gap is added to IdleSeconds.
            string verdict = !usable ? "판단 불가" :
                (now - s.LastActivityUtc).TotalSeconds <= idleLimit ? "사냥 중" : "쉬는 중";
            if (verdict == "사냥 중") s.ActiveSeconds += gap;
            else if (verdict == "쉬는 중") s.IdleSeconds += gap;
            else s.UnknownSeconds += gap;
            s.LiveState = verdict;

            HuntSettings settings = HuntStore.Data.Settings;
            // A live EXP read needs every one of these conditions, and the interval between reads
            // is never below 5 seconds.
            if (!final && settings.LiveExp && !s.Busy && !_huntProbeBusy && !s.ExpRect.IsEmpty
                && IsSlotVisible(slot) && state.HasSource && !NativeMethods.IsIconic(state.Source.Handle)
                && Visible && WindowState != FormWindowState.Minimized
                && (now - s.LastLiveReadUtc).TotalSeconds >= Math.Max(5, settings.LiveExpSeconds))
            {
                // The timestamp is set before the asynchronous read starts, so the next ticks do
                // not launch overlapping reads while this one is in flight.
                s.LastLiveReadUtc = now;
                ReadLiveExp(slot, captured);
            }
        }

        /// <summary>
        /// Hashes the positions of the pixels whose red, green and blue all reach 150. The
        /// counter's bright digits then fully decide the value, and darker animated background does
        /// not change it.
        /// </summary>
        private static long BrightSignature(Bitmap shot)
        {
            PixelFrame a = new PixelFrame(shot);
            long hash = 1469598103934665603L;
            for (int i = 0; i < a.P.Length; i++)
            {
                int p = a.P[i];
                int r = (p >> 16) & 0xFF, g = (p >> 8) & 0xFF, b = p & 0xFF;
                bool bright = Math.Min(r, Math.Min(g, b)) >= 150;
                // Each bright pixel contributes its index plus one, so a bright pixel 0 still
                // differs from a dark one. Multiplication is unchecked, so 64-bit overflow simply
                // wraps.
                hash = unchecked((hash ^ (bright ? i + 1 : 0)) * 1099511628211L);
            }
            return hash;
        }

        /// <summary>
        /// Reads just the EXP counter while hunting. Near 1:1 scale it copies the counter straight
        /// from the replica tile; otherwise it goes through the probe at source resolution.
        /// Decoding runs on the thread pool and the result is applied on the UI thread.
        /// </summary>
        private void ReadLiveExp(int slot, Rectangle tileExp)
        {
            HuntSlotSession s = _huntSessions[slot];
            SlotState state = _slots[slot];
            // A scale of 0 when the source rectangle is unknown always forces the probe path.
            double scale = state.RenderSourceRect.Width > 0 ? (double)state.RenderRect.Width / state.RenderSourceRect.Width : 0;
            Action<Bitmap> read = delegate(Bitmap picture)
            {
                // The worker owns the bitmap and disposes it whether or not decoding succeeds.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    HuntReading r = new HuntReading();
                    try { HuntReader.ReadExpStrip(new PixelFrame(picture), r); }
                    catch { }
                    finally { picture.Dispose(); }
                    try
                    {
                        BeginInvoke((Action)delegate
                        {
                            // The session may have ended while the read was in flight; a late
                            // result is then discarded.
                            if (r.ExpCounter.HasValue && s.Running)
                            {
                                // A different counter value than the last live read counts as
                                // activity.
                                if (s.LiveExp.HasValue && r.ExpCounter.Value != s.LiveExp.Value)
                                    s.LastActivityUtc = DateTime.UtcNow;
                                s.LiveExp = r.ExpCounter; s.LivePercent = r.ExpPercentMilli;
                                s.LiveExpUtc = DateTime.UtcNow;
                                RaiseHuntChanged();
                            }
                            r.Dispose();
                        });
                    }
                    catch { r.Dispose(); }
                });
            };
            // At about 1:1 scale the counter can be read straight from the replica surface.
            if (Math.Abs(scale - 1.0) < 0.04 && !tileExp.IsEmpty)
            {
                // Only used within 4 percent of 1:1; for example, a 1920-pixel source shown 1880
                // pixels wide is at 0.979. The tile area is widened 40 pixels sideways and 4
                // vertically.
                Bitmap quick = CaptureClientRect(Rectangle.Inflate(tileExp, 40, 4));
                if (quick != null) { read(quick); return; }
            }
            // In source pixels, the probe region is widened 70 on each side and 4 vertically
            // around the EXP area.
            Rectangle local = Rectangle.Inflate(s.ExpRect, 70, 4);
            CaptureHuntFrames(slot, local, 1, delegate(List<Bitmap> pictures, Rectangle src, string error)
            {
                // Probe errors, such as another capture already running, are dropped silently; the
                // next attempt waits for the following interval.
                if (pictures == null || pictures.Count == 0) return;
                read(pictures[0]);
            });
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // When click-through is on, the same extended-style bit that
                // ApplyClickThroughStyle sets is added here, so a recreated handle keeps it.
                if (_clickThrough) cp.ExStyle |= NativeMethods.WS_EX_TRANSPARENT;
                return cp;
            }
        }

        internal int LayoutMode { get { return _layoutMode; } }
        internal int FillMode { get { return _fillMode; } }
        internal int SideFillMode { get { return _sideFillMode; } }
        internal bool SideEnabled { get { return _sideEnabled; } }
        internal bool SideOnLeft { get { return _sideOnLeft; } }
        internal int SideSourceMode { get { return _sideSourceMode; } }
        internal int SideMirrorTarget { get { return _sideMirrorTarget; } }
        /// <summary>
        /// Focus overrides everything. Otherwise the side slot follows _sideEnabled and the main
        /// slots follow the visible count of the current layout mode.
        /// </summary>
        internal bool IsSlotVisible(int i)
        {
            if (_focusedSlot >= 0) return i == _focusedSlot;
            if (i == SideIndex) return _sideEnabled;
            return i >= 0 && i < LayoutModes.VisibleSlots(_layoutMode);
        }
        internal bool ShowDividers { get { return _showDividers; } }
        internal bool ShowSlotLabels { get { return _showSlotLabels; } }
        internal bool LayoutLocked { get { return _layoutLocked; } }
        internal bool ClickThrough { get { return _clickThrough; } }
        internal PresetStore Presets { get { return _presetStore; } }
        /// <summary>
        /// Returns the live array, so callers see later slot replacements and edits.
        /// </summary>
        internal SlotState[] GetSlots() { return _slots; }
        internal Rectangle[] GetSlotRectsSnapshot() { return GetSlotRects(); }

        /// <summary>
        /// Creates all slot objects before anything can query them, and builds the side controls
        /// before the context menu. Timers are wired here but started only in OnShown, so none
        /// ticks before the handle and hotkeys exist.
        /// </summary>
        public MultiViewForm(string startupPreset)
        {
            _startupPreset = startupPreset;
            for (int i = 0; i < SlotCount; i++) _slots[i] = new SlotState(i);
            Text = "Hunt MultiView";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.Black;
            ForeColor = Color.White;
            ClientSize = new Size(1334, 540);
            MinimumSize = BaseMinimumSize;
            TopMost = true;
            // The form paints only a black background and optional dividers; the game images are
            // DWM thumbnails composed over it.
            DoubleBuffered = true;
            ResizeRedraw = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();
            KeyPreview = true;
            ShowInTaskbar = true;
            AutoScaleMode = AutoScaleMode.Dpi;

            BuildSideControls();
            BuildContextMenu();
            ContextMenuStrip = _menu;
            InitializeSmoothWheel();
            MouseDown += OnSurfaceMouseDown;
            MouseMove += OnSurfaceMouseMove;
            MouseUp += OnSurfaceMouseUp;
            MouseWheel += OnSurfaceMouseWheel;
            Resize += OnReplicaResize;
            Move += OnReplicaMove;
            // Hiding the replica stops any wheel-zoom animation and refreshes the HUD state.
            VisibleChanged += delegate
            {
                if (!Visible) StopSmoothWheel();
                SyncHud();
            };
            Deactivate += delegate { StopSmoothWheel(); };
            Shown += OnShown;
            // Setting _closing in FormClosing, before FormClosed, turns relayouts and HUD renders
            // requested during teardown into no-ops.
            FormClosing += delegate { _closing = true; StopSmoothWheel(); };
            FormClosed += OnClosed;
            KeyDown += OnKeyDown;

            // The health timer reconnects lost windows, the analysis timer scans minimaps and
            // ticks hunts, and the HUD timer redraws overlays and cursor tints.
            _windowHealthTimer.Interval = 1500;
            _windowHealthTimer.Tick += delegate { MaintainSources(); };
            _analysisTimer.Interval = 250;
            _analysisTimer.Tick += delegate { AnalyzeVisibleSlots(); };
            _hudTimer.Interval = 80;
            _hudTimer.Tick += delegate
            {
                UpdateCursorColors();
                if (!_closing && _hud != null && !_hud.IsDisposed) _hud.RenderFrame();
                if (_controlCenter != null && !_controlCenter.IsDisposed && _controlCenter.Visible)
                    _controlCenter.RefreshStatusIfDue();
            };
            // The HUD is created last because it receives this form; it is not shown until SyncHud
            // renders it.
            _hud = new HudOverlayForm(this);
        }

        /// <summary>
        /// Clears to black and, when dividers are on, draws 1-pixel outlines in faint white. Width
        /// - 1 and height - 1 keep the right and bottom edges inside each cell.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(Color.Black);
            // Only the first visibleCount main rectangles are outlined; the side pane and hidden
            // cells are skipped.
            if (!_showDividers) return;
            Rectangle[] rects = GetSlotRects();
            int visibleCount = LayoutModes.VisibleSlots(_layoutMode);
            using (Pen pen = new Pen(Color.FromArgb(32, 255, 255, 255), 1)) {
                for (int i = 0; i < rects.Length && i < visibleCount; i++) {
                    Rectangle rect = rects[i];
                    if (rect.Width <= 0 || rect.Height <= 0) continue;
                    e.Graphics.DrawRectangle(pen, rect.X, rect.Y, Math.Max(0, rect.Width - 1), Math.Max(0, rect.Height - 1));
                }
            }
        }

        /// <summary>
        /// Aspect-locked sizing gets first look and swallows the message it handles. Hotkey
        /// messages are then dispatched by id, and after default processing the hit-test result is
        /// rewritten so the borderless window can be resized from its edges.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (HandleAspectSizingMessage(ref m))
                return;
            // This is the message whose WParam carries the id of a registered hotkey.
            if (m.Msg == 0x0312) {
                int id = m.WParam.ToInt32();
                if (id == HotkeyClickThrough) ToggleClickThrough();
                else if (id == HotkeyLayoutLock) ToggleLayoutLock();
                else if (id == HotkeyControlCenter) ShowControlCenter();
            }
            base.WndProc(ref m);
            // Resizable even though the window has no border: allow edge/corner resize
            // only when unlocked.
            if (m.Msg == 0x84 && !_layoutLocked && !_clickThrough)
            {
                Point c = PointToClient(Cursor.Position);
                const int edge = 6;
                // A 6-pixel band along each client edge acts as the resize border.
                bool l = c.X <= edge, r = c.X >= ClientSize.Width - edge;
                bool t = c.Y <= edge, b = c.Y >= ClientSize.Height - edge;
                // Corners are tested before single edges, so a point near both edges resizes
                // diagonally.
                if (l && t) m.Result = (IntPtr)13;
                else if (r && t) m.Result = (IntPtr)14;
                else if (l && b) m.Result = (IntPtr)16;
                else if (r && b) m.Result = (IntPtr)17;
                else if (l) m.Result = (IntPtr)10;
                else if (r) m.Result = (IntPtr)11;
                else if (t) m.Result = (IntPtr)12;
                else if (b) m.Result = (IntPtr)15;
                else if (m.Result.ToInt32() == 1) m.Result = (IntPtr)1;         // HTCLIENT
            }
        }

        /// <summary>
        /// Registers Ctrl+Alt+O, L and P as global no-repeat hotkeys and records whether each
        /// succeeded. It then adds the tray, checks desktop composition, optionally enables the
        /// side view and starts the timers after the first layout.
        /// </summary>
        private void OnShown(object sender, EventArgs e)
        {
            uint mods = 0x4000 | 0x0002 | 0x0001; // MOD_NOREPEAT | MOD_CONTROL | MOD_ALT
            _hotkeyClickThroughOk = NativeMethods.RegisterHotKey(Handle, HotkeyClickThrough, mods, (uint)Keys.O);
            _hotkeyLayoutLockOk = NativeMethods.RegisterHotKey(Handle, HotkeyLayoutLock, mods, (uint)Keys.L);
            _hotkeyControlCenterOk = NativeMethods.RegisterHotKey(Handle, HotkeyControlCenter, mods, (uint)Keys.P);
            SetupTray();
            WarnIfCompositionDisabled();
            if (string.IsNullOrWhiteSpace(_startupPreset)) SetSideEnabled(true);
            UpdateAllThumbnails();
            _windowHealthTimer.Start();
            _analysisTimer.Start();
            _hudTimer.Start();
            SyncHud();
            // The preset is applied through BeginInvoke, so it runs after Shown has finished and
            // the first layout is complete.
            if (!string.IsNullOrWhiteSpace(_startupPreset)) BeginInvoke(new Action(delegate { LoadPresetByName(_startupPreset); }));
        }

        /// <summary>
        /// Teardown releases what this form created: the side-crop timer, wheel animation, tray
        /// icon, timers, tint overlays, hotkeys, DWM thumbnails and the HUD.
        /// </summary>
        private void OnClosed(object sender, FormClosedEventArgs e)
        {
            CancelSideCrop();
            StopSmoothWheel();
            _wheelAnimationTimer.Dispose();
            // The icon is hidden before disposal so it disappears from the notification area at
            // once.
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
            _windowHealthTimer.Stop(); _analysisTimer.Stop(); _hudTimer.Stop();
            CloseCursorTints();
            // The handle is still valid in FormClosed, so the hotkeys can be unregistered against
            // it.
            NativeMethods.UnregisterHotKey(Handle, HotkeyClickThrough);
            NativeMethods.UnregisterHotKey(Handle, HotkeyLayoutLock);
            NativeMethods.UnregisterHotKey(Handle, HotkeyControlCenter);
            for (int i = 0; i < SlotCount; i++) ReleaseThumbnail(i);
            try { if (_hud != null && !_hud.IsDisposed) _hud.Close(); } catch { }
            // Glyphs learned in the last few seconds are still waiting for GlyphBook's batched write.
            GlyphBook.Save(true);
        }

        /// <summary>
        /// Escape first leaves focus mode and only asks to quit when no slot is focused. F2 opens
        /// the control center and F3 opens the hunt hub on its recorder page.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                if (_focusedSlot >= 0) RestoreFocusedSlot();
                else ConfirmClose();
            }
            else if (e.KeyCode == Keys.F2)
            {
                e.Handled = true;
                ShowControlCenter();
            }
            else if (e.KeyCode == Keys.F3)
            {
                e.Handled = true;
                ShowHuntHub(1);
            }
        }

        /// <summary>
        /// Suspends the HUD around the message box so the overlay cannot cover it. The finally
        /// block resumes the HUD even if showing the box throws.
        /// </summary>
        private DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            bool hudHidden = false;
            try {
                if (_hud != null && !_hud.IsDisposed)
                {
                    _hud.SuspendOverlay();
                    hudHidden = true;
                }
                return MessageBox.Show(this, text, caption, buttons, icon, defaultButton);
            } finally {
                if (hudHidden && _hud != null && !_hud.IsDisposed) _hud.ResumeOverlay();
            }
        }

        /// <summary>
        /// The default is the second button, so pressing Enter does not quit by accident.
        /// </summary>
        private void ConfirmClose()
        {
            DialogResult result = ShowMessage("Hunt MultiView를 종료할까요?", "종료",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (result == DialogResult.Yes) Close();
        }

        private void WarnIfCompositionDisabled()
        {
            // A failure here is non-fatal.
            try
            {
                bool enabled;
                // The call returns an HRESULT; the warning appears only when the query succeeded
                // (0) and reported composition off.
                if (NativeMethods.DwmIsCompositionEnabled(out enabled) == 0 && !enabled)
                    ShowMessage("데스크톱 창 관리자(DWM)가 꺼져 있어 창 복제를 사용할 수 없습니다.", "Hunt MultiView",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            }
            catch { }
        }

        /// <summary>
        /// Creates the tray icon only once. Its menu is rebuilt on every Opening, so the check
        /// marks reflect the current state.
        /// </summary>
        private void SetupTray()
        {
            if (_tray != null) return;
            _trayMenu = new ContextMenuStrip();
            _trayMenu.ShowImageMargin = false;
            _trayMenu.ShowCheckMargin = true;
            _trayMenu.BackColor = AppTheme.Surface;
            _trayMenu.ForeColor = AppTheme.Text;
            _trayMenu.Font = AppTheme.Font(9f);
            _trayMenu.Renderer = new DarkMenuRenderer();
            _trayMenu.Opening += delegate { RebuildTrayMenu(); };
            _tray = new NotifyIcon();
            _tray.Icon = SystemIcons.Application;
            _tray.Text = "Hunt MultiView";
            _tray.Visible = true;
            _tray.ContextMenuStrip = _trayMenu;
            _tray.DoubleClick += delegate { BringBack(); };
        }

        private void RebuildTrayMenu()
        {
            _trayMenu.Items.Clear();
            ToolStripMenuItem show = new ToolStripMenuItem("창 앞으로 가져오기");
            show.Click += delegate { BringBack(); };
            _trayMenu.Items.Add(show);
            ToolStripMenuItem center = new ToolStripMenuItem("화면 가운데로 이동");
            // Centres the window on the primary screen's working area, clamps it onto the screens
            // and relays out the thumbnails for the new position.
            center.Click += delegate
            {
                Rectangle w = Screen.PrimaryScreen.WorkingArea;
                Bounds = Geometry.ClampToScreens(new Rectangle(
                    w.X + (w.Width - Width) / 2, w.Y + (w.Height - Height) / 2, Width, Height), MinimumSize);
                UpdateAllThumbnails(); Invalidate();
            };
            _trayMenu.Items.Add(center);
            _trayMenu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem through = new ToolStripMenuItem("클릭 통과");
            through.Checked = _clickThrough;
            through.Click += delegate { ToggleClickThrough(); };
            _trayMenu.Items.Add(through);
            ToolStripMenuItem lockItem = new ToolStripMenuItem("위치/크기 잠금");
            lockItem.Checked = _layoutLocked;
            lockItem.Click += delegate { ToggleLayoutLock(); };
            _trayMenu.Items.Add(lockItem);
            ToolStripMenuItem settings = new ToolStripMenuItem("컨트롤 센터");
            settings.Click += delegate { BringBack(); ShowControlCenter(); };
            _trayMenu.Items.Add(settings);
            _trayMenu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem quit = new ToolStripMenuItem("종료");
            quit.Click += delegate { Close(); };
            _trayMenu.Items.Add(quit);
        }

        /// <summary>
        /// Recovery path for a window that is lost, minimized or click-through. It clamps the
        /// window onto the screens, turns click-through off so the window takes input again,
        /// restores it and refreshes everything.
        /// </summary>
        private void BringBack()
        {
            Rectangle within = Geometry.ClampToScreens(Bounds, MinimumSize);
            if (within != Bounds) Bounds = within;
            if (_clickThrough) ToggleClickThrough();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show(); Activate(); UpdateAllThumbnails(); Invalidate(); SyncHud();
        }

        /// <summary>
        /// Records the slot for the context menu on any button; the right button then stops so the
        /// menu opens. A left press on an unlocked window grabs a divider when one is within reach
        /// and otherwise starts moving the window.
        /// </summary>
        private void OnSurfaceMouseDown(object sender, MouseEventArgs e)
        {
            StopSmoothWheel();
            _contextSlot = SlotAt(e.Location);
            if (e.Button == MouseButtons.Right) return;
            if (e.Button == MouseButtons.Left && !_layoutLocked && !_clickThrough)
            {
                _splitterDrag = HitTestSplitter(e.Location);
                if (_splitterDrag != SplitterDragKind.None)
                {
                    // Capturing the mouse keeps move events arriving while the pointer drags the
                    // divider outside the form.
                    Capture = true;
                    return;
                }
                _dragging = true;
                // Screen coordinates are used because the form itself moves during the drag, which
                // would skew client coordinates.
                _dragStart = Cursor.Position;
                _formStart = Location;
            }
        }
        private void OnSurfaceMouseMove(object sender, MouseEventArgs e)
        {
            if (_splitterDrag != SplitterDragKind.None && !_layoutLocked && !_clickThrough)
            {
                UpdateSplitterFromPoint(e.Location);
                return;
            }

            if (_dragging && !_layoutLocked && !_clickThrough)
            {
                Point now = Cursor.Position;
                // The new location is the start location plus the pointer's travel since mouse
                // down.
                Location = new Point(_formStart.X + now.X - _dragStart.X, _formStart.Y + now.Y - _dragStart.Y);
                return;
            }

            // While hovering, the cursor shows a split cursor over draggable dividers; a locked or
            // click-through window always shows the default cursor.
            if (!_layoutLocked && !_clickThrough)
            {
                Cursor target = CursorForSplitter(HitTestSplitter(e.Location));
                if (Cursor != target) Cursor = target;
            }
            else if (Cursor != Cursors.Default) Cursor = Cursors.Default;
        }
        /// <summary>
        /// Releasing the left button ends both kinds of drag and releases the mouse capture.
        /// </summary>
        private void OnSurfaceMouseUp(object sender, MouseEventArgs e)
        { if (e.Button == MouseButtons.Left) { _dragging = false; if (_splitterDrag != SplitterDragKind.None) { _splitterDrag = SplitterDragKind.None; Capture = false; } } }

        /// <summary>
        /// Finds the divider under a point. The side boundary is tested first and is skipped when
        /// the aspect layout fits the side pane itself. Main dividers only move when aspect sizing
        /// is off, and none move in focus mode or when the client area is under 60 pixels.
        /// </summary>
        private SplitterDragKind HitTestSplitter(Point p)
        {
            if (_focusedSlot >= 0) return SplitterDragKind.None;
            Rectangle client = ClientRectangle;
            if (client.Width < 60 || client.Height < 60) return SplitterDragKind.None;
            Rectangle mainFrame, sidePane;
            ComputePanes(out mainFrame, out sidePane);
            if (_sideEnabled && sidePane.Width > 0 && (!UsesSourceAspectSizing || !_sourceLayout.FitSide))
            {
                int boundary = _sideOnLeft ? mainFrame.Left : mainFrame.Right;
                if (Math.Abs(p.X - boundary) <= SplitterGrab)
                    return SplitterDragKind.SideVertical;
            }
            if (UsesSourceAspectSizing) return SplitterDragKind.None;
            int x = p.X - mainFrame.X;
            int y = p.Y - mainFrame.Y;
            int width = Math.Max(1, mainFrame.Width);
            int height = Math.Max(1, mainFrame.Height);
            // Points more than SplitterGrab pixels outside the main frame never hit a divider.
            if (x < -SplitterGrab || y < -SplitterGrab || x > width + SplitterGrab || y > height + SplitterGrab)
                return SplitterDragKind.None;

            if (_layoutMode == LayoutModes.Dual)
            {
                int split = (int)Math.Round(width * ClampRatio(_dualSplit));
                if (Math.Abs(x - split) <= SplitterGrab) return SplitterDragKind.DualVertical;
                return SplitterDragKind.None;
            }

            if (_layoutMode == LayoutModes.HorizontalRow)
            {
                // Cumulative row fractions give the three boundaries. Example: equal weights in an
                // 800-pixel frame give boundaries at 200, 400 and 600, so x = 405 grabs Row412.
                float totalRow4 = _row4Weights.Sum();
                if (totalRow4 <= 0.001f) return SplitterDragKind.None;
                float fraction = 0f;
                for (int splitIndex = 0; splitIndex < 3; splitIndex++)
                {
                    fraction += _row4Weights[splitIndex] / totalRow4;
                    int split = (int)Math.Round(width * fraction);
                    if (Math.Abs(x - split) <= SplitterGrab)
                    {
                        if (splitIndex == 0) return SplitterDragKind.Row401;
                        if (splitIndex == 1) return SplitterDragKind.Row412;
                        return SplitterDragKind.Row423;
                    }
                }
                return SplitterDragKind.None;
            }

            if (_layoutMode != LayoutModes.Grid) return SplitterDragKind.None;
            // The horizontal grid divider wins when both are near. Otherwise the vertical divider
            // of the half the point is in, top or bottom, is tested.
            int horizontal = (int)Math.Round(height * ClampRatio(_gridHorizontalSplit));
            if (Math.Abs(y - horizontal) <= SplitterGrab) return SplitterDragKind.GridHorizontal;
            bool top = y < horizontal;
            int column = (int)Math.Round(width * (top ? ClampRatio(_gridTopSplit) : ClampRatio(_gridBottomSplit)));
            if (Math.Abs(x - column) <= SplitterGrab)
                return top ? SplitterDragKind.GridTopVertical : SplitterDragKind.GridBottomVertical;
            return SplitterDragKind.None;
        }

        private Cursor CursorForSplitter(SplitterDragKind kind)
        {
            if (kind == SplitterDragKind.GridHorizontal) return Cursors.HSplit;
            if (kind == SplitterDragKind.DualVertical
                || kind == SplitterDragKind.GridTopVertical
                || kind == SplitterDragKind.GridBottomVertical
                || kind == SplitterDragKind.Row401
                || kind == SplitterDragKind.Row412
                || kind == SplitterDragKind.Row423
                || kind == SplitterDragKind.SideVertical) return Cursors.VSplit;
            return Cursors.Default;
        }

        /// <summary>
        /// Keeps every two-way split between 12 and 88 percent, so no pane can be dragged shut.
        /// </summary>
        private static float ClampRatio(float value)
        {
            if (value < 0.12f) return 0.12f;
            if (value > 0.88f) return 0.88f;
            return value;
        }

        private void ResetFlexibleLayout()
        {
            ResetRatios();
        }

        internal void ResetFlexibleLayoutPublic() { ResetFlexibleLayout(); }

        /// <summary>
        /// Turns a pointer position into the ratio of the divider being dragged, then relayouts and
        /// repaints. The side ratio uses the whole client width. Example: 1000 pixels wide, side on
        /// the right, p.X 650 gives 0.65; side on the left, p.X 300 gives 0.7.
        /// </summary>
        private void UpdateSplitterFromPoint(Point p)
        {
            Rectangle client = ClientRectangle;
            // Too small a client area gives unreliable ratios, so the drag is ignored.
            if (client.Width < 40 || client.Height < 40) return;
            if (_splitterDrag == SplitterDragKind.SideVertical)
            {
                float raw = _sideOnLeft
                    ? (float)(client.Width - p.X) / Math.Max(1, client.Width)
                    : (float)p.X / Math.Max(1, client.Width);
                _sideSplit = ClampRatio(raw);
                // Storing the new width in the current side profile lets switching media modes
                // keep it.
                RememberSideProfile();
                UpdateAllThumbnails();
                Invalidate();
                return;
            }
            Rectangle mainFrame, sidePane;
            ComputePanes(out mainFrame, out sidePane);
            int width = Math.Max(1, mainFrame.Width);
            int height = Math.Max(1, mainFrame.Height);
            // Main dividers are measured relative to the main frame, which is offset when the side
            // pane sits on the left.
            int x = p.X - mainFrame.X;
            int y = p.Y - mainFrame.Y;
            switch (_splitterDrag)
            {
                case SplitterDragKind.DualVertical: _dualSplit = ClampRatio((float)x / width); break;
                case SplitterDragKind.GridHorizontal: _gridHorizontalSplit = ClampRatio((float)y / height); break;
                case SplitterDragKind.GridTopVertical: _gridTopSplit = ClampRatio((float)x / width); break;
                case SplitterDragKind.GridBottomVertical: _gridBottomSplit = ClampRatio((float)x / width); break;
                case SplitterDragKind.Row401:
                case SplitterDragKind.Row412:
                case SplitterDragKind.Row423: UpdateRow4Weights(x, width); break;
            }
            UpdateAllThumbnails();
            Invalidate();
        }

        /// <summary>
        /// Moves one boundary of the 1×4 row. Only the two cells beside it change and their sum is
        /// kept, so the other cells stay put. Each cell keeps at least 8 percent or 40 pixels'
        /// worth, but never more than half the pair.
        /// </summary>
        private void UpdateRow4Weights(int mouseX, int width)
        {
            int splitIndex;
            switch (_splitterDrag)
            {
                case SplitterDragKind.Row401: splitIndex = 0; break;
                case SplitterDragKind.Row412: splitIndex = 1; break;
                case SplitterDragKind.Row423: splitIndex = 2; break;
                default: return;
            }

            float total = _row4Weights.Sum();
            if (width <= 0 || total <= 0f) return;

            float leftEdge = 0f;
            for (int i = 0; i < splitIndex; i++) leftEdge += _row4Weights[i];
            float pairTotal = _row4Weights[splitIndex] + _row4Weights[splitIndex + 1];
            // Example: equal weights (total 1), width 800, dragging Row412 to x = 300. leftEdge is
            // 0.25, pairTotal 0.5 and the minimum 0.08. raw = 300/800 - 0.25 = 0.125, giving
            // weights 0.125 and 0.375.
            float minimum = Math.Min(pairTotal / 2f, Math.Max(0.08f, 40f / width) * total);
            float raw = (mouseX * total / width) - leftEdge;
            _row4Weights[splitIndex] = Math.Max(minimum, Math.Min(pairTotal - minimum, raw));
            _row4Weights[splitIndex + 1] = pairTotal - _row4Weights[splitIndex];
        }

        /// <summary>
        /// Renders the HUD at once, but at most every 40 ms. The unsigned subtraction keeps the
        /// interval right when Environment.TickCount wraps negative, and render errors are
        /// swallowed so callers never fail on the overlay.
        /// </summary>
        private void SyncHud()
        {
            if (_hud == null || _hud.IsDisposed || !IsHandleCreated) return;
            int now = Environment.TickCount;
            if (_hasHudImmediateTick && unchecked((uint)(now - _lastHudImmediateTick)) < 40u) return;
            _lastHudImmediateTick = now; _hasHudImmediateTick = true;
            try { _hud.RenderFrame(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Shows a dialog above the replica. Cursor tints and the HUD are suspended, the dialog
        /// copies TopMost, and Shown re-asserts it once the dialog exists. The finally block
        /// restores the overlays and reactivates the replica.
        /// </summary>
        private DialogResult ShowModalDialog(Form dialog)
        {
            // Cursor tints and the HUD stay hidden while a modal dialog is open.
            if (dialog == null) return DialogResult.Cancel;
            StopSmoothWheel();
            SuspendCursorTints();
            bool hudHidden = false;
            try
            {
                if (_hud != null && !_hud.IsDisposed)
                {
                    _hud.SuspendOverlay();
                    hudHidden = true;
                }
                dialog.ShowInTaskbar = false;
                dialog.TopMost = TopMost;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Shown += delegate
                {
                    try
                    {
                        dialog.TopMost = TopMost;
                        dialog.BringToFront();
                        dialog.Activate();
                    }
                    catch { }
                };
                return dialog.ShowDialog(this);
            }
            finally
            {
                if (hudHidden && _hud != null && !_hud.IsDisposed) _hud.ResumeOverlay();
                ResumeCursorTints();
                Activate();
            }
        }

        /// <summary>
        /// Same HUD handling as ShowMessage around a text prompt; the cursor tints stay as they
        /// are.
        /// </summary>
        private string ShowTextPrompt(string title, string label, string initial)
        {
            StopSmoothWheel();
            bool hudHidden = false;
            try {
                if (_hud != null && !_hud.IsDisposed)
                {
                    _hud.SuspendOverlay();
                    hudHidden = true;
                }
                return TextPrompt.Show(this, title, label, initial);
            } finally {
                if (hudHidden && _hud != null && !_hud.IsDisposed) _hud.ResumeOverlay();
            }
        }

        /// <summary>
        /// The side pane counts as the side slot. So does the collapsed restore strip: any client
        /// point outside the main frame while the side is closed. A point inside no rectangle falls
        /// back to slot 0.
        /// </summary>
        private int SlotAt(Point p)
        {
            Rectangle main, side;
            ComputePanes(out main, out side);
            if ((_sideEnabled && side.Contains(p)) || (!_sideEnabled && _sideWasOpened
                && ClientRectangle.Contains(p) && !main.Contains(p)))
                return SideIndex;
            Rectangle[] rects = GetSlotRects();
            for (int i = 0; i < rects.Length; i++) if (rects[i].Contains(p)) return i;
            return 0;
        }

        /// <summary>
        /// Splits the client area into the main frame and the side pane. Focus mode gives the
        /// main frame everything. An open side pane takes what the main frame's share (_sideSplit)
        /// leaves, or, when the source-aspect layout fits the side itself, whatever the main
        /// sources' aspect leaves. A side that was opened and is now closed keeps a 28 px restore
        /// strip on its edge.
        /// </summary>
        private void ComputePanes(out Rectangle main, out Rectangle side)
        {
            Rectangle client = ClientRectangle;
            main = client; side = Rectangle.Empty;
            if (_focusedSlot >= 0) return;
            int mainWidth;
            if (_sideEnabled)
                mainWidth = UsesSourceAspectSizing && _sourceLayout.FitSide
                    ? (int)Math.Round(_sourceLayout.MainRatio * client.Height)
                    : (int)Math.Round(client.Width * ClampRatio(_sideSplit));
            else if (_sideWasOpened) mainWidth = client.Width - Math.Min(28, client.Width);
            else return;
            mainWidth = Math.Max(0, Math.Min(client.Width, mainWidth));
            int rest = client.Width - mainWidth;
            main = new Rectangle(_sideOnLeft ? client.X + rest : client.X, client.Y, mainWidth, client.Height);
            if (_sideEnabled) side = new Rectangle(_sideOnLeft ? client.X : main.Right, client.Y, rest, client.Height);
        }

        /// <summary>
        /// In focus mode only the focused slot gets a rectangle, the whole client area. Otherwise
        /// the main cells are filled and the side slot gets its pane minus the toolbar strip at the
        /// top, or nothing when the pane is not taller than the strip.
        /// </summary>
        private Rectangle[] GetSlotRects()
        {
            if (_focusedSlot >= 0) { Rectangle[] f = new Rectangle[SlotCount]; f[_focusedSlot] = ClientRectangle; return f; }
            Rectangle main, side;
            ComputePanes(out main, out side);
            Rectangle[] result = new Rectangle[SlotCount];
            FillMainRects(main, result);
            int bar = SideBarHeight;
            result[SideIndex] = side.Height > bar ? new Rectangle(side.X, side.Y + bar, side.Width, side.Height - bar) : Rectangle.Empty;
            return result;
        }

        /// <summary>
        /// The aspect layout places the cells itself. Otherwise cells come from the split ratios:
        /// Single uses slot 0 only, and Dual keeps each side at least min(48, half the width).
        /// </summary>
        private void FillMainRects(Rectangle pane, Rectangle[] result)
        {
            if (UsesSourceAspectSizing) { _sourceLayout.FillMainRects(pane, result); return; }
            Rectangle local = new Rectangle(0, 0, pane.Width, pane.Height);
            int x = pane.X, y = pane.Y;
            if (_layoutMode == LayoutModes.Single) {
                result[0] = new Rectangle(x, y, local.Width, local.Height);
                result[1] = result[2] = result[3] = Rectangle.Empty;
                return;
            }
            if (_layoutMode == LayoutModes.Dual) {
                int split = (int)Math.Round(local.Width * ClampRatio(_dualSplit));
                int min = Math.Min(48, local.Width / 2);
                split = Math.Max(min, Math.Min(local.Width - min, split));
                result[0] = new Rectangle(x, y, split, local.Height);
                result[1] = new Rectangle(x + split, y, local.Width - split, local.Height);
                result[2] = result[3] = Rectangle.Empty;
                return;
            }
            // Boundaries come from cumulative weights and are then pushed apart to min(40,
            // width/4) per cell. Example: width 400 and weights 0.85/0.05/0.05/0.05 give 340, 360
            // and 380, which clamp to 280, 320 and 360, so the cells are 280, 40, 40 and 40
            // pixels.
            if (_layoutMode == LayoutModes.HorizontalRow)
            {
                float totalRow4 = _row4Weights.Sum();
                if (totalRow4 <= 0.001f) totalRow4 = 1f;
                float f1 = _row4Weights[0] / totalRow4;
                float f2 = _row4Weights[1] / totalRow4;
                float f3 = _row4Weights[2] / totalRow4;
                int p1 = (int)Math.Round(local.Width * f1);
                int p2 = (int)Math.Round(local.Width * (f1 + f2));
                int p3 = (int)Math.Round(local.Width * (f1 + f2 + f3));
                int min = Math.Min(40, local.Width / 4);
                p1 = Math.Max(min, Math.Min(local.Width - min * 3, p1));
                p2 = Math.Max(p1 + min, Math.Min(local.Width - min * 2, p2));
                p3 = Math.Max(p2 + min, Math.Min(local.Width - min, p3));
                result[0] = new Rectangle(x, y, p1, local.Height);
                result[1] = new Rectangle(x + p1, y, p2 - p1, local.Height);
                result[2] = new Rectangle(x + p2, y, p3 - p2, local.Height);
                result[3] = new Rectangle(x + p3, y, local.Width - p3, local.Height);
                return;
            }
            // Every other mode falls through to the 2×2 grid, with top and bottom rows split
            // independently and each cell at least min(40, half) pixels.
            int horizontal = (int)Math.Round(local.Height * ClampRatio(_gridHorizontalSplit));
            int minRows = Math.Min(40, local.Height / 2);
            int minColumns = Math.Min(40, local.Width / 2);
            horizontal = Math.Max(minRows, Math.Min(local.Height - minRows, horizontal));
            int topSplit = (int)Math.Round(local.Width * ClampRatio(_gridTopSplit));
            int bottomSplit = (int)Math.Round(local.Width * ClampRatio(_gridBottomSplit));
            topSplit = Math.Max(minColumns, Math.Min(local.Width - minColumns, topSplit));
            bottomSplit = Math.Max(minColumns, Math.Min(local.Width - minColumns, bottomSplit));
            result[0] = new Rectangle(x, y, topSplit, horizontal);
            result[1] = new Rectangle(x + topSplit, y, local.Width - topSplit, horizontal);
            result[2] = new Rectangle(x, y + horizontal, bottomSplit, local.Height - horizontal);
            result[3] = new Rectangle(x + bottomSplit, y + horizontal, local.Width - bottomSplit, local.Height - horizontal);
        }

        /// <summary>
        /// Three cases: a manual region stored against the slot bounds is resolved there and
        /// clipped to the rendered image; a manual region stored against the render area is mapped
        /// through the source by Geometry.AnalysisRegion; with no manual region, AutoMinimap
        /// chooses the region.
        /// </summary>
        internal Rectangle GetAnalysisRect(int slot)
        {
            if (slot < 0 || slot >= SlotCount || !IsSlotVisible(slot)) return Rectangle.Empty;
            SlotState s = _slots[slot];
            if (s.ManualAnalysisRegion != null && s.ManualRegionUsesSlotBounds)
                return Rectangle.Intersect(s.RenderRect, s.ManualAnalysisRegion.ToRectangle(GetSlotRects()[slot]));
            if (s.ManualAnalysisRegion != null)
                return Geometry.AnalysisRegion(s.RenderRect, s.RenderSourceRect, s.SourceSize, s.ManualAnalysisRegion);
            return AutoMinimap.Region(s);
        }

        /// <summary>
        /// Runs an automatic minimap probe only when one is due, opacity is at least 0.95 and a
        /// frame is ready. The capture callback returns null for covered areas, and a changed
        /// region pauses analysis until tracking restarts.
        /// </summary>
        private void ProbeAutoRegion(int slot, SlotState s)
        {
            if (!AutoMinimap.ProbeDue(s, Environment.TickCount) || Opacity < .95 || !s.ThumbnailReady) return;
            Rectangle fixedArea = Rectangle.Empty;
            if (s.ManualAnalysisRegion != null)
                fixedArea = s.ManualRegionUsesSlotBounds
                    ? Rectangle.Intersect(s.RenderRect, s.ManualAnalysisRegion.ToRectangle(GetSlotRects()[slot]))
                    : s.ManualAnalysisRegion.ToRectangle(s.RenderRect);
            if (AutoMinimap.Probe(s, s.ManualAnalysisRegion != null, fixedArea,
                    delegate(Rectangle r, bool searchPicture) { return IsSurfaceVisible(r) ? CaptureClientRect(r) : null; }))
                s.Hunt.SuspendAnalysis("REGION CHANGED");
        }

        internal Rectangle GetRuneAnalysisRect(int slot)
        {
            // One selection drives both timer and rune detection.
            return GetAnalysisRect(slot);
        }

        /// <summary>
        /// The menu is built on each Opening for the slot under the pointer, and opening is
        /// cancelled if nothing was built.
        /// </summary>
        private void BuildContextMenu()
        {
            _menu.ShowImageMargin = false;
            _menu.ShowCheckMargin = true;
            _menu.BackColor = AppTheme.Surface;
            _menu.ForeColor = AppTheme.Text;
            _menu.Font = AppTheme.Font(9f);
            _menu.Renderer = new DarkMenuRenderer();
            _menu.Opening += delegate(object sender, CancelEventArgs e) {
                StopSmoothWheel();
                Point client = PointToClient(Cursor.Position);
                if (ClientRectangle.Contains(client)) _contextSlot = SlotAt(client);
                RebuildDynamicMenus();
                e.Cancel = _menu.Items.Count == 0;
            };
        }

        /// <summary>
        /// Side commands are posted with BeginInvoke, so they run after the menu has closed instead
        /// of inside its click handler.
        /// </summary>
        private void AddSideCheckedItem(ToolStripMenuItem parent, string label,
            bool selected, Action action)
        {
            AddCheckedItem(parent, label, selected, delegate { PostSideCommand(action); });
        }

        /// <summary>
        /// Disposes the previous items from the end, then builds per-slot commands followed by
        /// global ones. The side slot gets no full-screen, fill, swap or hunt entries.
        /// </summary>
        private void RebuildDynamicMenus()
        {
            while (_menu.Items.Count > 0)
            {
                ToolStripItem old = _menu.Items[_menu.Items.Count - 1];
                _menu.Items.Remove(old); old.Dispose();
            }
            // The slot index is clamped to 0..4, so a stale _contextSlot cannot index outside
            // _slots.
            int slot = Math.Max(0, Math.Min(_contextSlot, SlotCount - 1));
            SlotState state = _slots[slot];
            ToolStripMenuItem header = new ToolStripMenuItem("SLOT " + (slot + 1) + "  ·  " + (state.HasSource ? "CONNECTED" : "OFFLINE"));
            header.Enabled = false;
            _menu.Items.Add(header);
            ToolStripMenuItem select = new ToolStripMenuItem("창 연결 / 변경...");
            select.Click += delegate { SelectWindowForSlot(slot); };
            _menu.Items.Add(select);
            ToolStripMenuItem crop = new ToolStripMenuItem("게임 부분 드래그 크롭 · 원본 전체...");
            crop.Enabled = state.HasSource;
            crop.Click += delegate { EditCrop(slot); };
            _menu.Items.Add(crop);
            ToolStripMenuItem clearCrop = new ToolStripMenuItem("크롭 초기화");
            clearCrop.Enabled = state.HasSource && (state.Crop.HasValue || state.NormalizedCrop != null);
            // The side slot's crop lives in the side profile, so it is cleared through
            // ResetSideCrop instead of ApplySlotCrop.
            clearCrop.Click += delegate { if (slot == SideIndex) ResetSideCrop(); else ApplySlotCrop(slot, null); };
            _menu.Items.Add(clearCrop);
            ToolStripMenuItem diagnostics = new ToolStripMenuItem("화면 좌표 진단 · 클립보드 복사");
            diagnostics.Enabled = state.HasSource;
            diagnostics.Click += delegate { CopySlotDiagnostics(slot); };
            _menu.Items.Add(diagnostics);
            if (slot < SideIndex)
            {
                ToolStripMenuItem full = new ToolStripMenuItem(_focusedSlot == slot ? "전체 화면 해제 · Esc" : "이 화면 전체 화면으로 보기 · Esc 복귀");
                // The entry stays enabled in focus mode even for an empty slot, so leaving full
                // screen is always possible.
                full.Enabled = _focusedSlot >= 0 || state.HasSource;
                full.Click += delegate { if (_focusedSlot >= 0) RestoreFocusedSlot(); else FocusSlot(slot); };
                _menu.Items.Add(full);
                ToolStripMenuItem aspect = new ToolStripMenuItem("이 화면 채우기");
                int effective = state.EffectiveFill(_fillMode);
                AddCheckedItem(aspect, "비율 유지 · 전체 선택 영역", effective == FillLetterbox, delegate { SetSlotFillMode(slot, FillLetterbox); });
                AddCheckedItem(aspect, "잘라서 꽉 채우기", effective == FillCover, delegate { SetSlotFillMode(slot, FillCover); });
                AddCheckedItem(aspect, "늘여서 꽉 채우기", effective == FillStretch, delegate { SetSlotFillMode(slot, FillStretch); });
                _menu.Items.Add(aspect);
            }
            ToolStripMenuItem swap = new ToolStripMenuItem("다른 슬롯과 교체");
            // Swap targets are the main slots other than this one. The list is still built for the
            // side slot but disposed there rather than shown.
            for (int i = 0; i < 4; i++) {
                if (i == slot) continue;
                int target = i;
                ToolStripMenuItem item = new ToolStripMenuItem("슬롯 " + (target + 1));
                item.Click += delegate { SwapSlots(slot, target); };
                swap.DropDownItems.Add(item);
            }
            if (slot != SideIndex) _menu.Items.Add(swap); else swap.Dispose();
            ToolStripMenuItem clear = new ToolStripMenuItem("슬롯 비우기");
            clear.Enabled = state.Source != null || state.Match != null;
            clear.Click += delegate { ClearSlot(slot); };
            _menu.Items.Add(clear);
            AddCursorColorMenu(slot, state);
            _menu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem hunt = new ToolStripMenuItem("사냥 어시스트");
            AddCheckedItem(hunt, "60초 타이머", state.HuntEnabled,
                delegate { SetHuntEnabled(slot, !state.HuntEnabled); });
            AddCheckedItem(hunt, "타이머 HUD 표시", state.TimerVisible,
                delegate { state.TimerVisible = !state.TimerVisible; SyncHud(); });
            ToolStripMenuItem position = new ToolStripMenuItem("타이머 위치");
            AddCheckedItem(position, "오른쪽 위", state.TimerPosition == 0, delegate { SetTimerPosition(slot, 0); });
            AddCheckedItem(position, "왼쪽 위", state.TimerPosition == 1, delegate { SetTimerPosition(slot, 1); });
            AddCheckedItem(position, "오른쪽 아래", state.TimerPosition == 2, delegate { SetTimerPosition(slot, 2); });
            AddCheckedItem(position, "왼쪽 아래", state.TimerPosition == 3, delegate { SetTimerPosition(slot, 3); });
            hunt.DropDownItems.Add(position);
            ToolStripMenuItem sensitivity = new ToolStripMenuItem("캐릭터 이동 감도");
            // Sensitivity is stored as 0, 1 or 2; presets store it plus one.
            string[] labels = { "보통 · 기존 감도", "높음 · 권장", "매우 높음" };
            for (int i = 0; i < 3; i++)
            {
                int value = i;
                AddCheckedItem(sensitivity, labels[i], state.MovementSensitivity == value,
                    delegate { state.SetSensitivity(value); SyncHud(); });
            }
            hunt.DropDownItems.Add(sensitivity);
            ToolStripMenuItem reset = new ToolStripMenuItem("60초로 리셋");
            reset.Click += delegate { ResetHuntTimer(slot); };
            hunt.DropDownItems.Add(reset);
            hunt.DropDownItems.Add(new ToolStripSeparator());
            AddCheckedItem(hunt, "타이머 종료 알림음", state.TimerAlertEnabled,
                delegate { state.TimerAlertEnabled = !state.TimerAlertEnabled; });
            AddCheckedItem(hunt, "룬 감지·알림 (타이머와 별도)", state.RuneAlertEnabled,
                delegate { SetRuneAlertEnabled(slot, !state.RuneAlertEnabled); });
            // Checked while no manual region is set. Clicking clears the manual region and
            // restarts tracking.
            ToolStripMenuItem auto = new ToolStripMenuItem("미니맵 영역 자동");
            auto.Checked = state.ManualAnalysisRegion == null;
            auto.Click += delegate { state.ManualAnalysisRegion = null; state.Hunt.ResetTracking(); SyncHud(); };
            hunt.DropDownItems.Add(auto);
            ToolStripMenuItem region = new ToolStripMenuItem("미니맵/분석 영역 직접 지정...");
            region.Enabled = state.HasSource;
            region.Click += delegate { EditAnalysisRegion(slot); };
            hunt.DropDownItems.Add(region);
            ToolStripMenuItem detectReset = new ToolStripMenuItem("감지 초기화");
            detectReset.Click += delegate { state.Hunt.ResetTracking(); state.ResetEnabledTimer(); };
            hunt.DropDownItems.Add(detectReset);
            if (slot != SideIndex) _menu.Items.Add(hunt); else hunt.Dispose();
            // Hunt records exist only for main slots, matching the four sessions.
            if (slot < SlotCount - 1)
            {
                AddHuntRecordMenu(slot, state);
            }

            _menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem layout = new ToolStripMenuItem("레이아웃");
            AddCheckedItem(layout, "4개 가로 1×4", _layoutMode == LayoutModes.HorizontalRow,
                delegate { SetLayout(LayoutModes.HorizontalRow); });
            AddCheckedItem(layout, "4개 2×2", _layoutMode == LayoutModes.Grid,
                delegate { SetLayout(LayoutModes.Grid); });
            AddCheckedItem(layout, "2개 좌우", _layoutMode == LayoutModes.Dual,
                delegate { SetLayout(LayoutModes.Dual); });
            AddCheckedItem(layout, "1개", _layoutMode == LayoutModes.Single,
                delegate { SetLayout(LayoutModes.Single); });
            layout.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem evenSplits = new ToolStripMenuItem("칸 비율 균등 초기화");
            evenSplits.Click += delegate { ResetFlexibleLayout(); };
            layout.DropDownItems.Add(evenSplits);
            _menu.Items.Add(layout);

            ToolStripMenuItem fillMode = new ToolStripMenuItem("전체 화면 채우기 기본값");
            AddCheckedItem(fillMode, "비율 유지 · 감지 권장", _fillMode == FillLetterbox,
                delegate { SetFillMode(FillLetterbox); });
            AddCheckedItem(fillMode, "잘라서 꽉 채우기", _fillMode == FillCover,
                delegate { SetFillMode(FillCover); });
            AddCheckedItem(fillMode, "늘여서 꽉 채우기", _fillMode == FillStretch,
                delegate { SetFillMode(FillStretch); });
            _menu.Items.Add(fillMode);
            ToolStripMenuItem adaptive = new ToolStripMenuItem("원본 비율로 크기 조절 · 검은 여백 방지");
            // Shown as on only when aspect sizing is enabled and every visible main slot
            // letterboxes, the same conditions UsesSourceAspectSizing requires.
            adaptive.Checked = _sourceAspectSizing && AllMainSlotsFit;
            adaptive.ToolTipText = "휠 / 가장자리로 크기 조절. 화면 칸의 비율도 자동으로 맞춥니다. 끄면 구분선을 자유롭게 움직일 수 있습니다.";
            adaptive.Click += delegate { ToggleSourceAspectSizing(); };
            _menu.Items.Add(adaptive);

            ToolStripMenuItem side = new ToolStripMenuItem("SIDE VIEW (5번째)");
            AddSideCheckedItem(side, _sideEnabled ? "SIDE VIEW 끄기" : "SIDE VIEW 켜기",
                _sideEnabled, delegate { ToggleSideView(); });
            side.DropDownItems.Add(new ToolStripSeparator());
            // The media profiles apply only to an independent side, so neither is checked while
            // mirroring.
            AddSideCheckedItem(side, "영상 설정", _sideMediaMode == 0 && _sideSourceMode == SideIndependent,
                delegate { SetSideMediaMode(0); });
            AddSideCheckedItem(side, "웹툰 설정", _sideMediaMode == 1 && _sideSourceMode == SideIndependent,
                delegate { SetSideMediaMode(1); });
            ToolStripMenuItem sideCrop = new ToolStripMenuItem("드래그로 자르기...");
            sideCrop.Enabled = _sideEnabled && _slots[SideIndex].HasSource;
            sideCrop.Click += delegate { PostSideCommand(QueueSideCrop); };
            side.DropDownItems.Add(sideCrop);
            ToolStripMenuItem sideOpen = new ToolStripMenuItem("원본 창 열기 · 스크롤/재생 조작");
            sideOpen.Enabled = _sideSourceMode == SideIndependent
                && _slots[SideIndex].HasSource;
            // Posted so the original window is brought forward after the menu has closed.
            sideOpen.Click += delegate { BeginInvoke(new Action(OpenSideOriginal)); };
            side.DropDownItems.Add(sideOpen);
            ToolStripMenuItem sideSource = new ToolStripMenuItem("소스");
            AddSideCheckedItem(sideSource, "별도 창 연결...", _sideSourceMode == SideIndependent,
                delegate { SetSideIndependent(); });
            for (int i = 0; i < 4; i++)
            {
                int target = i;
                AddSideCheckedItem(sideSource, "슬롯 " + (target + 1) + " 확대 미러",
                    _sideSourceMode == SideMirror && _sideMirrorTarget == target,
                    delegate { SetSideMirror(target); });
            }
            side.DropDownItems.Add(sideSource);
            ToolStripMenuItem sideFill = new ToolStripMenuItem("SIDE 화면맞춤");
            AddSideCheckedItem(sideFill, "세로 채움 · 웹툰", _sideFillMode == SideSourceGeometry.FillHeight,
                delegate { SetSideFillMode(SideSourceGeometry.FillHeight); });
            AddSideCheckedItem(sideFill, "FIT · 비율 유지", _sideFillMode == FillLetterbox,
                delegate { SetSideFillMode(FillLetterbox); });
            AddSideCheckedItem(sideFill, "CROP · 잘라서 채우기", _sideFillMode == FillCover,
                delegate { SetSideFillMode(FillCover); });
            AddSideCheckedItem(sideFill, "FILL · 늘여서 채우기", _sideFillMode == FillStretch,
                delegate { SetSideFillMode(FillStretch); });
            side.DropDownItems.Add(sideFill);
            ToolStripMenuItem sidePosition = new ToolStripMenuItem("SIDE 위치");
            AddSideCheckedItem(sidePosition, "오른쪽", !_sideOnLeft, delegate { SetSideOnLeft(false); });
            AddSideCheckedItem(sidePosition, "왼쪽", _sideOnLeft, delegate { SetSideOnLeft(true); });
            side.DropDownItems.Add(sidePosition);
            _menu.Items.Add(side);

            ToolStripMenuItem resetMenu = new ToolStripMenuItem("초기화");
            ToolStripMenuItem resetRatios = new ToolStripMenuItem("비율 초기화");
            resetRatios.Click += delegate { ResetRatios(); };
            resetMenu.DropDownItems.Add(resetRatios);
            ToolStripMenuItem resetAll = new ToolStripMenuItem("전체 기본값 복원");
            resetAll.Click += delegate { ResetAllDefaults(); };
            resetMenu.DropDownItems.Add(resetAll);
            _menu.Items.Add(resetMenu);
            ToolStripMenuItem fitWindow = new ToolStripMenuItem("창 크기를 원본 비율에 맞추기");
            fitWindow.Click += delegate { FitWindowToSources(); };
            _menu.Items.Add(fitWindow);
            ToolStripMenuItem division = new ToolStripMenuItem("슬롯 구분선");
            division.Checked = _showDividers;
            division.Click += delegate { _showDividers = !_showDividers; Invalidate(); };
            _menu.Items.Add(division);
            ToolStripMenuItem opacity = new ToolStripMenuItem("복제창 투명도");
            // Analysis refuses to run below 0.95 opacity, so only 100 percent keeps detection
            // working.
            AddOpacityItem(opacity, "100%  ·  감지에 필요", 1.0);
            AddOpacityItem(opacity, "90%", 0.9);
            AddOpacityItem(opacity, "80%", 0.8);
            AddOpacityItem(opacity, "70%", 0.7);
            _menu.Items.Add(opacity);
            ToolStripMenuItem top = new ToolStripMenuItem("항상 위");
            top.Checked = TopMost;
            top.Click += delegate { TopMost = !TopMost; SyncHud(); };
            _menu.Items.Add(top);
            ToolStripMenuItem capture = new ToolStripMenuItem("화면 녹화·캡처 허용 (표시도 함께 녹화)");
            capture.Checked = CaptureOptions.AllowRecording;
            capture.Click += delegate { SetAllowRecording(!CaptureOptions.AllowRecording); };
            _menu.Items.Add(capture);
            ToolStripMenuItem lockItem = new ToolStripMenuItem("위치/크기 잠금");
            lockItem.Checked = _layoutLocked;
            lockItem.ShortcutKeyDisplayString = "Ctrl+Alt+L";
            lockItem.Click += delegate { ToggleLayoutLock(); };
            _menu.Items.Add(lockItem);
            ToolStripMenuItem through = new ToolStripMenuItem("클릭 통과");
            through.Checked = _clickThrough;
            through.ShortcutKeyDisplayString = "Ctrl+Alt+O";
            through.Click += delegate { ToggleClickThrough(); };
            _menu.Items.Add(through);
            ToolStripMenuItem sourceLabels = new ToolStripMenuItem("소스 이름 HUD");
            sourceLabels.Checked = _showSlotLabels;
            sourceLabels.Click += delegate { ToggleSourceLabels(); };
            _menu.Items.Add(sourceLabels);
            _menu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem hub = new ToolStripMenuItem("사냥 · 보스 · 캐릭터...");
            hub.ShortcutKeyDisplayString = "F3";
            hub.Click += delegate { ShowHuntHub(1); };
            _menu.Items.Add(hub);
            ToolStripMenuItem settings = new ToolStripMenuItem("컨트롤 센터...");
            settings.ShortcutKeyDisplayString = "F2 / Ctrl+Alt+P";
            settings.Click += delegate { ShowControlCenter(); };
            _menu.Items.Add(settings);
            ToolStripMenuItem presets = new ToolStripMenuItem("프리셋");
            ToolStripMenuItem save = new ToolStripMenuItem("현재 구성 저장...");
            save.Click += delegate { SaveCurrentPreset(); };
            presets.DropDownItems.Add(save);
            presets.DropDownItems.Add(new ToolStripSeparator());
            // Presets are reloaded from the store every time the menu opens and listed by name,
            // ignoring case.
            List<Preset> all = _presetStore.LoadAll();
            foreach (Preset p in all.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // Each item's handler holds its own copy of the preset it applies.
                Preset captured = p;
                ToolStripMenuItem item = new ToolStripMenuItem(captured.Name);
                item.Click += delegate { ApplyPreset(captured); };
                presets.DropDownItems.Add(item);
            }
            if (all.Count > 0)
            {
                presets.DropDownItems.Add(new ToolStripSeparator());
                ToolStripMenuItem delete = new ToolStripMenuItem("프리셋 삭제...");
                delete.Click += delegate { DeletePreset(); };
                presets.DropDownItems.Add(delete);
            }
            _menu.Items.Add(presets);
            _menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem exit = new ToolStripMenuItem("종료");
            exit.ShortcutKeyDisplayString = "Esc";
            exit.Click += delegate { ConfirmClose(); };
            _menu.Items.Add(exit);
        }

        private void AddCheckedItem(ToolStripMenuItem parent, string text, bool isChecked, Action action)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.Checked = isChecked;
            item.Click += delegate { action(); };
            parent.DropDownItems.Add(item);
        }

        /// <summary>
        /// A 1.5 percent tolerance lets the current opacity still show as checked when it is close
        /// to one of the offered values.
        /// </summary>
        private void AddOpacityItem(ToolStripMenuItem parent, string text, double value)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.Checked = Math.Abs(Opacity - value) < 0.015;
            // Click-through styling is reapplied after an opacity change so the window keeps
            // letting clicks pass through.
            item.Click += delegate { Opacity = value; if (_clickThrough) ApplyClickThroughStyle(); SyncHud(); };
            parent.DropDownItems.Add(item);
        }

        internal void ToggleSourceLabels()
        {
            _showSlotLabels = !_showSlotLabels;
            SyncHud();
        }

        /// <summary>
        /// Acts as a toggle: a visible control center is closed. Before showing it, the replica's
        /// top-most state is restored and click-through is turned off so the user can operate it.
        /// Afterwards the HUD is placed just under it.
        /// </summary>
        internal void ShowControlCenter()
        {
            RestoreMediaTopMost();
            if (_clickThrough) ToggleClickThrough();
            if (_controlCenter != null && !_controlCenter.IsDisposed && _controlCenter.Visible)
            {
                _controlCenter.Close();
                return;
            }
            if (_controlCenter == null || _controlCenter.IsDisposed)
            {
                _controlCenter = new ControlCenterForm(this);
                _controlCenter.FormClosed += delegate { _controlCenter = null; };
                _controlCenter.TopMost = TopMost;
                _controlCenter.Show(this);
            }
            else
            {
                _controlCenter.TopMost = TopMost;
                _controlCenter.Show(this);
            }
            _controlCenter.BringToFront();
            _controlCenter.Activate();
            _controlCenter.RefreshStatus();
            // Keep the HUD below the control center.
            SyncHud();
            if (_hud != null && !_hud.IsDisposed && _hud.IsHandleCreated)
                _hud.PlaceBelow(_controlCenter.Handle);
        }

        /// <summary>
        /// The side slot is connected through ConnectSideWindow, which also checks for clashes with
        /// main slots. Main slots use the window picker.
        /// </summary>
        internal void SelectWindowForSlot(int slot)
        {
            if (slot < 0 || slot >= SlotCount) return;
            if (slot == SideIndex) { ConnectSideWindow(); return; }
            using (WindowPickerForm picker = new WindowPickerForm(Handle))
            {
                if (ShowModalDialog(picker) != DialogResult.OK || picker.Selected == null) return;
                AssignWindow(slot, picker.Selected);
            }
        }

        /// <summary>
        /// One window can feed only one main slot, so another main slot holding the same handle is
        /// cleared. Clashes between the side and a main slot are refused with a message, and a
        /// mirrored side is ignored because it shares its target's handle on purpose.
        /// </summary>
        private void AssignWindow(int slot, WindowInfo info)
        {
            for (int i = 0; i < SlotCount; i++)
                if (i != slot && _slots[i].Source != null && _slots[i].Source.Handle == info.Handle)
                {
                    if (i == SideIndex && _sideSourceMode == SideMirror) continue;
                    if (i == SideIndex || slot == SideIndex)
                    {
                        ShowMessage("이 창은 다른 화면에 연결되어 있습니다. 별도 창을 선택해 주세요.", "창 연결",
                            MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                        return;
                    }
                    ClearSlot(i);
                }
            ReleaseThumbnail(slot);
            SlotState s = _slots[slot];
            s.Source = info;
            // The match is stored with the window's ordinal among the current windows;
            // MaintainSources and ApplyPreset later resolve it with WindowResolver.
            s.Match = WindowMatch.FromWindow(info, ComputeOrdinal(info));
            // A new window invalidates per-slot crop, fill override and manual region, since they
            // were measured on the old source.
            s.Crop = null; s.NormalizedCrop = null; s.FillModeOverride = -1; s.ManualAnalysisRegion = null;
            s.Hunt.ResetTracking(); s.ResetEnabledTimer();
            RegisterThumbnail(slot);
            SyncSideMirror();
            UpdateAllThumbnails(); Invalidate(); SyncHud();
        }

        private int ComputeOrdinal(WindowInfo info)
        {
            return WindowResolver.ComputeOrdinal(info, WindowEnumerator.GetWindows(Handle));
        }

        /// <summary>
        /// Swaps two main slot objects along with their thumbnails and settings, then fixes their
        /// Index fields. Tracking is reset because each slot's geometry has changed.
        /// </summary>
        internal void SwapSlots(int a, int b)
        {
            if (a == b || a < 0 || b < 0 || a >= 4 || b >= 4) return;
            HideCursorTint(a); HideCursorTint(b);
            SlotState tmp = _slots[a]; _slots[a] = _slots[b]; _slots[b] = tmp;
            _slots[a].Index = a; _slots[b].Index = b;
            _slots[a].Hunt.ResetTracking(); _slots[b].Hunt.ResetTracking();
            SyncSideMirror();
            UpdateAllThumbnails(); Invalidate(); SyncHud();
        }

        /// <summary>
        /// Crops a main slot against the whole source. After the dialog closes, the slot object,
        /// source handle and frame geometry must all be unchanged; otherwise the selection no
        /// longer matches and is discarded with a message.
        /// </summary>
        internal void EditCrop(int slot)
        {
            if (slot == SideIndex) { QueueSideCrop(); return; }
            if (slot < 0 || slot >= 4) return;
            SlotState state = _slots[slot];
            if (!state.HasSource) return;
            IntPtr handle = state.Source.Handle;
            Size source = GetSourceSize(state);
            // Refreshes the slot's crop metadata against the current source before the picker
            // reads it.
            SlotCropGeometry.Refresh(state, source);
            try
            {
                using (SideCropPickerForm picker = new SideCropPickerForm(handle, state.NormalizedCrop, "슬롯 " + (slot + 1) + " · 게임 부분 자르기",
                    "SLOT " + (slot + 1) + " · 전체 원본에서 선택",
                    "게임 부분을 드래그한 뒤 선택 적용을 누르세요. 선택 영역을 이 화면에 비율 유지로 크게 표시합니다."))
                {
                    if (ShowModalDialog(picker) != DialogResult.OK) return;
                    if (!ReferenceEquals(_slots[slot], state) || !state.HasSource
                        || state.Source.Handle != handle) return;
                    if (!SideSourceGeometry.Read(handle, state.Thumbnail).SameGeometry(picker.CapturedFrame)
                        || NativeMethods.IsIconic(handle))
                    {
                        ShowMessage("선택 중 원본 크기가 바뀌었습니다. 다시 자를 영역을 지정해 주세요.",
                            "게임 부분 자르기", MessageBoxButtons.OK, MessageBoxIcon.Information,
                            MessageBoxDefaultButton.Button1);
                        return;
                    }
                    // The selection is stored normalized to the frame it was drawn on; choosing
                    // automatic clears the crop.
                    ApplySlotCrop(slot, picker.UseAutomatic ? null : SlotCropGeometry.Normalize(
                        picker.SelectedRegion, picker.CapturedFrame.Size));
                }
            }
            finally { SyncHud(); }
        }

        /// <summary>
        /// Builds a text report of the slot's window, DWM frame, crop, fill and layout geometry,
        /// copies it to the clipboard and shows it. On failure, whatever was gathered so far is
        /// shown with the error.
        /// </summary>
        private void CopySlotDiagnostics(int slot)
        {
            if (slot < 0 || slot >= SlotCount) return;
            SlotState s = _slots[slot];
            if (!s.HasSource) return;

            StringBuilder text = new StringBuilder();
            try
            {
                IntPtr handle = s.Source.Handle;
                text.AppendLine("Hunt MultiView " + Application.ProductVersion + " · SLOT " + (slot + 1));
                text.AppendLine("title=" + s.Source.Title);
                NativeMethods.RECT rect, client;
                bool hasRect = NativeMethods.GetWindowRect(handle, out rect);
                bool hasClient = NativeMethods.GetClientRect(handle, out client);
                text.AppendLine("minimized=" + NativeMethods.IsIconic(handle)
                    + " maximized=" + NativeMethods.IsZoomed(handle));
                text.AppendLine("windowRect=" + (hasRect
                    ? Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom).ToString() : "?"));
                text.AppendLine("clientRect=" + (hasClient
                    ? Rectangle.FromLTRB(client.Left, client.Top, client.Right, client.Bottom).ToString() : "?"));
                NativeMethods.POINT clientOrigin = new NativeMethods.POINT(0, 0);
                if (NativeMethods.ClientToScreen(handle, ref clientOrigin))
                    text.AppendLine("clientOrigin=" + clientOrigin.x + "," + clientOrigin.y);
                SideSourceFrame frame = SideSourceGeometry.Read(handle, s.Thumbnail);
                text.AppendLine("dwmSize=" + frame.TextureSize + " frameClient=" + frame.Client
                    + " scale=" + frame.Scale.ToString("0.####")
                    + " wholeWindow=" + frame.WholeWindow
                    + " thumbnail=" + (s.Thumbnail != IntPtr.Zero) + " ready=" + s.ThumbnailReady);
                text.AppendLine("dpi self=" + NativeMethods.TryGetDpi(Handle)
                    + " source=" + NativeMethods.TryGetDpi(handle));
                RegionSpec normalized = slot == SideIndex ? _sideNormalizedCrop : s.NormalizedCrop;
                text.AppendLine("crop=" + (s.Crop.HasValue ? s.Crop.Value.ToString() : "none")
                    + " normalized=" + (normalized == null ? "none" : normalized.X + ","
                        + normalized.Y + "," + normalized.Width + "," + normalized.Height));
                text.AppendLine("fill=" + (slot == SideIndex ? _sideFillMode : s.EffectiveFill(_fillMode))
                    + " override=" + s.FillModeOverride + " global=" + _fillMode
                    + " aspectSizing=" + UsesSourceAspectSizing);
                text.AppendLine("slotRect=" + GetSlotRects()[slot] + " renderRect=" + s.RenderRect
                    + " renderSource=" + s.RenderSourceRect);
                text.AppendLine("layout=" + _layoutMode + " client=" + ClientSize
                    + " windowState=" + WindowState + " focused=" + _focusedSlot);
                foreach (Screen screen in Screen.AllScreens)
                    text.AppendLine("screen=" + screen.Bounds + (screen.Primary ? " primary" : string.Empty));
                Clipboard.SetText(text.ToString());
                ShowMessage("이 화면의 좌표 정보를 클립보드에 복사했습니다.\r\n\r\n" + text.ToString(),
                    "화면 좌표 진단", MessageBoxButtons.OK, MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1);
            }
            catch (Exception ex)
            {
                ShowMessage("좌표 정보를 복사하지 못했습니다.\r\n" + ex.Message + "\r\n\r\n" + text.ToString(),
                    "화면 좌표 진단", MessageBoxButtons.OK, MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// A null crop clears it. The normalized crop is resolved to pixels against the current
        /// source, the slot is forced to letterbox, and any manual analysis region is dropped
        /// because it referred to the old view.
        /// </summary>
        private void ApplySlotCrop(int slot, RegionSpec crop)
        {
            SlotState state = _slots[slot];
            state.NormalizedCrop = SlotCropGeometry.Copy(crop);
            state.Crop = SlotCropGeometry.Resolve(state.NormalizedCrop, GetSourceSize(state));
            state.FillModeOverride = FillLetterbox;
            state.ManualAnalysisRegion = null;
            state.Hunt.ResetTracking();
            UpdateAllThumbnails(); Invalidate(); SyncHud();
        }

        /// <summary>
        /// Saves bounds and window state, then makes the window cover the whole monitor it is on.
        /// WindowState is set to Normal first so the new Bounds take effect.
        /// </summary>
        private void FocusSlot(int slot)
        {
            if (slot < 0 || slot >= 4 || !_slots[slot].HasSource) return;
            StopSmoothWheel();
            _beforeFocusBounds = Bounds; _beforeFocusState = WindowState; _focusedSlot = slot;
            WindowState = FormWindowState.Normal;
            Bounds = Screen.FromControl(this).Bounds;
            UpdateAllThumbnails(); Invalidate(); SyncHud();
        }

        private void RestoreFocusedSlot()
        {
            if (_focusedSlot < 0) return;
            // Focus is cleared before the bounds change, so the Resize-driven relayout already
            // lays out all slots.
            _focusedSlot = -1;
            Bounds = _beforeFocusBounds;
            WindowState = _beforeFocusState;
            UpdateAllThumbnails(); Invalidate(); SyncHud();
        }

        /// <summary>
        /// The picker sees only this slot's tile. The current region is converted to tile-local
        /// coordinates as the starting selection, and the result is stored relative to the tile's
        /// render area rather than the slot bounds.
        /// </summary>
        internal void EditAnalysisRegion(int slot)
        {
            if (slot < 0 || slot >= SlotCount || !_slots[slot].HasSource) return;
            Rectangle tile = _slots[slot].RenderRect;
            // Tiles under 30 pixels are too small to select a region in.
            if (tile.Width < 30 || tile.Height < 30) return;
            // Crop to the tile so dialog won't show other slots.
            Bitmap source = CaptureClientRect(tile);
            if (source == null) return;
            try
            {
                Rectangle initial;
                if (_slots[slot].ManualAnalysisRegion != null)
                {
                    Rectangle actual = GetAnalysisRect(slot);
                    initial = new Rectangle(actual.X - tile.X, actual.Y - tile.Y, actual.Width, actual.Height);
                }
                else
                {
                    Rectangle automatic = GetAnalysisRect(slot);
                    initial = new Rectangle(automatic.X - tile.X, automatic.Y - tile.Y, automatic.Width, automatic.Height);
                }
                using (RegionPickerForm picker = new RegionPickerForm(source, initial))
                {
                    DialogResult result = ShowModalDialog(picker);
                    if (result == DialogResult.OK)
                    {
                        if (picker.UseAutomatic)
                        {
                            _slots[slot].ManualAnalysisRegion = null;
                        }
                        else
                        {
                            Rectangle selected = picker.SelectedRegion;
                            selected.Offset(tile.Location);
                            _slots[slot].ManualAnalysisRegion = RegionSpec.FromRectangle(selected, tile);
                        }
                        _slots[slot].ManualRegionUsesSlotBounds = false;
                        _slots[slot].Hunt.ResetTracking();
                    }
                }
            }
            finally { source.Dispose(); }
        }

        /// <summary>
        /// Screen-copies a client-area rectangle without hiding any overlays. It returns null for
        /// an empty rectangle or on any failure, and the caller owns the bitmap.
        /// </summary>
        private Bitmap CaptureRawClientRect(Rectangle clientRect)
        {
            if (clientRect.Width <= 0 || clientRect.Height <= 0) return null;
            Bitmap bmp = null;
            try
            {
                bmp = new Bitmap(clientRect.Width, clientRect.Height, PixelFormat.Format32bppRgb);
                Point screen = PointToScreen(clientRect.Location);
                using (Graphics g = Graphics.FromImage(bmp))
                    g.CopyFromScreen(screen, Point.Empty, clientRect.Size, CopyPixelOperation.SourceCopy);
                return bmp;
            }
            catch { if (bmp != null) bmp.Dispose(); return null; }
        }

        /// <summary>
        /// Caches the source frame per window handle and clears the cache when the handle changes.
        /// A WholeWindow reading never replaces a cached valid reading that is not WholeWindow.
        /// Returns Size.Empty when no valid frame exists.
        /// </summary>
        private Size GetSourceSize(SlotState s)
        {
            IntPtr handle = s.Source == null ? IntPtr.Zero : s.Source.Handle;
            if (handle != s.SourceFrameHandle) { s.SourceFrameHandle = handle; s.SourceFrame = default(SideSourceFrame); }
            if (handle != IntPtr.Zero && NativeMethods.IsWindow(handle))
            {
                SideSourceFrame fresh = SideSourceGeometry.Read(s.Source.Handle, s.Thumbnail);
                if (!fresh.WholeWindow || !s.SourceFrame.IsValid || s.SourceFrame.WholeWindow) s.SourceFrame = fresh;
                if (s.SourceFrame.IsValid) return s.SourceFrame.Size;
            }
            return Size.Empty;
        }

        internal void ClearSlot(int slot)
        {
            HideCursorTint(slot);
            ReleaseThumbnail(slot);
            _slots[slot] = new SlotState(slot);
            // An emptied side slot also drops its crop and returns to independent mode, and that
            // state is written into the current media profile.
            if (slot == SideIndex)
            {
                _sideNormalizedCrop = null;
                // An empty side view returns to the default independent-video role.
                _sideSourceMode = SideIndependent;
                RememberSideProfile();
            }
            SyncSideMirror();
            UpdateAllThumbnails(); Invalidate(); SyncHud();
        }

        internal void ToggleSideView()
        {
            SetSideEnabled(!_sideEnabled);
        }

        /// <summary>
        /// Saves the side profile before the change. Turning the side off releases its thumbnail,
        /// and a mirror also drops its borrowed source. Turning it on reconnects the independent
        /// window or re-attaches the mirror.
        /// </summary>
        internal void SetSideEnabled(bool on)
        {
            if (_sideEnabled == on) return;
            if (!on) CancelSideCrop();
            RememberSideProfile();
            _sideEnabled = on;
            if (on) _sideWasOpened = true;
            if (!on) { ReleaseThumbnail(SideIndex);
                if (_sideSourceMode == SideMirror) _slots[SideIndex].Source = null; }
            else
            {
                if (_sideSourceMode == SideIndependent) RestoreSideSource();
                SyncSideMirror();
            }
            UpdateAllThumbnails(); Invalidate(); SyncHud();
        }

        internal void SetSideOnLeft(bool left)
        {
            if (_sideOnLeft == left) return;
            _sideOnLeft = left;
            UpdateAllThumbnails(); Invalidate(); SyncHud();
        }

        /// <summary>
        /// Accepts the three shared fill modes plus the side-only full-height mode 3.
        /// </summary>
        internal void SetSideFillMode(int mode)
        {
            if (mode != FillLetterbox && mode != FillCover && mode != FillStretch && mode != SideSourceGeometry.FillHeight) return;
            _sideFillMode = mode;
            RememberSideProfile();
            UpdateAllThumbnails(); Invalidate(); SyncHud();
        }

        internal void SetSideIndependent() { ConnectSideWindow(); }

        /// <summary>
        /// Saves the independent profile first, then replaces the side slot with a blank one that
        /// SyncSideMirror fills from the target slot. Choosing a mirror also turns the side view
        /// on.
        /// </summary>
        internal void SetSideMirror(int target)
        {
            if (target < 0 || target >= 4) return;
            CancelSideCrop();
            RememberSideProfile();
            _sideNormalizedCrop = null;
            _sideWasOpened = true;
            _sideSourceMode = SideMirror;
            _sideMirrorTarget = target;
            ReleaseThumbnail(SideIndex);
            _slots[SideIndex] = new SlotState(SideIndex);
            if (!_sideEnabled) _sideEnabled = true;
            SyncSideMirror();
            UpdateAllThumbnails(); Invalidate(); SyncHud();
        }

        internal void ResetRatios()
        {
            _dualSplit = 0.5f;
            _gridHorizontalSplit = 0.5f;
            _gridTopSplit = 0.5f;
            _gridBottomSplit = 0.5f;
            for (int i = 0; i < _row4Weights.Length; i++) _row4Weights[i] = 0.25f;
            _sideSplit = DefaultSideSplit;
            UpdateAllThumbnails(); Invalidate(); SyncHud();
        }

        /// <summary>
        /// Resets layout, fill, dividers, side placement and per-slot view settings, but keeps the
        /// connected windows. _sideEnabled is forced false before SetSideEnabled(true), so that
        /// call is not skipped and reconnects the side properly.
        /// </summary>
        internal void ResetAllDefaults()
        {
            if (_focusedSlot >= 0) RestoreFocusedSlot();
            _layoutMode = LayoutModes.Single;
            _sourceAspectSizing = true;
            _fillMode = FillLetterbox;
            _sideFillMode = FillLetterbox;
            _showDividers = false;
            _sideOnLeft = false;
            _sideSplit = DefaultSideSplit;
            _dualSplit = 0.5f;
            _gridHorizontalSplit = 0.5f;
            _gridTopSplit = 0.5f;
            _gridBottomSplit = 0.5f;
            for (int i = 0; i < _row4Weights.Length; i++) _row4Weights[i] = 0.25f;
            if (_sideEnabled) ReleaseThumbnail(SideIndex);
            if (_sideSourceMode == SideMirror) _slots[SideIndex].Source = null;
            _sideEnabled = _sideOnLeft = false;
            _sideSourceMode = SideIndependent;
            _sideMirrorTarget = 0;
            _sideNormalizedCrop = null;
            _sideWasOpened = false;
            for (int i = 0; i < SlotCount; i++)
            {
                _slots[i].Crop = null;
                _slots[i].NormalizedCrop = null;
                _slots[i].FillModeOverride = -1;
                _slots[i].ManualAnalysisRegion = null;
                _slots[i].TimerPosition = 0;
                _slots[i].CursorColorEnabled = false;
                HideCursorTint(i);
                _slots[i].Hunt.ResetTracking();
            }
            SetSideEnabled(true);
            UpdateAllThumbnails(); Invalidate(); SyncHud();
        }

        /// <summary>
        /// Registers a DWM thumbnail only when none exists, the side slot is enabled and the source
        /// is still a window. A failed HRESULT leaves the slot without one. Clearing
        /// PropertiesHandle marks that no properties have been applied to this new thumbnail yet.
        /// </summary>
        private void RegisterThumbnail(int slot)
        {
            SlotState s = _slots[slot];
            if (s.Thumbnail != IntPtr.Zero || (slot == SideIndex && !_sideEnabled)) return;
            if (s.Source == null || s.Source.Handle == IntPtr.Zero || !NativeMethods.IsWindow(s.Source.Handle)) return;
            IntPtr thumbnail;
            int hr = NativeMethods.DwmRegisterThumbnail(Handle, s.Source.Handle, out thumbnail);
            if (hr != 0 || thumbnail == IntPtr.Zero) return;
            s.Thumbnail = thumbnail;
            s.PropertiesHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Unregisters the thumbnail if one exists and always resets the readiness and crop flags,
        /// so the next registration starts clean.
        /// </summary>
        private void ReleaseThumbnail(int slot)
        {
            SlotState s = _slots[slot];
            if (s.Thumbnail != IntPtr.Zero) {
                NativeMethods.DwmUnregisterThumbnail(s.Thumbnail);
                s.Thumbnail = IntPtr.Zero;
            }
            s.PropertiesHandle = IntPtr.Zero;
            s.ThumbnailReady = false;
            s.ThumbnailUsesCrop = false;
        }

        /// <summary>
        /// The one relayout path. Reentrant calls and calls during preset application or closing
        /// are ignored, because setting Bounds inside it raises Resize, which calls back here.
        /// </summary>
        private void UpdateAllThumbnails()
        {
            if (_updatingThumbnails || _applyingPreset || _closing) return;
            if (!_applyingWheelBounds) StopSmoothWheel();
            _updatingThumbnails = true;
            try {
                // During wheel animation the last measured sizes are reused, so each 15 ms step
                // does not query every source window again.
                for (int i = 0; i < SlotCount; i++)
                    _thumbnailSourceSizes[i] = _applyingWheelBounds ? _slots[i].SourceSize : IsSlotVisible(i) ? GetSourceSize(_slots[i]) : Size.Empty;
                // The aspect layout and window constraint are skipped while the wheel animation
                // itself is setting Bounds, so the two do not fight over the size.
                if (!_applyingWheelBounds)
                {
                    RefreshSourceLayout(_thumbnailSourceSizes);
                    ConstrainWindowToSourceLayout();
                }
                // Side toolbars are placed before the rectangles are read, because the side
                // rectangle sits below the toolbar.
                LayoutSideControls();
                Rectangle[] rects = GetSlotRects();
                for (int i = 0; i < SlotCount; i++) UpdateThumbnail(i, rects[i], _thumbnailSourceSizes[i]);
                SyncHud();
            }
            finally { _updatingThumbnails = false; }
        }

        /// <summary>
        /// Hides the DWM thumbnail of an invisible or degenerate slot. Otherwise it picks the crop,
        /// applies the fill mode and records which part of the source is drawn where, then pushes
        /// those properties to DWM.
        /// </summary>
        private void UpdateThumbnail(int slot, Rectangle dest, Size sourceSize)
        {
            SlotState s = _slots[slot];
            if (dest.Width <= 1 || dest.Height <= 1 || !IsSlotVisible(slot)) {
                s.RenderRect = Rectangle.Empty;
                s.ThumbnailReady = false;
                if (s.Thumbnail != IntPtr.Zero) {
                    NativeMethods.DWM_THUMBNAIL_PROPERTIES hidden =
                        new NativeMethods.DWM_THUMBNAIL_PROPERTIES();
                    hidden.dwFlags = NativeMethods.DWM_TNP_VISIBLE;
                    hidden.fVisible = false;
                    s.ApplyThumbnailProperties(hidden);
                }
                return;
            }
            if (slot < SideIndex) SlotCropGeometry.Refresh(s, sourceSize);
            // The independent side crop is rebuilt from its normalized form every pass, so it
            // tracks the current source size.
            if (slot == SideIndex && _sideSourceMode == SideIndependent && _sideNormalizedCrop != null
                && sourceSize.Width > 0 && sourceSize.Height > 0)
                s.Crop = _sideNormalizedCrop.ToRectangle(new Rectangle(Point.Empty, sourceSize));
            Rectangle effectiveCrop = Rectangle.Empty;
            bool hasCrop = false;
            // The crop is clipped to the source; a crop that ends up empty is ignored.
            if (s.Crop.HasValue && sourceSize.Width > 0 && sourceSize.Height > 0) {
                effectiveCrop = Rectangle.Intersect(s.Crop.Value, new Rectangle(Point.Empty, sourceSize));
                hasCrop = effectiveCrop.Width > 0 && effectiveCrop.Height > 0;
            }
            int fill = slot == SideIndex ? _sideFillMode : s.EffectiveFill(_fillMode);
            Size cropSize = hasCrop
                ? effectiveCrop.Size : sourceSize;
            Rectangle render = dest;
            if (cropSize.Width > 0 && cropSize.Height > 0) {
                // When the aspect layout exactly matches the client size, the cell already has the
                // source's aspect and is used as is; otherwise the image is fitted inside it.
                if (fill == FillLetterbox)
                    render = UsesSourceAspectSizing && _sourceLayout.Matches(ClientSize) && (slot != SideIndex || _sourceLayout.FitSide)
                        ? dest : Geometry.Fit(dest, cropSize);
                else if (slot == SideIndex && fill == SideSourceGeometry.FillHeight)
                {
                    // Full-height fill for the side lets SideSourceGeometry choose both the
                    // destination and a horizontally trimmed source rectangle.
                    Rectangle frame = hasCrop ? effectiveCrop : new Rectangle(Point.Empty, sourceSize);
                    SideSourceGeometry.FitHeight(dest, frame, out render, out effectiveCrop);
                    hasCrop = effectiveCrop.Width > 0 && effectiveCrop.Height > 0;
                }
                else if (fill == FillCover) {
                    // Cover keeps the destination rectangle and narrows the source rectangle
                    // through Geometry.Cover.
                    Rectangle crop = hasCrop ? effectiveCrop : new Rectangle(Point.Empty, sourceSize);
                    effectiveCrop = Geometry.Cover(crop, dest.Size);
                    hasCrop = effectiveCrop.Width > 0 && effectiveCrop.Height > 0;
                }
            }
            // Stretch needs no case of its own: the whole crop is simply mapped onto the whole
            // cell.
            Rectangle renderSource = hasCrop ? effectiveCrop : new Rectangle(Point.Empty, sourceSize);
            bool geometryChanged = s.RenderRect != render || s.RenderSourceRect != renderSource || s.SourceSize != sourceSize;
            // Any geometry change pauses analysis, since earlier frames no longer line up with new
            // captures.
            if (geometryChanged) s.Hunt.SuspendAnalysis("RESIZING");
            s.RenderRect = render;
            s.RenderSourceRect = renderSource;
            s.SourceSize = sourceSize;
            if (s.Thumbnail == IntPtr.Zero)
                return;
            NativeMethods.DWM_THUMBNAIL_PROPERTIES p = SideSourceGeometry.Properties(
                s.SourceFrame, renderSource, render);
            // SIDE always clips its thumbnail to the source frame.
            s.ThumbnailUsesCrop = slot == SideIndex || hasCrop;
            // The side slot always clips to its source rectangle; main slots clip only when a crop
            // is in effect.
            s.ApplyThumbnailProperties(p);
            // Main slots whose thumbnail has not produced a frame yet keep analysis paused.
            if (!s.ThumbnailReady && slot < SideIndex) s.Hunt.SuspendAnalysis("NO FRAME");
        }

        /// <summary>
        /// A per-slot override between letterbox and stretch; the side slot is excluded.
        /// </summary>
        private void SetSlotFillMode(int slot, int mode)
        {
            if (slot < 0 || slot >= 4 || mode < 0 || mode > FillStretch) return;
            _slots[slot].FillModeOverride = mode;
            UpdateAllThumbnails(); Invalidate();
        }

        /// <summary>
        /// Setting the global default clears every main slot's override so the new mode applies
        /// everywhere.
        /// </summary>
        internal void SetFillMode(int mode)
        {
            if (mode != FillLetterbox && mode != FillCover && mode != FillStretch) return;
            _fillMode = mode;
            for (int i = 0; i < 4; i++) _slots[i].FillModeOverride = -1;
            UpdateAllThumbnails(); Invalidate();
        }

        /// <summary>
        /// Turning aspect sizing on with letterbox everywhere is exactly what makes
        /// UsesSourceAspectSizing true, so the window is resized to the sources' aspect.
        /// </summary>
        internal void FitWindowToSources()
        {
            _sourceAspectSizing = true;
            _fillMode = FillLetterbox;
            for (int i = 0; i < 4; i++) _slots[i].FillModeOverride = -1;
            UpdateAllThumbnails(); Invalidate();
        }

        /// <summary>
        /// A hidden slot needs an update only when its properties were not applied to its current
        /// thumbnail. A visible one also needs one after a size or frame-geometry change, or while
        /// it has an area but no frame.
        /// </summary>
        private bool NeedsThumbnailRefresh(SlotState slot)
        {
            if (!IsSlotVisible(slot.Index)) return slot.PropertiesHandle != slot.Thumbnail;
            // The cached frame is copied before GetSourceSize can replace it, so the two can be
            // compared.
            SideSourceFrame frame = slot.SourceFrame;
            Size source = GetSourceSize(slot);
            return slot.PropertiesHandle != slot.Thumbnail
                || slot.SourceSize != source
                || !frame.SameGeometry(slot.SourceFrame)
                || (!slot.ThumbnailReady && !slot.RenderRect.IsEmpty);
        }

        /// <summary>
        /// Keeps each slot bound to a live window. It checks health first, re-resolves lost windows
        /// from their saved matches, then syncs the side mirror, and finally relays out once if
        /// anything changed.
        /// </summary>
        private void MaintainSources()
        {
            HashSet<IntPtr> assigned = new HashSet<IntPtr>();
            List<int> missing = new List<int>();
            bool needsThumbnailUpdate = false;
            bool mirroredSide = _sideEnabled && _sideSourceMode == SideMirror;

            for (int slot = 0; slot < SlotCount; slot++)
            {
                // The side slot is skipped when it is off or mirroring; SyncSideMirror handles the
                // mirror.
                if (slot == SideIndex && (mirroredSide || !_sideEnabled)) continue;
                SlotState state = _slots[slot];
                if (state.Match == null && state.Source == null) continue;
                // A slot counts as healthy only with a live source, a thumbnail and a handle no
                // earlier slot has claimed, so duplicates are re-resolved.
                bool healthy = state.HasSource && state.Thumbnail != IntPtr.Zero
                    && !assigned.Contains(state.Source.Handle);
                if (healthy)
                {
                    assigned.Add(state.Source.Handle);
                    if (NeedsThumbnailRefresh(state)) needsThumbnailUpdate = true;
                }
                else if (state.Match == null)
                {
                    // A slot with a source but no saved match cannot be reconnected, so its dead
                    // source is dropped.
                    if (state.Source != null)
                    {
                        ReleaseThumbnail(slot); state.Source = null;
                        needsThumbnailUpdate = true;
                    }
                }
                else
                {
                    missing.Add(slot);
                }
            }

            if (missing.Count > 0)
            {
                List<WindowInfo> all = WindowEnumerator.GetWindows(Handle);
                foreach (int slot in missing)
                {
                    SlotState state = _slots[slot];
                    // Handles already claimed by healthy slots are excluded, so two slots never
                    // resolve to the same window.
                    WindowInfo replacement = FindByMatch(state.Match, all, assigned);
                    if (state.Source != null || state.Thumbnail != IntPtr.Zero || replacement != null)
                        needsThumbnailUpdate = true;
                    ReleaseThumbnail(slot);
                    // With no replacement the slot keeps its match and is retried on the next
                    // health tick.
                    if (replacement == null) { state.Source = null; continue; }
                    state.Source = replacement;
                    assigned.Add(replacement.Handle);
                    state.Hunt.ResetTracking();
                    RegisterThumbnail(slot);
                    Invalidate();
                }
            }

            // A changed mirror needs a relayout, and so does a mirror whose thumbnail geometry is
            // stale.
            if (SyncSideMirror()) needsThumbnailUpdate = true;
            else if (mirroredSide && _slots[SideIndex].Thumbnail != IntPtr.Zero
                && NeedsThumbnailRefresh(_slots[SideIndex]))
                needsThumbnailUpdate = true;
            if (needsThumbnailUpdate) UpdateAllThumbnails();
            else SyncHud();
        }

        /// <summary>
        /// Points the side thumbnail at the mirror target's source. It returns true when something
        /// changed, including re-registering a thumbnail that was missing for an unchanged handle.
        /// </summary>
        private bool SyncSideMirror()
        {
            if (!_sideEnabled || _sideSourceMode != SideMirror) return false;
            SlotState side = _slots[SideIndex];
            int target = _sideMirrorTarget;
            WindowInfo expected = target >= 0 && target < 4 ? _slots[target].Source : null;
            IntPtr expectedHandle = expected != null ? expected.Handle : IntPtr.Zero;
            IntPtr currentHandle = side.Source != null ? side.Source.Handle : IntPtr.Zero;
            if (expectedHandle == currentHandle && !(expectedHandle != IntPtr.Zero && side.Thumbnail == IntPtr.Zero)) return false;
            ReleaseThumbnail(SideIndex);
            side.Match = null;
            side.Source = expected;
            if (expected != null) RegisterThumbnail(SideIndex);
            return true;
        }

        private WindowInfo FindByMatch(WindowMatch match, List<WindowInfo> all, HashSet<IntPtr> taken)
        {
            return WindowResolver.Resolve(match, all, taken);
        }

        /// <summary>
        /// Each slot is analysed inside its own try, so a failure marks only that slot as a scan
        /// error. Timer expiry and hunt live ticks follow.
        /// </summary>
        private void AnalyzeVisibleSlots()
        {
            if (_closing) return;
            for (int i = 0; i < SlotCount; i++)
            {
                try
                {
                    // A hidden or minimized replica, or a hidden slot, pauses analysis with a
                    // reason instead of scanning stale pixels.
                    if (!Visible || WindowState == FormWindowState.Minimized || !IsSlotVisible(i)) { _slots[i].Hunt.SuspendAnalysis("HIDDEN"); continue; }
                    AnalyzeSlot(i);
                }
                catch (Exception) { _slots[i].Hunt.SuspendAnalysis("SCAN ERROR"); }
            }
            CheckTimerExpiry();
            try { HuntLiveTickAll(); } catch (Exception) { }
        }

        /// <summary>
        /// A chain of gates, each of which records why analysis is paused. Only when all pass is
        /// the minimap region captured, normalized and handed to HuntEngine, which may signal a
        /// rune alert.
        /// </summary>
        private void AnalyzeSlot(int slot)
        {
            SlotState s = _slots[slot];
            if (!s.AnalysisEnabled) { s.Hunt.PauseTimer(); s.Hunt.SuspendAnalysis("OFF"); return; }
            if (!s.HasSource || s.Thumbnail == IntPtr.Zero) { s.Hunt.SuspendAnalysis("NO SOURCE"); return; }
            if (NativeMethods.IsIconic(s.Source.Handle) || !NativeMethods.IsWindowVisible(s.Source.Handle)
                || NativeMethods.IsCloaked(s.Source.Handle)) { s.Hunt.SuspendAnalysis("SOURCE HIDDEN"); return; }
            // A changed source size triggers a relayout and skips this tick, so analysis never
            // reads a tile placed for the old size.
            if (s.SourceSize != GetSourceSize(s)) { UpdateAllThumbnails(); return; }
            if (!s.ThumbnailReady) { s.Hunt.SuspendAnalysis("NO FRAME"); return; }
            ProbeAutoRegion(slot, s);
            Rectangle analysis = GetAnalysisRect(slot);
            if (analysis.Width < 8 || analysis.Height < 8) {
                // With no usable region, an automatic search that still looks like a game reports
                // SEARCHING rather than NO REGION.
                bool searching = s.ManualAnalysisRegion == null && AutoMinimap.CropLooksLikeGame(AutoMinimap.UserCrop(s));
                s.Hunt.SuspendAnalysis(searching ? "SEARCHING" : "NO REGION"); return;
            }
            // Below 0.95 opacity the desktop shows through the tile and would distort the colours
            // analysis relies on.
            if (Opacity < 0.95) { s.Hunt.SuspendAnalysis("OPACITY"); return; }
            if (!IsSurfaceVisible(analysis)) { s.Hunt.SuspendAnalysis("COVERED"); return; }
            // A new region restarts tracking, and the player and rune regions are kept identical.
            if (s.Hunt.PlayerRegion != analysis || s.Hunt.RuneRegion != analysis) { s.Hunt.SuspendAnalysis("REGION CHANGED"); s.Hunt.PlayerRegion = s.Hunt.RuneRegion = analysis; }
            s.Hunt.SurfaceVisible = true;

            using (Bitmap shot = CaptureClientRect(analysis))
            {
                if (shot == null) { s.Hunt.SuspendAnalysis("NO FRAME"); return; }
                using (Bitmap analysisFrame = NormalizeAnalysisFrame(shot, s))
                {
                // Two scales are computed from the same geometry, differing only in the final
                // flag, and both are passed to the engine.
                AnalysisResult result = HuntEngine.AnalyzeSlotFrame(analysisFrame, s,
                    Geometry.AnalysisScale(s.RenderRect, s.RenderSourceRect, AutoMinimap.GameSize(s), false),
                    Geometry.AnalysisScale(s.RenderRect, s.RenderSourceRect, AutoMinimap.GameSize(s), true),
                    DateTime.UtcNow);
                if (result.RuneArrived) AlertSounds.PlayRune();
                }
            }
        }

        /// <summary>
        /// Rescales the capture vertically by the analysis correction factor, with the height kept
        /// between 4 and 4096. Nearest-neighbour sampling keeps the original pixel colours
        /// unblended. The caller owns the result; on failure it is disposed and the error rethrown.
        /// </summary>
        internal static Bitmap NormalizeAnalysisFrame(Bitmap input, SlotState slot)
        {
            float factor = Geometry.AnalysisYCorrection(slot.RenderRect, slot.RenderSourceRect);
            int height = Math.Max(4, Math.Min(4096, (int)Math.Round(input.Height * factor)));
            Bitmap result = new Bitmap(input.Width, height, PixelFormat.Format32bppArgb);
            try
            {
                using (Graphics graphics = Graphics.FromImage(result))
                {
                    graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                    graphics.DrawImage(input, new Rectangle(0, 0, result.Width, result.Height),
                        0, 0, input.Width, input.Height, GraphicsUnit.Pixel);
                }
                return result;
            }
            catch { result.Dispose(); throw; }
        }

        /// <summary>
        /// Every part of the area must lie on some monitor. Then the windows above this one in
        /// z-order are walked, ignoring its own HUD and tints and any hidden, minimized or cloaked
        /// window; any overlap means covered.
        /// </summary>
        private bool IsSurfaceVisible(Rectangle clientRect)
        {
            Rectangle screen = RectangleToScreen(clientRect);
            using (Region uncovered = new Region(screen))
            using (Matrix identity = new Matrix())
            {
                // Subtracting every monitor leaves nothing only when the area is fully on screen.
                foreach (Screen monitor in Screen.AllScreens) uncovered.Exclude(monitor.Bounds);
                if (uncovered.GetRegionScans(identity).Length != 0) return false;
            }
            // GW_HWNDPREV walks upwards through the z-order, towards windows drawn above this one.
            IntPtr window = NativeMethods.GetWindow(Handle, NativeMethods.GW_HWNDPREV);
            int guard = 0;
            while (window != IntPtr.Zero && guard++ < 512)
            {
                bool ownsOverlay = (_hud != null && !_hud.IsDisposed && _hud.IsHandleCreated && window == _hud.Handle)
                    || IsOwnCursorTint(window);
                if (!ownsOverlay && NativeMethods.IsWindowVisible(window) && !NativeMethods.IsIconic(window) && !NativeMethods.IsCloaked(window))
                {
                    NativeMethods.RECT rect;
                    if (!NativeMethods.GetWindowRect(window, out rect)) return false;
                    if (screen.IntersectsWith(Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom))) return false;
                }
                window = NativeMethods.GetWindow(window, NativeMethods.GW_HWNDPREV);
            }
            // True only when the walk reached the top; stopping at the 512-step guard counts as
            // covered.
            return window == IntPtr.Zero;
        }

        /// <summary>
        /// Fires once per expiry: ExpiryAlerted is set even with the sound off, so enabling the
        /// sound later does not play a stale alert.
        /// </summary>
        private void CheckTimerExpiry()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                SlotState s = _slots[i];
                if (!IsSlotVisible(i) || !s.HuntEnabled || !s.HasSource || !s.Hunt.Running || !s.Hunt.SurfaceVisible || s.Hunt.AnalysisStatus == "SCAN ERROR") continue;
                if (s.Hunt.ExpiryAlerted || s.Hunt.RemainingSeconds > 0) continue;
                s.Hunt.ExpiryAlerted = true;
                if (!s.TimerAlertEnabled) continue;
                AlertSounds.PlayTimer();
            }
        }

        /// <summary>
        /// These per-slot setters accept only main slots; the side slot carries no timers.
        /// </summary>
        internal void SetHuntEnabled(int slot, bool enabled)
        {
            if (slot < 0 || slot >= 4) return;
            _slots[slot].SetTimerEnabled(enabled);
            SyncHud();
        }

        internal void ResetHuntTimer(int slot)
        {
            if (slot < 0 || slot >= 4) return;
            _slots[slot].ResetEnabledTimer();
            SyncHud();
        }

        internal void SetRuneAlertEnabled(int slot, bool enabled)
        {
            if (slot < 0 || slot >= 4) return;
            _slots[slot].SetRuneEnabled(enabled);
            SyncHud();
        }

        internal void SetTimerVisible(int slot, bool visible)
        {
            if (slot < 0 || slot >= 4) return;
            _slots[slot].TimerVisible = visible;
            SyncHud();
        }

        internal void SetTimerPosition(int slot, int position)
        {
            if (slot < 0 || slot >= 4 || !TimerPositions.IsValid(position)) return;
            _slots[slot].TimerPosition = position;
            SyncHud();
        }

        internal void CycleTimerPosition(int slot)
        {
            if (slot < 0 || slot >= 4) return;
            SetTimerPosition(slot, TimerPositions.Next(_slots[slot].TimerPosition));
        }

        internal void UseAutomaticAnalysisRegion(int slot)
        {
            if (slot < 0 || slot >= 4) return;
            _slots[slot].ManualAnalysisRegion = null;
            _slots[slot].Hunt.ResetTracking();
        }

        /// <summary>
        /// When aspect sizing is not in control, switching to the 1×4 row reshapes a tall window
        /// into a strip. Example: a 1000×600 client area exceeds half its width in height and
        /// becomes 1000×250.
        /// </summary>
        internal void SetLayout(int mode)
        {
            if (!LayoutModes.IsValid(mode)) return;
            if (_focusedSlot >= 0) RestoreFocusedSlot();
            _layoutMode = mode;
            if (!_sourceAspectSizing || _fillMode != FillLetterbox)
            {
                if (mode == LayoutModes.HorizontalRow && ClientSize.Height > ClientSize.Width / 2) ClientSize = new Size(Math.Max(ClientSize.Width, 900), Math.Max(220, ClientSize.Width / 4));
            }
            UpdateAllThumbnails(); Invalidate();
        }

        internal void ToggleLayoutLock()
        {
            StopSmoothWheel();
            _layoutLocked = !_layoutLocked;
        }

        /// <summary>
        /// Turning click-through on without the hotkey warns once, because the tray would then be
        /// the only way back. Answering no leaves the state unchanged.
        /// </summary>
        internal void ToggleClickThrough()
        {
            StopSmoothWheel();
            if (!_clickThrough && !_hotkeyClickThroughOk && !_warnedAboutHotkey)
            {
                _warnedAboutHotkey = true;
                DialogResult answer = ShowMessage(
                    "Ctrl+Alt+O 단축키를 다른 프로그램이 사용 중이라 등록하지 못했습니다.\r\n"
                    + "클릭 통과를 켜면 이 창을 마우스로 조작할 수 없고, 트레이 아이콘에서만 해제할 수 있습니다.\r\n\r\n계속할까요?",
                    "클릭 통과", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (answer != DialogResult.Yes) return;
            }
            _clickThrough = !_clickThrough;
            ApplyClickThroughStyle();
            SyncHud();
        }

        /// <summary>
        /// Sets or clears the transparent extended style on the live handle, then calls
        /// SetWindowPos so the changed style takes effect.
        /// </summary>
        private void ApplyClickThroughStyle()
        {
            if (!IsHandleCreated) return;
            int ex = NativeMethods.GetWindowLong(Handle, NativeMethods.GWL_EXSTYLE);
            if (_clickThrough) ex |= NativeMethods.WS_EX_TRANSPARENT;
            else ex &= ~NativeMethods.WS_EX_TRANSPARENT;
            NativeMethods.SetWindowLong(Handle, NativeMethods.GWL_EXSTYLE, ex);
            NativeMethods.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0010 | 0x0001 | 0x0002 | 0x0004 | 0x0020);
            // CreateParams.ExStyle is also updated so a later handle recreation keeps this.
        }

        /// <summary>
        /// An empty or blank name cancels; otherwise a preset with the same name is replaced or
        /// added by the store.
        /// </summary>
        internal void SaveCurrentPreset()
        {
            string name = ShowTextPrompt("프리셋 저장", "프리셋 이름", "멀티뷰");
            if (string.IsNullOrWhiteSpace(name)) return;
            Preset p = CapturePreset(name.Trim());
            _presetStore.Upsert(p);
        }

        /// <summary>
        /// Snapshots layout, window and per-slot settings. Ratios are stored in thousandths, so 0.5
        /// becomes 500. Switches are stored as 1 for on and 2 for off. Fill is 1 letterbox, 2
        /// stretch, 3 cover, with 4 for the side's full-height mode.
        /// </summary>
        private Preset CapturePreset(string name)
        {
            Preset p = new Preset();
            // Saved first so both side profiles include the latest width, fill and crop.
            RememberSideProfile();
            p.SchemaVersion = 10;
            p.WindowAspectSizingMode = _sourceAspectSizing ? 1 : 2;
            p.SideMediaMode = _sideMediaMode;
            p.SideVideoProfile = _sideProfiles[0].Copy();
            p.SideWebtoonProfile = _sideProfiles[1].Copy();
            p.Name = name;
            // In focus mode the saved bounds are the ones from before focusing, not the
            // full-screen ones.
            Rectangle layoutBounds = _focusedSlot >= 0 ? _beforeFocusBounds : Bounds;
            p.X = layoutBounds.X; p.Y = layoutBounds.Y; p.Width = layoutBounds.Width; p.Height = layoutBounds.Height;
            p.LayoutMode = _layoutMode;
            p.DualSplitMilli = (int)Math.Round(_dualSplit * 1000f);
            p.GridHorizontalSplitMilli = (int)Math.Round(_gridHorizontalSplit * 1000f);
            p.GridTopSplitMilli = (int)Math.Round(_gridTopSplit * 1000f);
            p.GridBottomSplitMilli = (int)Math.Round(_gridBottomSplit * 1000f);
            p.Row4Weight0 = (int)Math.Round(_row4Weights[0] * 1000f);
            p.Row4Weight1 = (int)Math.Round(_row4Weights[1] * 1000f);
            p.Row4Weight2 = (int)Math.Round(_row4Weights[2] * 1000f);
            p.Row4Weight3 = (int)Math.Round(_row4Weights[3] * 1000f);
            // While the side original is brought forward TopMost is temporarily off;
            // the persisted preference remains the replica's normal layer.
            p.TopMost = TopMost || _restoreTopMostAfterMedia;
            p.OpacityPercent = (int)Math.Round(Opacity * 100);
            p.ClickThrough = _clickThrough;
            p.Locked = _layoutLocked;
            p.ShowSlotLabels = _showSlotLabels;
            p.AspectMode = _fillMode == FillStretch ? 2 : _fillMode == FillCover ? 3 : 1;
            p.DividerMode = _showDividers ? 1 : 2;
            p.SideEnabledMode = _sideEnabled ? 1 : 2;
            p.SideOnLeft = _sideOnLeft ? 1 : 0;
            p.SideSplitMilli = (int)Math.Round(_sideSplit * 1000f);
            p.SideAspectMode = _sideFillMode == SideSourceGeometry.FillHeight ? 4
                : _sideFillMode == FillStretch ? 2
                : _sideFillMode == FillCover ? 3
                : 1;
            p.SideSourceMode = _sideSourceMode;
            p.SideMirrorTarget = _sideMirrorTarget;
            p.Slots = new List<PresetSlot>();
            for (int i = 0; i < SlotCount; i++)
            {
                SlotState s = _slots[i];
                PresetSlot ps = new PresetSlot();
                ps.Match = s.Match;
                ps.HuntEnabled = s.HuntEnabled;
                ps.MovementSensitivityMode = s.MovementSensitivity + 1;
                ps.RuneAlertEnabled = s.RuneAlertEnabled;
                ps.TimerVisible = s.TimerVisible;
                ps.TimerPosition = s.TimerPosition;
                ps.CursorColorEnabled = s.CursorColorEnabled;
                ps.CursorColorArgb = s.CursorColorArgb;
                ps.TimerAlertMode = s.TimerAlertEnabled ? 1 : 2;
                ps.ManualAnalysisRegion = s.ManualAnalysisRegion;
                ps.ManualRegionSpace = s.ManualRegionUsesSlotBounds ? 0 : 1;
                ps.NormalizedCrop = SlotCropGeometry.Copy(s.NormalizedCrop);
                // The override is shifted by one, so "no override" (-1) is stored as 0.
                ps.ViewFillMode = s.FillModeOverride + 1;
                if (s.Crop.HasValue) { ps.CropX = s.Crop.Value.X; ps.CropY = s.Crop.Value.Y; ps.CropWidth = s.Crop.Value.Width; ps.CropHeight = s.Crop.Value.Height; ps.HasCrop = true; }
                p.Slots.Add(ps);
            }
            return p;
        }

        /// <summary>
        /// Looks the name up ignoring case and shows a message, with the HUD suspended, when no
        /// preset matches.
        /// </summary>
        internal void LoadPresetByName(string name)
        {
            Preset p = _presetStore.LoadAll().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (p == null) { bool hudHidden = false; try { if (_hud != null && !_hud.IsDisposed) { _hud.SuspendOverlay(); hudHidden = true; } MessageBox.Show(this, "프리셋을 찾을 수 없습니다: " + name, "Hunt MultiView", MessageBoxButtons.OK, MessageBoxIcon.Information); } finally { if (hudHidden && _hud != null && !_hud.IsDisposed) _hud.ResumeOverlay(); } return; }
            ApplyPreset(p);
        }

        /// <summary>
        /// Rebuilds the whole state from a preset. _applyingPreset blocks the relayouts triggered
        /// by the property changes, and every slot object is replaced and its window re-resolved
        /// from the saved match. A single UpdateAllThumbnails runs at the end.
        /// </summary>
        internal void ApplyPreset(Preset p)
        {
            if (p == null) return;
            _focusedSlot = -1;
            for (int i = 0; i < SlotCount; i++) HideCursorTint(i);
            StopSmoothWheel();
            _applyingPreset = true;
            SuspendLayout();
            try
            {
                _sourceAspectSizing = p.WindowAspectSizingMode != 2;
                MinimumSize = BaseMinimumSize;
                int width = p.Width > 0 ? p.Width : Width;
                int height = p.Height > 0 ? p.Height : Height;
                // Saved bounds are clamped onto the current screens; a width or height of 0 keeps
                // the current size.
                Bounds = Geometry.ClampToScreens(new Rectangle(p.X, p.Y, width, height), MinimumSize);
                // An unknown layout value falls back to the grid, and missing split ratios fall
                // back to 0.5.
                _layoutMode = LayoutModes.IsValid(p.LayoutMode) ? p.LayoutMode : LayoutModes.Grid;
                _dualSplit = p.DualSplitMilli > 0 ? ClampRatio(p.DualSplitMilli / 1000f) : 0.5f;
                _gridHorizontalSplit = p.GridHorizontalSplitMilli > 0 ? ClampRatio(p.GridHorizontalSplitMilli / 1000f) : 0.5f;
                _gridTopSplit = p.GridTopSplitMilli > 0 ? ClampRatio(p.GridTopSplitMilli / 1000f) : 0.5f;
                _gridBottomSplit = p.GridBottomSplitMilli > 0 ? ClampRatio(p.GridBottomSplitMilli / 1000f) : 0.5f;
                // Each weight is divided by the saved sum, floored at 0.05 and renormalized.
                // Example: 1000, 0, 0, 0 becomes 1, 0.05, 0.05, 0.05 and then about 0.87, 0.043,
                // 0.043, 0.043.
                if (p.Row4Weight0 > 0 || p.Row4Weight1 > 0 || p.Row4Weight2 > 0 || p.Row4Weight3 > 0)
                {
                    float scale = Math.Max(1, p.Row4Weight0 + p.Row4Weight1 + p.Row4Weight2 + p.Row4Weight3);
                    _row4Weights[0] = Math.Max(0.05f, p.Row4Weight0 / scale);
                    _row4Weights[1] = Math.Max(0.05f, p.Row4Weight1 / scale);
                    _row4Weights[2] = Math.Max(0.05f, p.Row4Weight2 / scale);
                    _row4Weights[3] = Math.Max(0.05f, p.Row4Weight3 / scale);
                    float total = _row4Weights.Sum();
                    for (int i = 0; i < 4; i++) _row4Weights[i] /= total;
                }
                else for (int i = 0; i < 4; i++) _row4Weights[i] = 0.25f;
                _fillMode = p.FillMode;
                _showDividers = p.ShowDividers;
                // Side and capture settings came later than the original slot fields.
                if (p.SchemaVersion >= 4) {
                    _sideEnabled = p.SideEnabled;
                    _sideOnLeft = p.SideOnLeft == 1;
                    _sideSplit = p.SideSplitMilli > 0 ? ClampRatio(p.SideSplitMilli / 1000f) : DefaultSideSplit;
                    _sideFillMode = p.SideFillMode;
                    _sideSourceMode = p.SideSourceMode == SideMirror ? SideMirror : SideIndependent;
                    _sideMirrorTarget = p.SideMirrorTarget >= 0 && p.SideMirrorTarget < 4 ? p.SideMirrorTarget : 0;
                } else {
                    _sideEnabled = false; _sideOnLeft = false; _sideSplit = DefaultSideSplit;
                    _sideFillMode = FillLetterbox; _sideSourceMode = SideIndependent; _sideMirrorTarget = 0;
                }
                _restoreTopMostAfterMedia = false;
                TopMost = p.TopMost;
                // Values under 20 percent are treated as unset (full opacity); anything else is
                // clamped to 0.65 through 1.0. Example: 50 becomes 0.65.
                Opacity = p.OpacityPercent >= 20 ? Math.Max(0.65, Math.Min(1.0, p.OpacityPercent / 100.0)) : 1.0;
                _showSlotLabels = p.ShowSlotLabels;
                _layoutLocked = p.Locked;
                // The window style is touched only when the saved click-through differs from the
                // current one.
                if (_clickThrough != p.ClickThrough) { _clickThrough = p.ClickThrough; ApplyClickThroughStyle(); }
                // Windows are enumerated once, and claimed handles are tracked, so two slots never
                // resolve to the same window.
                List<WindowInfo> all = WindowEnumerator.GetWindows(Handle);
                HashSet<IntPtr> taken = new HashSet<IntPtr>();
                for (int i = 0; i < SlotCount; i++)
                {
                    ReleaseThumbnail(i);
                    _slots[i] = new SlotState(i);
                    if (p.Slots == null || i >= p.Slots.Count || p.Slots[i] == null) continue;
                    PresetSlot ps = p.Slots[i];
                    _slots[i].Match = ps.Match;
                    // Newly added controls in a legacy preset default to their intended state.
                    // Newer presets store the exact enabled/disabled values.
                    bool legacy = p.SchemaVersion < 2;
                    // Presets before schema 2 did not store these switches, so they all start
                    // enabled.
                    _slots[i].HuntEnabled = legacy ? true : ps.HuntEnabled;
                    // Stored as 1 to 3 and kept as 0 to 2; anything else becomes 1.
                    _slots[i].MovementSensitivity = ps.MovementSensitivityMode >= 1 && ps.MovementSensitivityMode <= 3
                        ? ps.MovementSensitivityMode - 1 : 1;
                    _slots[i].RuneAlertEnabled = legacy ? true : ps.RuneAlertEnabled;
                    _slots[i].TimerVisible = legacy ? true : ps.TimerVisible;
                    _slots[i].TimerPosition = !legacy && TimerPositions.IsValid(ps.TimerPosition) ? ps.TimerPosition : 0;
                    _slots[i].TimerAlertEnabled = legacy ? true : ps.TimerAlertEnabled;
                    _slots[i].CursorColorEnabled = ps.CursorColorEnabled;
                    // The colour is forced fully opaque; 0 means none was saved, and the slot
                    // keeps its default.
                    if (ps.CursorColorArgb != 0) _slots[i].CursorColorArgb = Color.FromArgb(255, Color.FromArgb(ps.CursorColorArgb)).ToArgb();
                    _slots[i].ManualAnalysisRegion = ps.ManualAnalysisRegion;
                    // Presets before schema 5 always stored regions against the slot bounds; newer
                    // ones say so unless the space is 1.
                    _slots[i].ManualRegionUsesSlotBounds = p.SchemaVersion < 5 || ps.ManualRegionSpace != 1;
                    _slots[i].NormalizedCrop = SlotCropGeometry.Copy(ps.NormalizedCrop);
                    _slots[i].FillModeOverride = ps.ViewFillMode >= 1 && ps.ViewFillMode <= 3 ? ps.ViewFillMode - 1 : -1;
                    if (ps.HasCrop && ps.CropWidth > 0 && ps.CropHeight > 0)
                        _slots[i].Crop = new Rectangle(ps.CropX, ps.CropY, ps.CropWidth, ps.CropHeight);
                    // SIDE is a full-height destination, not a per-slot timer/recording region.
                    if (i == SideIndex) { _slots[i].HuntEnabled = _slots[i].RuneAlertEnabled = false; _slots[i].TimerVisible = _slots[i].TimerAlertEnabled = false; }
                    if (_slots[i].HuntEnabled) _slots[i].Hunt.ResetTimer();
                    // A side view that is off or mirroring is not connected here; the side profile
                    // and SyncSideMirror handle it afterwards.
                    if (ps.Match == null || (i == SideIndex && (!_sideEnabled || _sideSourceMode == SideMirror))) continue;
                    WindowInfo found = FindByMatch(ps.Match, all, taken);
                    if (found != null)
                    {
                        taken.Add(found.Handle);
                        _slots[i].Source = found;
                        RegisterThumbnail(i);
                    }
                }
            }
            finally
            {
                // The nested finally clears _applyingPreset and resumes layout even if loading the
                // side profiles throws.
                try { LoadSideProfiles(p); SyncSideMirror(); }
                finally { _applyingPreset = false; ResumeLayout(); UpdateAllThumbnails(); Invalidate(); SyncHud(); }
            }
        }

        internal void DeletePreset()
        {
            List<Preset> all = _presetStore.LoadAll();
            using (PresetDeleteForm dialog = new PresetDeleteForm(all))
            {
                if (ShowModalDialog(dialog) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedName))
                    _presetStore.Delete(dialog.SelectedName);
            }
        }

        /// <summary>
        /// Toggles capture exclusion on the HUD and every tint, then redraws the HUD right away.
        /// </summary>
        internal void SetAllowRecording(bool allow)
        {
            CaptureOptions.AllowRecording = allow;
            if (_hud != null && !_hud.IsDisposed)
            {
                if (allow) _hud.DisableCaptureExclusion();
                else _hud.RestoreCaptureExclusion();
                _hud.RenderFrame();
            }
            foreach (CursorTintForm tint in _cursorTints)
                if (tint != null && !tint.IsDisposed) tint.ApplyCaptureOption();
        }

        internal void SetCursorColor(int slot, Color color)
        {
            if (slot < 0 || slot >= SlotCount) return;
            // The colour is stored fully opaque. Hiding the tint makes the next update present it
            // in the new colour.
            _slots[slot].CursorColorArgb = Color.FromArgb(255, color.R, color.G, color.B).ToArgb();
            _slots[slot].CursorColorEnabled = true;
            HideCursorTint(slot);
            UpdateCursorColors();
        }

        internal void ChooseCursorColor(int slot)
        {
            if (slot < 0 || slot >= SlotCount) return;
            StopSmoothWheel();
            SuspendCursorTints();
            bool hudHidden = false;
            try
            {
                if (_hud != null && !_hud.IsDisposed)
                {
                    _hud.SuspendOverlay();
                    hudHidden = true;
                }
                using (ColorDialog dialog = new ColorDialog())
                {
                    dialog.FullOpen = true;
                    dialog.Color = Color.FromArgb(_slots[slot].CursorColorArgb);
                    if (dialog.ShowDialog(this) == DialogResult.OK) SetCursorColor(slot, dialog.Color);
                }
            }
            finally
            {
                if (hudHidden && _hud != null && !_hud.IsDisposed) _hud.ResumeOverlay();
                ResumeCursorTints();
            }
        }

        internal void ResetCursorColor(int slot)
        {
            if (slot < 0 || slot >= SlotCount) return;
            _slots[slot].CursorColorEnabled = false;
            HideCursorTint(slot);
        }

        private void AddCursorColorMenu(int slot, SlotState state)
        {
            ToolStripMenuItem cursor = new ToolStripMenuItem("손 포인터 색상");
            AddCheckedItem(cursor, "기본 색상", !state.CursorColorEnabled, delegate { ResetCursorColor(slot); });
            ToolStripMenuItem pick = new ToolStripMenuItem("색상 직접 선택...");
            pick.Click += delegate { ChooseCursorColor(slot); };
            cursor.DropDownItems.Add(pick);
            string[] labels = { "빨강", "노랑", "초록", "파랑", "보라", "분홍" };
            Color[] colors = {
                Color.FromArgb(255, 75, 75), Color.FromArgb(255, 220, 40), Color.FromArgb(60, 240, 100),
                Color.FromArgb(60, 155, 255), Color.FromArgb(180, 100, 255), Color.FromArgb(255, 100, 195) };
            for (int i = 0; i < labels.Length; i++) {
                Color selected = colors[i];
                // A preset colour is checked only when the stored ARGB matches it exactly.
                AddCheckedItem(cursor, labels[i], state.CursorColorEnabled && state.CursorColorArgb == selected.ToArgb(),
                    delegate { SetCursorColor(slot, selected); });
            }
            _menu.Items.Add(cursor);
        }
        /// <summary>
        /// Recolours the game's hand cursor in each tile by finding it in a screen copy and laying
        /// a tinted overlay over it. Slots fail through to hiding their tint when anything makes
        /// the tile unreliable, and the guard stops a nested call from recapturing mid-update.
        /// </summary>
        private void UpdateCursorColors()
        {
            if (_updatingCursorColors) return;
            _updatingCursorColors = true;
            try
            {
                 for (int slot = 0; slot < SlotCount; slot++)
                 {
                     SlotState state = _slots[slot];
                     if (_closing || _cursorSuspendDepth > 0 || !Visible || WindowState == FormWindowState.Minimized || !IsSlotVisible(slot) || !state.CursorColorEnabled
                         || !state.HasSource || !state.ThumbnailReady || Opacity < .95
                         || NativeMethods.IsIconic(state.Source.Handle) || !NativeMethods.IsWindowVisible(state.Source.Handle)
                         || NativeMethods.IsCloaked(state.Source.Handle) || state.RenderRect.Width < 20 || state.RenderRect.Height < 20
                         || !IsSurfaceVisible(state.RenderRect)) {
                         HideCursorTint(slot);
                         continue;
                     }
                     CursorTintForm existing = _cursorTints[slot];
                     Rectangle captureRect = state.RenderRect;
                     // After the first hand match, keep the capture tiny. This prevents the
                     // player head, monsters and arrows from becoming cursor candidates.
                     if (existing != null && existing.Visible)
                         captureRect = Rectangle.Intersect(captureRect, Rectangle.Inflate(existing.ClientBounds, 14, 14));
                     // After a match, the search first looks in a small area around the last tint,
                     // retries once over the whole tile, and gives up after that.
                     HandCursorMatch match = null;
                     Bitmap overlay = null;
                     for (int attempt = 0; attempt < 2; attempt++)
                     {
                         using (Bitmap shot = CaptureClientRect(captureRect))
                         {
                             if (shot != null)
                             {
                                 // The expected cursor size assumes 24 source pixels scaled to the
                                 // tile, at least 7. Example: a 1080-pixel source shown 540 pixels
                                 // high expects 12.
                                 double expected = Math.Max(7, 24.0 * state.RenderRect.Height / Math.Max(1, state.RenderSourceRect.Height));
                                 match = HandCursorDetector.Find(shot, expected);
                                 if (match != null) overlay = match.Tint(shot, Color.FromArgb(state.CursorColorArgb));
                             }
                         }
                         if (match != null || captureRect == state.RenderRect) break;
                         captureRect = state.RenderRect;
                     }
                     if (match == null || overlay == null) { HideCursorTint(slot); continue; }

                     Rectangle client = match.Bounds;
                     // The match is relative to the capture area, so it is shifted back into
                     // client coordinates.
                     client.Offset(captureRect.Location);
                     // Tint pixels over the analysis area are made transparent so the overlay
                     // never paints over what minimap analysis reads.
                     if (state.AnalysisEnabled) {
                         Rectangle analysis = GetAnalysisRect(slot);
                         for (int y = 0; y < overlay.Height; y++)
                             for (int x = 0; x < overlay.Width; x++)
                                 if (analysis.Contains(client.X + x, client.Y + y)) overlay.SetPixel(x, y, Color.Transparent);
                     }
                     // Tint forms are created on first use and reused for the life of the replica.
                     if (existing == null || existing.IsDisposed) _cursorTints[slot] = existing = new CursorTintForm();
                     try { existing.Present(this, client, overlay); }
                     catch { overlay.Dispose(); HideCursorTint(slot); }
                 }
            }
            catch
            {
                // Any unexpected failure hides every tint rather than leaving one stale.
                for (int i = 0; i < SlotCount; i++) HideCursorTint(i);
            }
            finally { _updatingCursorColors = false; }
        }

        private bool IsOwnCursorTint(IntPtr handle)
        {
            foreach (CursorTintForm tint in _cursorTints)
                if (tint != null && !tint.IsDisposed && tint.IsHandleCreated && tint.Handle == handle) return true;
            return false;
        }

        // Hide overlapping cursor tints so the capture does not sample them.
        private Bitmap CaptureClientRect(Rectangle clientRect)
        {
            // Screen copy that avoids sampling its own tints. Tints marked for hiding are hidden
            // first; any remaining tint still read back in the copy switches to its fallback and
            // is hidden, and the copy is retaken. Hidden tints are restored afterwards unless
            // tints are suspended or the form is closing or hidden.
            List<CursorTintForm> restored = new List<CursorTintForm>();
            Bitmap bmp = null;
            try
            {
                foreach (CursorTintForm tint in _cursorTints)
                {
                    if (tint == null || tint.IsDisposed || !tint.Visible || !tint.ClientBounds.IntersectsWith(clientRect)
                        || !tint.ForceHideForCapture) continue;
                    tint.Hide();
                    restored.Add(tint);
                }
                // DWM serializes the SetWindowPos hide with its next composition pass.
                if (restored.Count > 0) NativeMethods.DwmFlush();
                bmp = CaptureRawClientRect(clientRect);
                if (bmp == null) return null;
                bool rawFrameReadBackTint = false;
                foreach (CursorTintForm tint in _cursorTints)
                {
                    if (tint == null || tint.IsDisposed || !tint.Visible || !tint.ReadsBack(bmp, clientRect.Location)) continue;
                    tint.UseCaptureFallback();
                    tint.Hide();
                    restored.Add(tint);
                    rawFrameReadBackTint = true;
                }
                // The first copy contained a tint, so it is discarded and retaken after the hide
                // has been composed.
                if (rawFrameReadBackTint) {
                    bmp.Dispose(); bmp = null;
                    NativeMethods.DwmFlush();
                    bmp = CaptureRawClientRect(clientRect);
                }
                // Ownership moves to the caller; clearing bmp keeps the finally from disposing the
                // returned bitmap.
                Bitmap result = bmp;
                bmp = null;
                return result;
            }
            finally
            {
                if (bmp != null) bmp.Dispose();
                if (_cursorSuspendDepth == 0 && !_closing && Visible && WindowState != FormWindowState.Minimized)
                    foreach (CursorTintForm tint in restored)
                        try { tint.Restore(this); } catch { }
            }
        }

        private void HideCursorTint(int slot)
        {
            CursorTintForm tint = _cursorTints[slot];
            if (tint != null && !tint.IsDisposed && tint.Visible) tint.Hide();
        }

        /// <summary>
        /// Every suspend must be paired with ResumeCursorTints; the counter never drops below zero.
        /// </summary>
        private void SuspendCursorTints()
        {
            _cursorSuspendDepth++;
            for (int slot = 0; slot < SlotCount; slot++) HideCursorTint(slot);
        }

        private void ResumeCursorTints()
        {
            // Resuming immediately redraws tints, which stay hidden while any other suspension is
            // still open.
            if (_cursorSuspendDepth > 0) _cursorSuspendDepth--;
            UpdateCursorColors();
        }
        private void CloseCursorTints()
        {
            foreach (CursorTintForm tint in _cursorTints)
                if (tint != null && !tint.IsDisposed) tint.Dispose();
        }

        /// <summary>
        /// About 66 animation steps a second.
        /// </summary>
        private void InitializeSmoothWheel()
        {
            _wheelAnimationTimer.Interval = 15;
            _wheelAnimationTimer.Tick += OnWheelAnimationTick;
        }

        private void StopSmoothWheel()
        {
            _wheelAnimationTimer.Stop();
            _wheelClock.Reset();
            _wheelZoom.Cancel();
        }

        private void OnReplicaResize(object sender, EventArgs e)
        {
            // A resize coming from the wheel animation itself must not cancel that animation.
            if (!_applyingWheelBounds) StopSmoothWheel();
            Invalidate();
            UpdateAllThumbnails();
        }

        private void OnReplicaMove(object sender, EventArgs e)
        {
            if (_applyingWheelBounds) return;
            StopSmoothWheel();
            SyncHud();
        }

        /// <summary>
        /// True when every visible main slot letterboxes, the precondition for source-aspect
        /// sizing.
        /// </summary>
        private bool AllMainSlotsFit
        {
            get
            {
                for (int i = 0; i < 4; i++) if (IsSlotVisible(i) && _slots[i].EffectiveFill(_fillMode) != FillLetterbox) return false;
                return true;
            }
        }

        private bool UsesSourceAspectSizing
        {
            get { return _focusedSlot < 0 && _sourceAspectSizing && AllMainSlotsFit && _sourceLayout != null; }
        }

        /// <summary>
        /// Builds the aspect layout from each visible source's effective size, its crop size when
        /// cropped. Focus mode, sizing off or any non-letterbox slot removes the layout and
        /// restores the base minimum size.
        /// </summary>
        private void RefreshSourceLayout(Size[] sourceSizes)
        {
            if (_focusedSlot >= 0 || !_sourceAspectSizing || !AllMainSlotsFit) { _sourceLayout = null; MinimumSize = BaseMinimumSize; return; }
            Size[] effective = new Size[SlotCount];
            for (int i = 0; i < SlotCount; i++) {
                Size source = sourceSizes[i];
                if (source.Width <= 0 || source.Height <= 0) continue;
                SlotState s = _slots[i];
                // Derive every main slot through the live client area. This prevents a
                // missed move/resize notification from leaving another slot's metadata stale.
                if (i < SideIndex) SlotCropGeometry.Refresh(s, source);
                // The independent side crop is resolved from its normalized form, matching what
                // UpdateThumbnail will draw.
                Nullable<Rectangle> crop = s.Crop;
                if (i == SideIndex && _sideSourceMode == SideIndependent
                    && _sideNormalizedCrop != null)
                    crop = _sideNormalizedCrop.ToRectangle(new Rectangle(Point.Empty, source));
                if (crop.HasValue)
                {
                    Rectangle effectiveCrop = Rectangle.Intersect(crop.Value, new Rectangle(Point.Empty, source));
                    if (effectiveCrop.Width > 0 && effectiveCrop.Height > 0) source = effectiveCrop.Size;
                }
                effective[i] = source;
            }
            // The layout also accounts for the side toolbar, the side split, and a 28-pixel
            // restore strip when the side is collapsed after being opened.
            _sourceLayout = new SourceAspectLayout(_layoutMode, effective, _sideEnabled,
                _sideFillMode == FillLetterbox, SideBarHeight, _sideSplit,
                !_sideEnabled && _sideWasOpened ? 28 : 0,
                _sideSourceMode == SideIndependent);
        }

        /// <summary>
        /// In a normal window state, raises the minimum size to the aspect-locked size for the base
        /// height. A client area that already matches and fits the work area is left alone;
        /// otherwise the width is kept, the height derived and the window kept on screen.
        /// </summary>
        private void ConstrainWindowToSourceLayout()
        {
            if (!UsesSourceAspectSizing || WindowState != FormWindowState.Normal || !IsHandleCreated) return;
            Rectangle work = Screen.FromControl(this).WorkingArea;
            Size minimum = AspectSizing.FromHeight(BaseMinimumSize.Height, _sourceLayout.Ratio,
                _sourceLayout.WidthOffset, BaseMinimumSize, work.Size);
            if (MinimumSize != minimum) MinimumSize = minimum;
            if (_sourceLayout.Matches(ClientSize) && Width <= work.Width && Height <= work.Height) return;
            Size size = AspectSizing.FromWidth(ClientSize.Width, _sourceLayout.Ratio,
                _sourceLayout.WidthOffset, minimum, work.Size);
            Bounds = AspectSizing.KeepOnScreen(new Rectangle(Location, size), work);
        }

        /// <summary>
        /// While the user drags a window edge, rewrites the proposed rectangle in LParam to the
        /// aspect-locked size, and reports the message as handled with result 1. Edge codes outside
        /// 1..8, a null LParam, or a locked or click-through window leave the default behaviour.
        /// </summary>
        private bool HandleAspectSizingMessage(ref Message message)
        {
            if (message.Msg == NativeMethods.WM_SIZING || message.Msg == NativeMethods.WM_ENTERSIZEMOVE)
                StopSmoothWheel();
            if (message.Msg != NativeMethods.WM_SIZING || _layoutLocked || _clickThrough || !UsesSourceAspectSizing)
                return false;
            int edge = message.WParam.ToInt32();
            if (edge < 1 || edge > 8 || message.LParam == IntPtr.Zero) return false;
            NativeMethods.RECT native = (NativeMethods.RECT)Marshal.PtrToStructure(
                message.LParam, typeof(NativeMethods.RECT));
            Rectangle proposed = Rectangle.FromLTRB(native.Left, native.Top, native.Right, native.Bottom);
            Rectangle work = Screen.FromRectangle(proposed).WorkingArea;
            Size minimum = AspectSizing.FromHeight(BaseMinimumSize.Height, _sourceLayout.Ratio,
                _sourceLayout.WidthOffset, BaseMinimumSize, work.Size);
            Rectangle constrained = AspectSizing.Drag(proposed, edge, _sourceLayout.Ratio, _sourceLayout.WidthOffset, minimum, work.Size);
            native = NativeMethods.RECT.FromRectangle(constrained);
            Marshal.StructureToPtr(native, message.LParam, false);
            message.Result = new IntPtr(1);
            return true;
        }

        /// <summary>
        /// The wheel resizes the window around the pointer with a smooth animation. Wheel events
        /// are refused while locked, dragging, with the menu open, outside the client area or over
        /// a child control such as the side toolbar.
        /// </summary>
        private void OnSurfaceMouseWheel(object sender, MouseEventArgs e)
        {
            if (_layoutLocked || _clickThrough || _dragging || _splitterDrag != SplitterDragKind.None
                || WindowState != FormWindowState.Normal || _menu.Visible
                || !ClientRectangle.Contains(e.Location))
            {
                StopSmoothWheel();
                return;
            }
            // Never turn a wheel over a child control (for example the side bar) into window zoom.
            if (GetChildAtPoint(e.Location) != null) { StopSmoothWheel(); return; }

            HandledMouseEventArgs handled = e as HandledMouseEventArgs;
            if (handled != null) handled.Handled = true;
            // The event is marked handled before the zero-delta check, so even an empty wheel
            // event over the surface goes no further.
            if (e.Delta == 0) return;

            Point screenPoint = PointToScreen(e.Location);
            Rectangle anchorWorkArea = Screen.FromPoint(screenPoint).WorkingArea;
            // The ratio comes from the aspect layout; without one, a running animation keeps its
            // own ratio so the aspect does not drift, and a new gesture takes the current client
            // ratio.
            double ratio = UsesSourceAspectSizing ? _sourceLayout.Ratio : _wheelAnimationTimer.Enabled ? _wheelRatio : (double)ClientSize.Width / Math.Max(1, ClientSize.Height);
            double widthOffset = UsesSourceAspectSizing ? _sourceLayout.WidthOffset : 0;
            Size minimum = AspectSizing.FromHeight(BaseMinimumSize.Height, ratio,
                widthOffset, BaseMinimumSize, anchorWorkArea.Size);
            if (MinimumSize != minimum) MinimumSize = minimum;
            // The largest target is the work area's height at this ratio, so zooming never grows
            // past the monitor.
            Size limitedTarget = AspectSizing.FromHeight(anchorWorkArea.Height,
                ratio, widthOffset, minimum, anchorWorkArea.Size);
            // A different monitor, ratio or width offset invalidates the running animation, so a
            // fresh one starts from the current height.
            if (_wheelAnimationTimer.Enabled)
            {
                if (anchorWorkArea != _wheelWorkArea
                    || Math.Abs(ratio - _wheelRatio) > 0.000001
                    || Math.Abs(widthOffset - _wheelWidthOffset) > 0.000001) StopSmoothWheel();
            }
            // A running animation advances its clock first, so the new wheel step builds on the
            // current height instead of the start height.
            if (_wheelAnimationTimer.Enabled) AdvanceWheelClock();
            else
            {
                _wheelZoom.Reset(ClientSize.Height);
                _wheelClock.Restart();
            }
            _wheelRatio = ratio;
            _wheelWidthOffset = widthOffset;
            _wheelMinimum = minimum;
            _wheelWorkArea = anchorWorkArea;
            _wheelAnchorBounds = Bounds;
            _wheelPointer = screenPoint;
            // The minimum and maximum heights bound the target; if nothing is left to animate, the
            // gesture ends at once.
            _wheelZoom.AddWheel(e.Delta, ClientSize.Height, minimum.Height, limitedTarget.Height);
            if (_wheelZoom.IsActive) _wheelAnimationTimer.Start();
            else StopSmoothWheel();
        }

        private void AdvanceWheelClock()
        {
            double elapsed = _wheelClock.Elapsed.TotalSeconds;
            _wheelClock.Restart();
            _wheelZoom.Advance(elapsed);
        }

        /// <summary>
        /// Each tick advances the animation, derives the window size for the current height and
        /// places it around the pointer. Any interfering state stops it, and a pointer that has
        /// moved to another monitor ends the gesture with a full relayout.
        /// </summary>
        private void OnWheelAnimationTick(object sender, EventArgs e)
        {
            if (!_wheelAnimationTimer.Enabled || _applyingWheelBounds) return;
            if (_closing || _applyingPreset || _layoutLocked || _clickThrough || _dragging
                || _splitterDrag != SplitterDragKind.None || !Visible
                || WindowState != FormWindowState.Normal || _menu.Visible)
            {
                StopSmoothWheel();
                return;
            }
            if (Screen.FromPoint(_wheelPointer).WorkingArea != _wheelWorkArea)
            {
                StopSmoothWheel();
                UpdateAllThumbnails();
                return;
            }
            AdvanceWheelClock();
            Size size = AspectSizing.FromHeight(_wheelZoom.CurrentHeight, _wheelRatio,
                _wheelWidthOffset, _wheelMinimum, _wheelWorkArea.Size);
            Rectangle target = AspectSizing.AroundPointer(
                _wheelAnchorBounds, size, _wheelPointer, _wheelWorkArea);
            if (Bounds != target)
            {
                // _applyingWheelBounds makes the Resize and Move handlers skip cancelling and lets
                // relayout reuse the cached sizes. A pure move raises no Resize, so the HUD is
                // synced here instead.
                bool resized = Size != target.Size;
                _applyingWheelBounds = true;
                try { Bounds = target; }
                finally { _applyingWheelBounds = false; }
                if (!resized) SyncHud();
            }
            if (!_wheelZoom.IsActive) StopSmoothWheel();
        }

        private void ToggleSourceAspectSizing()
        {
            // Turning on also happens when sizing is on but some slot does not letterbox.
            // Resetting every fill to letterbox is what makes the mode effective. Example: sizing
            // on and one slot in cover gives !(true && false), which is true.
            _sourceAspectSizing = !(_sourceAspectSizing && AllMainSlotsFit);
            if (_sourceAspectSizing) { _fillMode = FillLetterbox; for (int i = 0; i < 4; i++) _slots[i].FillModeOverride = -1; }
            StopSmoothWheel();
            UpdateAllThumbnails(); Invalidate();
        }

        private int SideBarHeight
        {
            // Never below 32 pixels; otherwise the toolbar font height plus 14.
            get { return _sideBar == null ? 32 : Math.Max(32, _sideBar.Font.Height + 14); }
        }

        private ToolStrip CreateSideBar()
        {
            ToolStrip bar = new ToolStrip { AutoSize = false, Dock = DockStyle.None, GripStyle = ToolStripGripStyle.Hidden, CanOverflow = false, LayoutStyle = ToolStripLayoutStyle.Flow, BackColor = AppTheme.Surface2, ForeColor = AppTheme.Text, Font = AppTheme.Font(9f), Visible = false };
            ((FlowLayoutSettings)bar.LayoutSettings).WrapContents = false;
            Controls.Add(bar);
            return bar;
        }

        /// <summary>
        /// Builds a full side toolbar and a compact one whose single menu mirrors the same
        /// commands. Every command runs through PostSideCommand, and activating the replica
        /// restores any top-most state dropped for the side original.
        /// </summary>
        private void BuildSideControls()
        {
            _sideBar = CreateSideBar();
            _sideCompactBar = CreateSideBar();
            _sideCommands = new ToolStripDropDownButton("☰");
            _sideCommands.ShowDropDownArrow = false;
            _sideCommands.AccessibleName = "사이드 메뉴";
            _sideCommands.ToolTipText = "영상 · 웹툰 · 연결 · 자르기 · 비율 · 접기";
            _sideCompactBar.Items.Add(_sideCommands);

            _videoButton = AddSideCommand("영상", "영상용 연결·폭·자르기 설정 불러오기", delegate { SetSideMediaMode(0); }, out _videoCommand);
            _webtoonButton = AddSideCommand("웹툰", "웹툰용 연결·폭·자르기 설정 불러오기", delegate { SetSideMediaMode(1); }, out _webtoonCommand);
            AddSideCommand("연결", "웹 브라우저나 영상 재생 창 연결", ConnectSideWindow);
            AddSideSubmenu("자르기", delegate(ToolStripItemCollection items)
            {
                AddSideMenuItem(items, "드래그로 지정...", QueueSideCrop);
                AddSideMenuItem(items, "전체 복원", ResetSideCrop);
            });
            AddSideSubmenu("비율", delegate(ToolStripItemCollection items)
            {
                AddSideMenuItem(items, "세로 채움 · 웹툰", delegate { SetSideFillMode(SideSourceGeometry.FillHeight); });
                AddSideMenuItem(items, "FIT · 전체 / 비율 유지", delegate { SetSideFillMode(FillLetterbox); });
                AddSideMenuItem(items, "CROP · 잘라서 채우기", delegate { SetSideFillMode(FillCover); });
                AddSideMenuItem(items, "FILL · 늘여서 채우기", delegate { SetSideFillMode(FillStretch); });
            });
            AddSideCommand("세로", "선택 영역의 높이를 끝까지 채움. 가로가 넘치면 좌우를 자릅니다.", delegate { SetSideFillMode(SideSourceGeometry.FillHeight); });
            AddSideCommand("원본", "원본 창에서 스크롤·재생 조작", OpenSideOriginal);
            AddSideCommand("저장", "웹툰·영상 설정을 포함한 현재 구성을 프리셋에 저장", SaveCurrentPreset);
            AddSideCommand("접기", "연결과 폭을 유지한 채 접기", delegate { SetSideEnabled(false); });
            ToolStripButton compactSide = new ToolStripButton("접기");
            compactSide.Click += delegate { PostSideCommand(delegate { SetSideEnabled(false); }); };
            _sideCompactBar.Items.Add(compactSide);
            // The full toolbar's width is measured once its items exist and again whenever its
            // font changes, because LayoutSideControls switches to the compact bar below that
            // width.
            MeasureSideBar();
            _sideBar.FontChanged += delegate { MeasureSideBar(); LayoutSideControls(); };

            _sideRestore = new Button();
            _sideRestore.Text = "S\nI\nD\nE\n›";
            _sideRestore.BackColor = AppTheme.Surface2; _sideRestore.ForeColor = AppTheme.Text; _sideRestore.FlatStyle = FlatStyle.Flat; _sideRestore.FlatAppearance.BorderSize = 0;
            _sideRestore.Click += delegate { SetSideEnabled(true); };
            Controls.Add(_sideRestore);
            Activated += delegate { RestoreMediaTopMost(); };
            LayoutSideControls();
        }

        private void MeasureSideBar()
        {
            int width = _sideBar.Padding.Horizontal + 2;
            foreach (ToolStripItem item in _sideBar.Items)
                width += item.GetPreferredSize(Size.Empty).Width + item.Margin.Horizontal;
            _sideFullWidth = width;
        }

        /// <summary>
        /// Defers a command until the current click handler has returned. It is re-checked when it
        /// runs, so a command queued during closing does nothing.
        /// </summary>
        private void PostSideCommand(Action action)
        {
            if (_closing || IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(delegate { if (!_closing && !IsDisposed) action(); }));
        }

        private ToolStripMenuItem AddSideMenuItem(ToolStripItemCollection items, string label, Action action)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(label);
            item.Click += delegate { PostSideCommand(action); };
            items.Add(item);
            return item;
        }

        /// <summary>
        /// Each command gets a toolbar button and a matching menu item under the compact bar's
        /// menu, both posting the same action.
        /// </summary>
        private ToolStripButton AddSideCommand(string label, string tip, Action action, out ToolStripMenuItem item)
        {
            ToolStripButton button = new ToolStripButton(label);
            button.DisplayStyle = ToolStripItemDisplayStyle.Text;
            button.ToolTipText = tip;
            button.Click += delegate { PostSideCommand(action); };
            _sideBar.Items.Add(button);
            item = AddSideMenuItem(_sideCommands.DropDownItems, label, action);
            return button;
        }

        private void AddSideCommand(string label, string tip, Action action)
        {
            ToolStripMenuItem ignored; AddSideCommand(label, tip, action, out ignored);
        }

        private void AddSideSubmenu(string label, Action<ToolStripItemCollection> fill)
        {
            ToolStripDropDownButton top = new ToolStripDropDownButton(label);
            ToolStripMenuItem compact = new ToolStripMenuItem(label);
            // The fill callback runs twice, so each of the two menus owns its own item objects.
            fill(top.DropDownItems); fill(compact.DropDownItems);
            _sideBar.Items.Add(top);
            _sideCommands.DropDownItems.Add(compact);
        }

        /// <summary>
        /// Puts the full or compact toolbar at the top of the side pane depending on the available
        /// width, and syncs the video and webtoon check marks with the current mode. The restore
        /// strip is shown only when the side was opened and is now closed.
        /// </summary>
        private void LayoutSideControls()
        {
            if (_sideRestore == null || _closing || Disposing || IsDisposed) return;
            Rectangle mainFrame, sidePane;
            ComputePanes(out mainFrame, out sidePane);
            bool visible = _focusedSlot < 0 && _sideEnabled && sidePane.Width > 0 && sidePane.Height > 0;
            bool wide = visible && sidePane.Width >= _sideFullWidth;
            if (visible)
            {
                ToolStrip active = wide ? _sideBar : _sideCompactBar;
                active.Bounds = new Rectangle(sidePane.X, sidePane.Y, sidePane.Width, Math.Min(sidePane.Height, SideBarHeight));
            }
            _sideBar.Visible = wide;
            _sideCompactBar.Visible = visible && !wide;
            bool selected = _sideSourceMode == SideIndependent && _sideMediaMode == 0;
            _videoCommand.Checked = selected; _videoButton.Checked = selected;
            selected = _sideSourceMode == SideIndependent && _sideMediaMode == 1;
            _webtoonCommand.Checked = selected; _webtoonButton.Checked = selected;
            _sideRestore.Visible = _focusedSlot < 0 && !_sideEnabled && _sideWasOpened;
            if (_sideRestore.Visible)
            {
                int width = Math.Min(28, ClientSize.Width);
                _sideRestore.Bounds = new Rectangle(_sideOnLeft ? 0 : ClientSize.Width - width, 0, width, ClientSize.Height);
            }
        }

        /// <summary>
        /// Saves the independent side's width, fill, window, match and crop into the profile of the
        /// current media mode. A pixel crop with no normalized form is normalized first; mirror
        /// mode saves nothing.
        /// </summary>
        private void RememberSideProfile()
        {
            if (_sideSourceMode != SideIndependent) return;
            SlotState side = _slots[SideIndex];
            // Keep the crop as a normalized rectangle so it can be resolved against the live source.
            if (_sideNormalizedCrop == null && side.Crop.HasValue && side.SourceSize.Width > 0 && side.SourceSize.Height > 0)
                _sideNormalizedCrop = RegionSpec.FromRectangle(side.Crop.Value, new Rectangle(Point.Empty, side.SourceSize));
            // The profile is copied, so later edits to the live side state do not change the
            // stored one.
            _sideProfiles[_sideMediaMode] = new SideMediaProfile {
                MainWidthMilli = (int)Math.Round(_sideSplit * 1000f), FillMode = _sideFillMode,
                Source = side.Source, Match = side.Match,
                Crop = _sideNormalizedCrop
            }.Copy();
        }

        /// <summary>
        /// Choosing the mode already shown just reconnects the side window. Otherwise the current
        /// profile is saved, the side is switched to independent and opened, and the chosen profile
        /// is applied.
        /// </summary>
        private void SetSideMediaMode(int mode)
        {
            if (mode < 0 || mode >= _sideProfiles.Length) return;
            if (_sideEnabled && _sideSourceMode == SideIndependent && mode == _sideMediaMode) { RestoreSideSource(); UpdateAllThumbnails(); return; }
            CancelSideCrop();
            RememberSideProfile();
            ReleaseThumbnail(SideIndex); _sideMediaMode = mode;
            _sideSourceMode = SideIndependent; _sideWasOpened = _sideEnabled = true;
            ApplySideProfile(_sideProfiles[mode]);
            UpdateAllThumbnails(); Invalidate();
        }

        /// <summary>
        /// A missing profile falls back to the defaults for the current mode, and out-of-range
        /// values fall back to the default split and fill 0. The side slot object is replaced with
        /// one carrying the profile's window and match.
        /// </summary>
        private void ApplySideProfile(SideMediaProfile saved)
        {
            SideMediaProfile profile = (saved ?? SideMediaProfile.Default(_sideMediaMode)).Copy();
            _sideSplit = profile.MainWidthMilli > 0 ? ClampRatio(profile.MainWidthMilli / 1000f) : DefaultSideSplit;
            _sideFillMode = profile.FillMode >= 0 && profile.FillMode <= SideSourceGeometry.FillHeight ? profile.FillMode : FillLetterbox;
            _sideNormalizedCrop = profile.Crop;
            _slots[SideIndex] = new SlotState(SideIndex) { Source = profile.Source, Match = profile.Match };
            if (_sideEnabled) RestoreSideSource();
        }

        private bool IsMainSource(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return false;
            for (int i = 0; i < 4; i++)
                if (_slots[i].Source != null && _slots[i].Source.Handle == handle) return true;
            return false;
        }

        /// <summary>
        /// Reuses the side's saved window while it still exists and is not feeding a main slot.
        /// Otherwise the window is re-resolved from the saved match, excluding all main-slot
        /// handles.
        /// </summary>
        private void RestoreSideSource()
        {
            if (!_sideEnabled || _sideSourceMode != SideIndependent) return;
            SlotState side = _slots[SideIndex];
            if (side.Thumbnail != IntPtr.Zero) return;
            if (side.Source == null || !NativeMethods.IsWindow(side.Source.Handle) || IsMainSource(side.Source.Handle))
            {
                side.Source = null;
                if (side.Match == null) return;
                HashSet<IntPtr> mainHandles = new HashSet<IntPtr>();
                for (int i = 0; i < 4; i++) if (_slots[i].Source != null) mainHandles.Add(_slots[i].Source.Handle);
                side.Source = WindowResolver.Resolve(side.Match, WindowEnumerator.GetWindows(Handle), mainHandles);
            }
            if (side.Source != null) RegisterThumbnail(SideIndex);
        }

        /// <summary>
        /// Picks a separate window for the side, refusing any window already feeding a main slot.
        /// Leaving mirror mode first loads the current media profile, then the new window is
        /// assigned, its crop cleared and the profile updated.
        /// </summary>
        private void ConnectSideWindow()
        {
            CancelSideCrop();
            using (WindowPickerForm picker = new WindowPickerForm(Handle))
            {
                if (ShowModalDialog(picker) != DialogResult.OK || picker.Selected == null) return;
                if (IsMainSource(picker.Selected.Handle))
                {
                    ShowMessage("이 창은 메인 화면에 연결되어 있습니다. 웹툰이나 영상용 별도 창을 선택해 주세요.", "사이드뷰",
                        MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                    return;
                }
                if (_sideSourceMode == SideMirror)
                {
                    // Leave the mirror and return to an independent view.
                    ReleaseThumbnail(SideIndex);
                    _sideSourceMode = SideIndependent;
                    ApplySideProfile(_sideProfiles[_sideMediaMode]);
                }
                _sideSourceMode = SideIndependent;
                _sideWasOpened = _sideEnabled = true;
                _sideNormalizedCrop = null;
                AssignWindow(SideIndex, picker.Selected);
                RememberSideProfile();
                UpdateAllThumbnails();
            }
        }

        /// <summary>
        /// Also resets the side fill to letterbox (0).
        /// </summary>
        private void ResetSideCrop()
        {
            CancelSideCrop();
            _sideNormalizedCrop = null;
            _slots[SideIndex].Crop = null;
            _sideFillMode = FillLetterbox;
            RememberSideProfile();
            UpdateAllThumbnails(); SyncHud();
        }

        private void CancelSideCrop()
        {
            if (_sideCropTimer == null) return;
            _sideCropTimer.Stop();
            _sideCropTimer.Dispose();
            _sideCropTimer = null;
        }

        /// <summary>
        /// The crop picker opens 180 ms later, after the menu click has returned. Only one request
        /// can be queued, and the tick checks that the side slot object and its handle are still
        /// the ones requested.
        /// </summary>
        private void QueueSideCrop()
        {
            // Open the picker shortly after the menu click has returned.
            SlotState requested = _slots[SideIndex];
            if (_sideCropTimer != null || !_sideEnabled || !requested.HasSource) return;
            IntPtr handle = requested.Source.Handle;
            _sideCropTimer = new Timer { Interval = 180 };
            _sideCropTimer.Tick += delegate
            {
                CancelSideCrop();
                if (!_closing && !IsDisposed && _sideEnabled && ReferenceEquals(_slots[SideIndex], requested)
                    && requested.HasSource && requested.Source.Handle == handle) EditSideCrop();
            };
            _sideCropTimer.Start();
        }

        /// <summary>
        /// Uses the stored normalized crop as the starting selection, or derives one from the pixel
        /// crop. After the dialog, the same slot, handle and frame geometry are required.
        /// Selections under 8×8 are ignored, and a webtoon crop switches to full-height fill.
        /// </summary>
        private void EditSideCrop()
        {
            SlotState side = _slots[SideIndex];
            if (!_sideEnabled || !side.HasSource) return;
            IntPtr mediaHandle = side.Source.Handle;
            Size source = GetSourceSize(side);
            RegionSpec initialNormalized = _sideNormalizedCrop;
            if (initialNormalized == null && side.Crop.HasValue && source.Width > 0 && source.Height > 0)
                initialNormalized = RegionSpec.FromRectangle(side.Crop.Value, new Rectangle(Point.Empty, source));
            using (SideCropPickerForm picker = new SideCropPickerForm(mediaHandle, initialNormalized))
            {
                if (ShowModalDialog(picker) != DialogResult.OK) return;
                if (!ReferenceEquals(_slots[SideIndex], side) || !side.HasSource
                    || side.Source.Handle != mediaHandle) {
                    ShowMessage("선택 중 원본 창이 바뀌었습니다. 다시 자를 영역을 지정해 주세요.", "사이드뷰 자르기",
                        MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                    return;
                }
                SideSourceFrame selectedFrame = SideSourceGeometry.Read(mediaHandle, side.Thumbnail);
                if (!selectedFrame.SameGeometry(picker.CapturedFrame) || NativeMethods.IsIconic(mediaHandle)) {
                    ShowMessage("선택 중 원본 크기가 바뀌었습니다. 다시 자를 영역을 지정해 주세요.", "사이드뷰 자르기",
                        MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                    return;
                }
                if (picker.UseAutomatic) { ResetSideCrop(); return; }
                Rectangle region = picker.SelectedRegion;
                if (region.Width < 8 || region.Height < 8) return;
                side.Crop = region;
                _sideNormalizedCrop = RegionSpec.FromRectangle(region, new Rectangle(Point.Empty, selectedFrame.Size));
                // Webtoon crops fill the height; other crops fit by default.
                _sideFillMode = _sideMediaMode == 1 || _sideFillMode == SideSourceGeometry.FillHeight ? SideSourceGeometry.FillHeight : FillLetterbox;
                RememberSideProfile();
                UpdateAllThumbnails();
            }
        }

        /// <summary>
        /// Brings the independent side's own window to the front so it can be scrolled or
        /// controlled. The replica drops TopMost meanwhile and gets it back on its next activation.
        /// If Windows refuses the foreground switch, TopMost is restored at once and the user is
        /// told to use the taskbar.
        /// </summary>
        private void OpenSideOriginal()
        {
            SlotState side = _slots[SideIndex];
            if (_sideSourceMode != SideIndependent || !side.HasSource || IsMainSource(side.Source.Handle)) return;
            bool wasTopMost = TopMost;
            if (wasTopMost)
            {
                _restoreTopMostAfterMedia = true;
                TopMost = false;
            }
            if (_controlCenter != null && !_controlCenter.IsDisposed) _controlCenter.Hide();
            SyncHud();
            if (NativeMethods.IsIconic(side.Source.Handle)) NativeMethods.ShowWindowAsync(side.Source.Handle, 9);
            if (!NativeMethods.SetForegroundWindow(side.Source.Handle))
            {
                RestoreMediaTopMost();
                ShowMessage("Windows에서 원본 창 전환을 허용하지 않았습니다. 작업 표시줄에서 원본 창을 눌러 주세요.",
                    "원본 창", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Runs only when TopMost was dropped for the side original, and clears the flag so it runs
        /// once.
        /// </summary>
        private void RestoreMediaTopMost()
        {
            if (!_restoreTopMostAfterMedia) return;
            _restoreTopMostAfterMedia = false;
            TopMost = true;
            SyncHud();
        }

        /// <summary>
        /// Loads both side profiles from a preset. Before schema 6 there were no profiles, so the
        /// side counts as opened only when it is enabled. Before schema 8, a webtoon profile with
        /// fill 0 is upgraded to full-height fill.
        /// </summary>
        private void LoadSideProfiles(Preset p)
        {
            _sideMediaMode = p.SideMediaMode == 1 ? 1 : 0;
            _sideWasOpened = _sideEnabled || (p.SchemaVersion >= 6 && ((p.SideVideoProfile != null && p.SideVideoProfile.Match != null)
                || (p.SideWebtoonProfile != null && p.SideWebtoonProfile.Match != null)));
            _sideProfiles[0] = (p.SideVideoProfile ?? SideMediaProfile.Default(0)).Copy();
            _sideProfiles[1] = (p.SideWebtoonProfile ?? SideMediaProfile.Default(1)).Copy();
            if (p.SchemaVersion < 8 && _sideProfiles[1].FillMode == FillLetterbox)
                _sideProfiles[1].FillMode = SideSourceGeometry.FillHeight;
            _sideNormalizedCrop = null;
            if (_sideSourceMode == SideIndependent)
            {
                // The profile is applied only when the preset stored one for the current media
                // mode; otherwise the state already set up is saved as that profile.
                if (p.SchemaVersion >= 6 && (p.SideMediaMode == 1 ? p.SideWebtoonProfile : p.SideVideoProfile) != null)
                {
                    ReleaseThumbnail(SideIndex);
                    ApplySideProfile(_sideProfiles[_sideMediaMode]);
                }
                else RememberSideProfile();
            }
        }
    }
}
