/*
 * A borderless, non-activating, topmost window that shows a DWM thumbnail of part of another
 * window. Attach registers the thumbnail on this form's handle and fits it to the client area
 * through SideSourceGeometry. Detach, which also runs when the form closes, unregisters it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HuntMultiView
{
    // 원본 창의 일부를 DWM 썸네일로 비추는 보이지 않는 보조 창.
    sealed class HuntProbeForm : Form
    {
        const int WS_EX_NOACTIVATE = 0x08000000;
        const int WS_EX_TOOLWINDOW = 0x00000080;
        const int WS_EX_TOPMOST = 0x00000008;

        IntPtr _thumb;

        public HuntProbeForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black;
            TopMost = true;
            Text = "HuntMultiView reader";
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // These extended styles prevent activation on click, keep the window out of the
                // taskbar and Alt+Tab, and keep it on top; they apply when the window is created.
                cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST;
                return cp;
            }
        }

        public bool Attach(IntPtr source, SideSourceFrame frame, Rectangle sourceRegion)
        {
            Detach();
            // DWM calls return an HRESULT, with 0 meaning success. A failed registration leaves no
            // thumbnail handle behind.
            if (NativeMethods.DwmRegisterThumbnail(Handle, source, out _thumb) != 0 || _thumb == IntPtr.Zero)
            {
                _thumb = IntPtr.Zero;
                return false;
            }
            // The destination is the client area at this moment. Resizing the form later does not
            // move the thumbnail until Attach runs again.
            NativeMethods.DWM_THUMBNAIL_PROPERTIES props = SideSourceGeometry.Properties(frame, sourceRegion, new Rectangle(Point.Empty, ClientSize));
            return NativeMethods.DwmUpdateThumbnailProperties(_thumb, ref props) == 0;
        }

        public void Detach()
        {
            if (_thumb != IntPtr.Zero)
            {
                NativeMethods.DwmUnregisterThumbnail(_thumb);
                _thumb = IntPtr.Zero;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Detach();
            base.OnFormClosed(e);
        }
    }
}
