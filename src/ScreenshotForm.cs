/*
 * Captures the screen the owner form is on and shows it in a modal preview. JPEG bytes are
 * returned only when the user presses the attach button; a failed capture or any other close
 * yields null. The owner is made fully transparent during capture so it stays out of the image.
 * The preview only borrows the bitmap, which CaptureAndConfirm disposes after encoding.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GalteZa {
    /// <summary>
    /// عکس از صفحه: اجازهٔ کاربر و پیش‌نمایش.
    /// </summary>
    public class ScreenshotForm : Form {
        readonly Bitmap _shot;
        private ScreenshotForm(Bitmap shot) { _shot = shot;
            Text = "عکس صفحه — پیش از ارسال ببینید";
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(900, 620); MinimumSize = new Size(560, 400);
            Font = AppFont.Get(10f);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // Starts topmost so the preview opens above other windows, then drops that once shown
            // so it does not stay over everything.
            TopMost = true; Shown += (s, e) => { TopMost = false; Activate(); };
            Theme.Apply(this);
            var pic = new PictureBox { Dock = DockStyle.Fill, Image = _shot, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(30,30,30) };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(12,10,12,8), FlowDirection = FlowDirection.RightToLeft, BackColor = Theme.HeadTint };
            // Setting DialogResult on each button makes it close the modal form with that result,
            // and AcceptButton and CancelButton below tie Enter and Esc to them.
            var attach = Theme.Primary("ضمیمه کن", 10f, new Size(120,34)); attach.DialogResult = DialogResult.OK;
            var cancel = Theme.Secondary("انصراف", 10f, new Size(100,34)); cancel.DialogResult = DialogResult.Cancel;
            var hint = new Label { Text = "این تصویر فقط پس از تأیید شما به تیکت ضمیمه می‌شود.", AutoSize = true, Margin = new Padding(16, 9, 0, 0), ForeColor = Theme.Ink2 };
            panel.Controls.AddRange(new Control[] { attach, cancel, hint });
            Controls.Add(pic); Controls.Add(panel);
            AcceptButton = attach; CancelButton = cancel;
        }

        /// <summary>عکس از صفحه‌نمایشِ فرم بگیرد؛ خودِ فرم در عکس نمی‌آید.</summary>
        public static byte[] CaptureAndConfirm(Form owner) {
            Screen scr = Screen.FromControl(owner);
            bool wasVis = owner.Visible;
            double opa = owner.Opacity;
            Bitmap shot = null;
            try {
                // DoEvents and the pause give the owner time to repaint as transparent before
                // pixels are copied; without them the form may still show in the capture.
                owner.Opacity = 0.0; Application.DoEvents(); System.Threading.Thread.Sleep(220);
                var b = scr.Bounds;
                shot = new Bitmap(b.Width, b.Height, PixelFormat.Format24bppRgb);
                // Bounds are in virtual-screen coordinates, so a monitor with a negative Left is
                // still copied to the bitmap's own origin.
                using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(b.Left, b.Top, 0, 0, b.Size, CopyPixelOperation.SourceCopy);
            } catch { shot?.Dispose(); shot = null; }
            finally { owner.Opacity = opa; if (wasVis) owner.Activate(); }
            // By now the finally has restored opacity, and it reactivates the owner only if it was
            // visible before; a capture that threw was already disposed and is null here.
            if (shot == null) return null;
            using (shot) {
                using (var sf = new ScreenshotForm(shot)) {
                    // اجازه و پیش‌نمایش همیشه. تصویر تا پیش از تأیید با هیچ تیکتی فرستاده نمی‌شود.
                    if (sf.ShowDialog(owner) != DialogResult.OK) return null;
                    return ToJpeg(shot, 1920, 82L);
                }
            }
        }

        static byte[] ToJpeg(Bitmap src, int maxW, long quality) {
            Bitmap bmp = src;
            if (src.Width > maxW) {
                // Keeps the aspect ratio: a 2560x1440 capture becomes 1920x1080, and images no
                // wider than maxW are encoded at their own size.
                int h = (int)Math.Round(src.Height * (maxW / (double)src.Width));
                bmp = new Bitmap(maxW, h);
                using (var g = Graphics.FromImage(bmp)) {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, maxW, h);
                }
            }
            // The finally disposes only a resized copy; the source bitmap remains the caller's to
            // dispose.
            try {
                var enc = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                using (var ep = new EncoderParameters(1)) {
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                    using (var ms = new MemoryStream()) { bmp.Save(ms, enc, ep); return ms.ToArray(); }
                }
            } finally { if (!ReferenceEquals(bmp, src)) bmp.Dispose(); }
        }
    }
}
