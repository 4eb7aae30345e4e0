/*
 * Provides the modal dialogs the main window opens: a region picker for the minimap or side-view
 * crop, a one-line text prompt and a preset picker for deletion. RegionPickerForm hosts a
 * RegionCanvas holding its own clone of the screenshot; the canvas turns mouse drags into a
 * rectangle in image pixels, and the form reads it back through SelectedRegion after an OK result.
 * The image is freed when the form closes, so SelectedRegion and UseAutomatic are read afterwards
 * and need no image. TextPrompt and PresetDeleteForm return the typed text or chosen name, or null
 * when cancelled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace HuntMultiView
{
    internal sealed class RegionPickerForm : Form
    {
        private readonly RegionCanvas _canvas;
        public RegionPickerForm(Bitmap screenshot, Rectangle initial) : this(screenshot, initial, false) { }
        /// <summary>
        /// The media flag only changes the title and help text and the meaning of the second button
        /// (full reset instead of automatic detection); the selection logic is the same either way.
        /// </summary>
        public RegionPickerForm(Bitmap screenshot, Rectangle initial, bool media)
        {
            Text = media ? "사이드뷰 자르기" : "미니맵 / 분석 영역"; StartPosition = FormStartPosition.CenterParent;
            Size = new Size(900, 650); MinimumSize = new Size(620, 450); FormBorderStyle = FormBorderStyle.SizableToolWindow;
            AppTheme.StyleForm(this);

            Panel header = new Panel { Dock = DockStyle.Top, Height=64, BackColor=AppTheme.Surface2 };
            Label title = new Label { Text = media ? "SIDE VIEW · CROP" : "MINIMAP ANALYSIS REGION", Font = AppTheme.Font(11, FontStyle.Bold), ForeColor=AppTheme.PurpleBright, Location=new Point(16,10), AutoSize=true };
            Label help = new Label { Text = media ? "보려는 부분을 드래그하고 적용하세요. 전체 복원은 기존 자르기도 모두 해제합니다." : "보라색 박스를 미니맵 전체가 들어가도록 드래그하세요. 자동 모드는 좌측 상단에서 해상도 비율로 찾습니다.", Font=AppTheme.Font(8.5f), ForeColor=AppTheme.Muted, Location=new Point(16,34), AutoSize=true };
            header.Controls.Add(title); header.Controls.Add(help);
            // The canvas gets a clone, so the caller keeps ownership of its own bitmap and the
            // clone is disposed on FormClosed.
            _canvas = new RegionCanvas((Bitmap)screenshot.Clone(), initial) { Dock = DockStyle.Fill };

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock=DockStyle.Bottom, Height=58, Padding=new Padding(8), FlowDirection=FlowDirection.RightToLeft, BackColor=AppTheme.Surface2 };
            Button apply = new Button { Text="직접 지정 적용", Width=120 }; AppTheme.StyleButton(apply,true);
            Button automatic = new Button { Text = media ? "전체 복원" : "자동으로 사용", Width=110 }; AppTheme.StyleButton(automatic,false);
            Button cancel = new Button { Text="취소", Width=90, DialogResult=DialogResult.Cancel }; AppTheme.StyleButton(cancel,false);
            // Selections narrower or shorter than 8 image pixels are ignored, leaving the dialog
            // open, so a plain click cannot apply a 1x1 region.
            apply.Click += delegate { if (_canvas.Selection.Width < 8 || _canvas.Selection.Height < 8) return; UseAutomatic=false; DialogResult=DialogResult.OK; Close(); };
            // Returns OK with UseAutomatic set, so callers must check UseAutomatic before trusting
            // SelectedRegion, which then still holds the initial or dragged box.
            automatic.Click += delegate { UseAutomatic=true; DialogResult=DialogResult.OK; Close(); };
            buttons.Controls.Add(apply); buttons.Controls.Add(automatic); buttons.Controls.Add(cancel);
            Controls.Add(_canvas); Controls.Add(buttons); Controls.Add(header); CancelButton=cancel;
            FormClosed += delegate { _canvas.DisposeImage(); };
        }
        public Rectangle SelectedRegion { get { return _canvas.Selection; } }
        public bool UseAutomatic { get; private set; }
    }

    internal sealed class RegionCanvas : Control
    {
        /// <summary>
        /// _selection is always in image pixels; _imageBounds is the on-screen rectangle the image
        /// was last painted into and is the only link between client and image coordinates.
        /// </summary>
        private Bitmap _image; private Rectangle _selection; private bool _dragging; private readonly bool _clampDragEdges; private Point _startImage; private Rectangle _imageBounds;
        public RegionCanvas(Bitmap image, Rectangle initial) : this(image, initial, false) { }
        public RegionCanvas(Bitmap image, Rectangle initial, bool clampDragEdges)
        {
            _clampDragEdges = clampDragEdges; _image = image; _selection = initial; DoubleBuffered = true; ResizeRedraw = true; BackColor = AppTheme.Back; Cursor = Cursors.Cross; MouseDown += OnDown; MouseMove += OnMove; MouseUp += OnUp;
            // In clamping mode, losing mouse capture (for example to another window) ends the drag
            // so later moves do not keep resizing the box.
            MouseCaptureChanged += delegate { if (_clampDragEdges && !Capture) _dragging = false; };
        }
        public Rectangle Selection { get { return _selection; } }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); e.Graphics.Clear(AppTheme.Back); if (_image == null) return;
            // Bounds are recomputed on every paint, so a resize also changes the mapping used by
            // the mouse handlers; before the first paint they are empty and clicks map to no
            // point.
            _imageBounds = FitRect(ClientRectangle, _image.Size, 18);
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(_image, _imageBounds);
            Rectangle r = ImageToClient(_selection);
            // Darkens everything in the image except the selection with a mostly transparent
            // near-black fill, then outlines the selection with a wide translucent glow under a
            // thin bright line.
            using (Region outside = new Region(_imageBounds)) { outside.Exclude(r); using (Brush dim = new SolidBrush(Color.FromArgb(118,6,8,12))) e.Graphics.FillRegion(dim, outside); }
            using (Pen glow=new Pen(Color.FromArgb(95,AppTheme.Purple),5)) using (Pen line=new Pen(AppTheme.PurpleBright,2)) { e.Graphics.DrawRectangle(glow,r); e.Graphics.DrawRectangle(line,r); }
        }
        private void OnDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || _image == null) return;
            // A press outside the image maps to X = -1 and starts no drag; inside, it anchors the
            // corner and starts a 1x1 selection.
            Point p = ClientToImage(e.Location); if (p.X < 0) return; _startImage=p; _selection=new Rectangle(p.X,p.Y,1,1); _dragging=true; if (_clampDragEdges) Capture = true; Invalidate();
        }
        private void OnMove(object sender, MouseEventArgs e)
        {
            if (!_dragging || _image==null) return;
            // With clamping, a pointer outside the image still yields a point, so the box can be
            // dragged to the image edges; otherwise moves outside the image are ignored.
            Point p = _clampDragEdges ? SlotCropGeometry.PointerToImage(e.Location, _imageBounds, _image.Size, true) : ClientToImage(e.Location); if (p.X<0) return;
            int x1 = Math.Min(_startImage.X,p.X), y1=Math.Min(_startImage.Y,p.Y), x2=Math.Max(_startImage.X,p.X), y2=Math.Max(_startImage.Y,p.Y);
            // Corners are sorted so dragging in any direction works, and the box keeps at least
            // one pixel each way even when the pointer is back on the anchor.
            _selection = Rectangle.FromLTRB(x1,y1,Math.Max(x1+1,x2),Math.Max(y1+1,y2)); Invalidate();
        }
        private void OnUp(object sender, MouseEventArgs e)
        {
            // In clamping mode the release point is applied once more before the drag ends, so the
            // final edge follows where the button was released.
            if (e.Button != MouseButtons.Left) return; if (_clampDragEdges && _dragging) OnMove(sender,e); _dragging=false; if (_clampDragEdges) Capture = false;
        }
        private Point ClientToImage(Point p)
        {
            if (_image == null) return new Point(-1,-1);
            if (_clampDragEdges) return SlotCropGeometry.PointerToImage(p, _imageBounds, _image.Size, false);
            if (!_imageBounds.Contains(p)) return new Point(-1,-1);
            // Example: a 1920x1080 image drawn at 825x464 gives sx about 2.327, so a point 100
            // client pixels right of the image's left edge maps to image X 233.
            double sx=(double)_image.Width/_imageBounds.Width, sy=(double)_image.Height/_imageBounds.Height;
            int x=(int)Math.Round((p.X-_imageBounds.X)*sx), y=(int)Math.Round((p.Y-_imageBounds.Y)*sy);
            // Clamped to the last pixel so rounding at the right or bottom edge cannot produce a
            // coordinate equal to the image size.
            x=Math.Max(0,Math.Min(_image.Width-1,x)); y=Math.Max(0,Math.Min(_image.Height-1,y)); return new Point(x,y);
        }
        private Rectangle ImageToClient(Rectangle r)
        {
            if (_image==null) return Rectangle.Empty; double sx=(double)_imageBounds.Width/_image.Width, sy=(double)_imageBounds.Height/_image.Height;
            // Width and height are at least 1 client pixel so a tiny selection still draws
            // visibly.
            return new Rectangle(_imageBounds.X+(int)Math.Round(r.X*sx),_imageBounds.Y+(int)Math.Round(r.Y*sy),Math.Max(1,(int)Math.Round(r.Width*sx)),Math.Max(1,(int)Math.Round(r.Height*sy)));
        }
        private static Rectangle FitRect(Rectangle bounds, Size image, int padding)
        {
            // Returns an empty rectangle when the padded area or the image has no size; then
            // nothing is drawn and every click maps to no point.
            Rectangle b = Rectangle.Inflate(bounds,-padding,-padding); if (b.Width<=0||b.Height<=0||image.Width<=0||image.Height<=0) return Rectangle.Empty;
            // Uses the smaller axis scale to keep the aspect ratio. Example: client 900x500 with
            // padding 18 gives 864x464; for 1920x1080 the scale is about 0.4296, giving 825x464
            // centred at (37, 18).
            double scale=Math.Min((double)b.Width/image.Width,(double)b.Height/image.Height);
            int w=Math.Max(1,(int)Math.Round(image.Width*scale)), h=Math.Max(1,(int)Math.Round(image.Height*scale));
            return new Rectangle(b.X+(b.Width-w)/2,b.Y+(b.Height-h)/2,w,h);
        }
        /// <summary>
        /// Called on FormClosed; afterwards painting draws only the background and mouse input is
        /// ignored.
        /// </summary>
        public void DisposeImage() { if (_image != null) { _image.Dispose(); _image=null; } }
    }

    internal static class TextPrompt
    {
        public static string Show(IWin32Window owner, string title, string label, string initial)
        {
            using (Form form = new Form { Text=title, StartPosition=FormStartPosition.CenterParent, FormBorderStyle=FormBorderStyle.FixedToolWindow, ShowInTaskbar=false, ClientSize=new Size(400,150), MaximizeBox=false, MinimizeBox=false })
            {
                // Copies the owner's TopMost flag so the prompt is not hidden behind a top-most
                // owner window.
                if (owner is Form ownerForm) form.TopMost = ownerForm.TopMost;
                AppTheme.StyleForm(form);
                Label l = new Label { Text=label, AutoSize=true, Location=new Point(16,18), ForeColor=AppTheme.Muted }; TextBox t = new TextBox { Location=new Point(16,44), Width=366, Text=initial ?? string.Empty, BackColor=AppTheme.Surface3, ForeColor=AppTheme.Text, BorderStyle=BorderStyle.FixedSingle };
                Button ok = new Button { Text="저장", Location=new Point(214,96), Width=80, DialogResult=DialogResult.OK }; AppTheme.StyleButton(ok,true);
                Button cancel = new Button { Text="취소", Location=new Point(302,96), Width=80, DialogResult=DialogResult.Cancel }; AppTheme.StyleButton(cancel,false);
                form.Controls.Add(l); form.Controls.Add(t); form.Controls.Add(ok); form.Controls.Add(cancel); form.AcceptButton=ok; form.CancelButton=cancel;
                AppTheme.ScaleForm(form);
                // Selecting the initial text on show lets typing replace it at once.
                form.Shown += delegate { t.SelectAll(); t.Focus(); };
                // Returns the raw text on OK, which may be empty or only whitespace, and null on
                // cancel or close.
                return form.ShowDialog(owner) == DialogResult.OK ? t.Text : null;
            }
        }
    }

    internal sealed class PresetDeleteForm : Form
    {
        private readonly ListBox _list = new ListBox();
        public PresetDeleteForm(List<Preset> presets)
        {
            Text = "프리셋 삭제"; StartPosition=FormStartPosition.CenterParent; ClientSize=new Size(400,330); FormBorderStyle=FormBorderStyle.FixedToolWindow;
            AppTheme.StyleForm(this);
            _list.Dock=DockStyle.Fill; _list.BackColor=AppTheme.Surface; _list.ForeColor=AppTheme.Text; _list.BorderStyle=BorderStyle.None;
            // Shows names sorted by name; the dialog returns only a name, so presets sharing a
            // name cannot be told apart here.
            foreach (Preset p in presets.OrderBy(x=>x.Name)) _list.Items.Add(p.Name);
            FlowLayoutPanel b = new FlowLayoutPanel { Dock=DockStyle.Bottom, Height=54, FlowDirection=FlowDirection.RightToLeft, Padding=new Padding(8), BackColor=AppTheme.Surface2 };
            Button del = new Button { Text="삭제", Width=84 }; AppTheme.StyleButton(del,false);
            Button cancel = new Button { Text="취소", Width=84, DialogResult=DialogResult.Cancel }; AppTheme.StyleButton(cancel,false);
            // Does nothing until an item is selected; SelectedName stays null when the dialog is
            // cancelled.
            del.Click += delegate { if (_list.SelectedItem == null) return; SelectedName=_list.SelectedItem.ToString(); DialogResult=DialogResult.OK; Close(); };
            b.Controls.Add(del); b.Controls.Add(cancel); Controls.Add(_list); Controls.Add(b); CancelButton=cancel;
            AppTheme.ScaleForm(this);
        }
        public string SelectedName { get; private set; }
    }
}
