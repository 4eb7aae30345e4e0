/*
 * Modal dialog that shows a live DWM thumbnail of the source window, waits briefly, then copies
 * its own screen pixels to get a still image to crop on. Shown calls BeginPreview, which registers
 * the thumbnail. LayoutPreview then reads the frame, fits the thumbnail into the body and starts
 * the timer. CapturePreview checks the geometry, the focus and that nothing covers the preview,
 * grabs the pixels, releases the thumbnail and hosts a RegionCanvas on the still image. Apply and
 * Reset map the canvas selection back to source coordinates. Every failure goes through Fail,
 * which stops the timer, releases the thumbnail and disables both actions.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace HuntMultiView
{
    /// <summary>
    /// Explicitly modal source grab. The opaque form covers the DWM output so
    /// DWM itself cannot feed the picker's window image back into itself.
    /// </summary>
    internal sealed class SideCropPickerForm : Form
    {
        /// <summary>
        /// Passed to GetAncestor to get the top-level window that owns a screen point.
        /// </summary>
        private const int GaRoot = 2;

        private readonly IntPtr _source;
        private readonly RegionSpec _initial;
        private readonly string _selectionHint;
        private readonly Panel _body;
        private readonly Label _hint;
        private readonly Button _apply = new Button();
        private readonly Button _reset = new Button();
        /// <summary>
        /// The delay gives DWM time to draw the thumbnail before the screen copy; the same timer
        /// also re-polls while the dialog lacks focus.
        /// </summary>
        private readonly Timer _captureTimer = new Timer { Interval = 180 };
        /// <summary>
        /// Registered DWM thumbnail handle; Zero when none is registered, including after the
        /// snapshot was taken.
        /// </summary>
        private IntPtr _thumbnail;
        private SideSourceFrame _frame;
        /// <summary>
        /// Thumbnail destination in the form's client coordinates, because _body.Bounds is
        /// expressed in those.
        /// </summary>
        private Rectangle _preview;
        private RegionCanvas _canvas;
        /// <summary>
        /// Pixel size of the captured still image, used to map the canvas selection back to the
        /// source.
        /// </summary>
        private Size _snapshotSize;
        /// <summary>
        /// True only while a snapshot is loaded and the buttons are enabled.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Set once during disposal so that late Tick or Resize handlers return early.
        /// </summary>
        private bool _finished;

        internal SideCropPickerForm(IntPtr source, RegionSpec initial)
            : this(source, initial, "사이드뷰 자르기 · 원본 전체", "SIDE VIEW · 원본 전체에서 자르기",
                "원하는 그림 부분을 드래그하세요. 기존 자르기 밖의 원본도 다시 선택할 수 있습니다.") { }

        internal SideCropPickerForm(IntPtr source, RegionSpec initial, string windowTitle,
            string heading, string hint)
        {
            _selectionHint = hint;
            _source = source;
            _initial = initial;
            Text = windowTitle; StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1000, 740); MinimumSize = new Size(620, 450);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            AppTheme.StyleForm(this);

            var top = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = AppTheme.Surface2 };
            var head = new Label {
                Text = heading, AutoSize = true, Location = new Point(16, 10),
                Font = AppTheme.Font(11, FontStyle.Bold), ForeColor = AppTheme.PurpleBright
            };
            _hint = new Label {
                Text = "원본 화면을 준비하고 있습니다…", AutoSize = false, Location = new Point(16, 36),
                Size = new Size(930, 30), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Font = AppTheme.Font(8.5f, FontStyle.Regular), ForeColor = AppTheme.Muted
            };
            top.Controls.Add(head); top.Controls.Add(_hint);
            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(8),
                FlowDirection = FlowDirection.RightToLeft, BackColor = AppTheme.Surface2 };
            _apply.Text = "선택 적용"; _apply.Width = 120; _apply.Enabled = false;
            _reset.Text = "전체 복원"; _reset.Width = 110; _reset.Enabled = false;
            var cancel = new Button { Text = "취소", Width = 90, DialogResult = DialogResult.Cancel };
            AppTheme.StyleButton(_apply, true); AppTheme.StyleButton(_reset, false);
            AppTheme.StyleButton(cancel, false);
            _apply.Click += delegate { ApplySelection(false); };
            _reset.Click += delegate { ApplySelection(true); };
            footer.Controls.Add(_apply); footer.Controls.Add(_reset); footer.Controls.Add(cancel);
            _body = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Back };
            Controls.Add(_body); Controls.Add(footer); Controls.Add(top);
            CancelButton = cancel;
            _captureTimer.Tick += CapturePreview;
            // The preview starts only once the form is on screen.
            Shown += delegate { BeginPreview(); };
            // Relayout happens only while the live thumbnail exists; after capture, the docked
            // canvas sizes itself.
            _body.Resize += delegate { if (_thumbnail != IntPtr.Zero) LayoutPreview(); };
        }

        internal Rectangle SelectedRegion { get; private set; }
        internal bool UseAutomatic { get; private set; }
        /// <summary>
        /// Geometry of the last frame read, which gives the space that SelectedRegion is expressed
        /// in.
        /// </summary>
        internal SideSourceFrame CapturedFrame { get { return _frame; } }

        private void BeginPreview()
        {
            // A minimized source has no client area to show.
            if (!NativeMethods.IsWindow(_source) || NativeMethods.IsIconic(_source))
            {
                Fail("원본 창의 최소화를 해제한 뒤 다시 열어 주세요."); return;
            }
            // DwmRegisterThumbnail returns an HRESULT, and any nonzero value counts as failure.
            if (NativeMethods.DwmRegisterThumbnail(Handle, _source, out _thumbnail) != 0 || _thumbnail == IntPtr.Zero)
            {
                Fail("원본 미리보기를 만들지 못했습니다. 창 연결을 확인해 주세요."); return;
            }
            LayoutPreview();
        }

        private void LayoutPreview()
        {
            if (_finished || _thumbnail == IntPtr.Zero) return;
            // Stopping first makes the capture delay restart after every relayout.
            _captureTimer.Stop();
            _frame = SideSourceGeometry.Read(_source, _thumbnail);
            if (!_frame.IsValid) { Fail("원본 크기를 읽지 못했습니다. 다시 열어 주세요."); return; }
            // Leaves an 18-pixel margin. If the body is too small, the method returns with the
            // timer stopped, so capture waits for a later resize.
            Rectangle area = Rectangle.Inflate(_body.Bounds, -18, -18);
            if (area.Width < 8 || area.Height < 8) return;
            _preview = Geometry.Fit(area, _frame.Size);
            // The whole frame is shown so the user can crop anywhere in the source, not just
            // inside the current crop.
            var properties = SideSourceGeometry.Properties(_frame, new Rectangle(Point.Empty, _frame.Size), _preview);
            if (NativeMethods.DwmUpdateThumbnailProperties(_thumbnail, ref properties) != 0)
            {
                Fail("원본 미리보기를 표시하지 못했습니다. 다시 열어 주세요."); return;
            }
            _captureTimer.Start();
        }

        private void CapturePreview(object sender, EventArgs e)
        {
            // The timer acts one-shot; each path that should retry restarts it explicitly.
            _captureTimer.Stop();
            if (_finished || _thumbnail == IntPtr.Zero) return;
            if (!NativeMethods.IsWindow(_source) || NativeMethods.IsIconic(_source))
            {
                Fail("원본 창이 닫혔거나 최소화되었습니다. 다시 열어 주세요."); return;
            }
            var current = SideSourceGeometry.Read(_source, _thumbnail);
            // If the source changed size or mode since layout, the preview is laid out again and
            // the wait starts over.
            if (!_frame.SameGeometry(current)) { LayoutPreview(); return; }
            // While the dialog lacks focus, it keeps polling instead of capturing.
            if (!ContainsFocus) { _captureTimer.Start(); return; }
            Point screen = PointToScreen(_preview.Location);
            // CopyFromScreen reads whatever is visible, so the four corners and the centre must
            // all belong to this form's top-level window.
            Point[] checks = {
                screen, new Point(screen.X + _preview.Width - 1, screen.Y),
                new Point(screen.X, screen.Y + _preview.Height - 1),
                new Point(screen.X + _preview.Width - 1, screen.Y + _preview.Height - 1),
                new Point(screen.X + _preview.Width / 2, screen.Y + _preview.Height / 2)
            };
            foreach (Point point in checks)
            {
                IntPtr owner = NativeMethods.GetAncestor(NativeMethods.WindowFromPoint(
                    new NativeMethods.POINT(point.X, point.Y)), GaRoot);
                if (owner != Handle)
                {
                    Fail("미리보기를 가리는 창을 옮긴 뒤 다시 열어 주세요."); return;
                }
            }
            Bitmap snapshot = null;
            try
            {
                snapshot = new Bitmap(_preview.Width, _preview.Height, PixelFormat.Format32bppRgb);
                using (var graphics = Graphics.FromImage(snapshot))
                    graphics.CopyFromScreen(screen, Point.Empty, snapshot.Size, CopyPixelOperation.SourceCopy);
                // Once the pixels are copied, the still image replaces the live thumbnail.
                ReleasePreview();
                _snapshotSize = snapshot.Size;
                var all = new Rectangle(Point.Empty, _frame.Size);
                // A null initial region means the whole frame.
                var initialRegion = _initial == null ? all : _initial.ToRectangle(all);
                _canvas = new RegionCanvas(snapshot, SideSourceGeometry.SelectionOnPreview(initialRegion, _frame.Size, snapshot.Size), true);
                // The canvas now owns the bitmap; clearing the local keeps finally from disposing
                // it.
                snapshot = null;
                _canvas.Dock = DockStyle.Fill;
                _body.Controls.Add(_canvas);
                _reset.Enabled = _apply.Enabled = _ready = true;
                _hint.Text = _selectionHint;
            }
            catch (Exception)
            {
                Fail("미리보기를 가져오지 못했습니다. 원본 창을 확인한 뒤 다시 열어 주세요.");
            }
            finally { if (snapshot != null) snapshot.Dispose(); }
        }

        private void ApplySelection(bool reset)
        {
            if (!_ready || _canvas == null) return;
            // Scales the canvas selection from snapshot pixels back into the frame's client space.
            Rectangle chosen = Geometry.DisplaySelectionToSource(
                _canvas.Selection, _snapshotSize, new Rectangle(Point.Empty, _frame.Size));
            // Apply needs at least 8×8 source pixels; Reset skips that check.
            if (!reset && (chosen.Width < 8 || chosen.Height < 8)) return;
            // UseAutomatic reports that Reset was chosen rather than an explicit crop.
            SelectedRegion = chosen; UseAutomatic = reset;
            DialogResult = DialogResult.OK; Close();
        }

        private void Fail(string message)
        {
            _captureTimer.Stop();
            ReleasePreview();
            _hint.Text = message; _reset.Enabled = _apply.Enabled = _ready = false;
        }

        private void ReleasePreview()
        {
            if (_thumbnail == IntPtr.Zero) return;
            NativeMethods.DwmUnregisterThumbnail(_thumbnail);
            _thumbnail = IntPtr.Zero;
        }

        protected override void Dispose(bool disposing)
        {
            // The guard runs cleanup once and leaves _finished set, which stops any pending Tick
            // or Resize work.
            if (disposing && !_finished)
            {
                _finished = true;
                _captureTimer.Stop(); _captureTimer.Dispose();
                ReleasePreview(); if (_canvas != null) _canvas.DisposeImage();
            }
            base.Dispose(disposing);
        }
    }
}
