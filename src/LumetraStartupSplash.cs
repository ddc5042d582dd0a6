/*
 * Shows a borderless, top-most startup image on its own STA thread with its own message loop, so
 * it can appear while the main thread is still loading. Start blocks until the window is up or the
 * thread has given up, then returns the session. Complete keeps the image for a second and then
 * fades it over 300 ms before closing; Stop and Dispose close it at once. Both paths go through
 * CloseSplash, which acts only on the first call and reads the shared window and loop references
 * under a lock.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    /// <summary>
    /// Native startup image that opens immediately. Top-most layered window: no visible chrome.
    /// </summary>
    internal sealed class LumetraStartupSplash : IDisposable
    {
        /// <summary>
        /// Guards splash, context and stopped, which the splash thread writes and whichever thread
        /// closes the splash reads.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Set once the window is shown, and again in Run's finally, so Start never waits forever
        /// when the image is missing or window creation fails.
        /// </summary>
        private readonly ManualResetEventSlim shown = new ManualResetEventSlim(false);
        private Form splash;
        private ApplicationContext context;
        private bool stopped;

        internal static LumetraStartupSplash Start()
        {
            var session = new LumetraStartupSplash();
            var thread = new Thread(session.Run) { IsBackground = true, Name = "Lumetra startup image" };
            // Windows Forms windows need a single-threaded apartment thread. IsBackground lets the
            // process exit even if this loop is still running.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            session.shown.Wait();
            return session;
        }

        private void Run()
        {
            try
            {
                string imagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Properties", "Lumetra_loading.png");
                // With no image file there is no splash; the finally block still releases Start,
                // and later closes find null references.
                if (!File.Exists(imagePath)) return;
                using (SplashImageForm window = new SplashImageForm(imagePath))
                {
                    // The window is the loop's main form, so under Mono closing it ends this
                    // thread's loop and not the main form's.
                    var loop = new ApplicationContext(window);
                    window.FormClosed += (s, e) => loop.ExitThread();
                    // Reading Handle creates the window on this thread now, so BeginInvoke from
                    // other threads has a handle to post to.
                    IntPtr handle = window.Handle;
                    lock (gate)
                    {
                        // If a close already ran, the window is disposed by the using block
                        // without ever being shown.
                        if (stopped) return;
                        splash = window;
                        context = loop;
                    }
                    window.Show();
                    shown.Set();
                    // Blocks this thread until ExitThread is called, either by CloseSplash or by
                    // the FormClosed handler.
                    Application.Run(loop);
                    lock (gate)
                    {
                        splash = null;
                        context = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so startup continues without a splash.
                LumetraLog.WriteException("startup.splash.failed", ex, null);
            }
            finally
            {
                shown.Set();
            }
        }

        /// <summary>Fade out, close the splash, then run <paramref name="afterClose"/> (on splash invoke thread).</summary>
        internal void Complete(Action afterClose = null)
        {
            CloseSplash(afterClose, fade: true);
        }

        internal void Stop()
        {
            CloseSplash(null, fade: false);
        }

        private void CloseSplash(Action afterClose, bool fade)
        {
            Form window;
            ApplicationContext loop;
            lock (gate)
            {
                // Only the first close does anything; later calls return without running their
                // afterClose.
                if (stopped)
                {
                    return;
                }
                stopped = true;
                window = splash;
                loop = context;
            }
            // If the splash never appeared, afterClose runs at once on the calling thread.
            if (window == null || loop == null)
            {
                afterClose?.Invoke();
                return;
            }
            try
            {
                // The work is posted to the splash thread, which owns the window and the timer
                // created below.
                window.BeginInvoke(new Action(() =>
                {
                    Action close = () =>
                    {
                        if (!window.IsDisposed)
                        {
                            window.Close();
                        }
                        loop.ExitThread();
                        afterClose?.Invoke();
                    };

                    if (!fade || !window.Visible)
                    {
                        close();
                        return;
                    }

                    // For the first 1000 ms after this point the image stays opaque. Over the next
                    // 300 ms alpha falls linearly: at 1150 ms, remaining is 0.5 and alpha is 127.
                    // After 1300 ms the timer stops and the window closes.
                    DateTime readyAt = DateTime.UtcNow;
                    var timer = new System.Windows.Forms.Timer { Interval = 25 };
                    timer.Tick += (s, e) =>
                    {
                        double elapsed = (DateTime.UtcNow - readyAt).TotalMilliseconds;
                        if (elapsed <= 1000)
                        {
                            return;
                        }
                        double remaining = 1.0 - (elapsed - 1000) / 300.0;
                        if (remaining > 0.0)
                        {
                            ((SplashImageForm)window).SetAlpha((byte)(remaining * 255));
                        }
                        else
                        {
                            timer.Stop();
                            timer.Dispose();
                            close();
                        }
                    };
                    timer.Start();
                }));
            }
            catch (InvalidOperationException)
            {
                // If the window's handle is gone, afterClose still runs, here on the calling
                // thread.
                afterClose?.Invoke();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// A layered window that pushes a pre-rendered bitmap with UpdateLayeredWindow instead of
        /// painting normally, so the image's transparency and a constant fade alpha both take
        /// effect.
        /// </summary>
        private sealed class SplashImageForm : Form
        {
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            private struct BlendFunction
            {
                public byte BlendOp;
                public byte BlendFlags;
                public byte SourceConstantAlpha;
                public byte AlphaFormat;
            }

            [DllImport("user32.dll", SetLastError = true)]
            private static extern bool UpdateLayeredWindow(IntPtr window, IntPtr destinationDc, ref Point destination, ref Size size, IntPtr sourceDc, ref Point source, int colorKey, ref BlendFunction blend, int flags);

            [DllImport("user32.dll")]
            private static extern IntPtr GetDC(IntPtr window);

            [DllImport("user32.dll")]
            private static extern int ReleaseDC(IntPtr window, IntPtr dc);

            [DllImport("gdi32.dll")]
            private static extern IntPtr CreateCompatibleDC(IntPtr dc);

            [DllImport("gdi32.dll")]
            private static extern bool DeleteDC(IntPtr dc);

            [DllImport("gdi32.dll")]
            private static extern IntPtr SelectObject(IntPtr dc, IntPtr bitmap);

            [DllImport("gdi32.dll")]
            private static extern bool DeleteObject(IntPtr bitmap);

            private readonly Bitmap image;
            private Bitmap scaledImage;
            private byte alpha = 255;

            internal SplashImageForm(string path)
            {
                // The loaded bitmap is copied and the file-backed one disposed, so the kept image
                // does not hold the file open.
                using (var source = new Bitmap(path))
                {
                    image = new Bitmap(source);
                }
                Text = "Lumetra loading";
                // Top-most layered splash: no chrome, no window art.
                AutoScaleMode = AutoScaleMode.None;
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                TopMost = true;
                // A fixed 720x361 client in device pixels; AutoScaleMode None keeps Windows Forms
                // from rescaling it.
                ClientSize = new Size(720, 361);
                Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
                // The window is centred on the work area of the monitor under the mouse pointer.
                Location = new Point(work.Left + (work.Width - Width) / 2, work.Top + (work.Height - Height) / 2);

                // Pre-render the card into a premultiplied ARGB bitmap at the exact
                // client size. DrawImage keeps the rounded corners transparent.
                scaledImage = new Bitmap(ClientSize.Width, ClientSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(scaledImage))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(image, ClientRectangle);
                }
            }

            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams parameters = base.CreateParams;
                    parameters.ExStyle |= 0x00080000; // WS_EX_LAYERED
                    return parameters;
                }
            }

            protected override void OnShown(EventArgs e)
            {
                base.OnShown(e);
                SetAlpha(255);
            }

            internal void SetAlpha(byte value)
            {
                alpha = value;
                // Each call builds a fresh GDI bitmap from the pre-rendered image, selects it into
                // a memory DC compatible with the screen, and pushes it at the current location
                // and client size with the stored alpha.
                IntPtr screenDc = GetDC(IntPtr.Zero);
                IntPtr memoryDc = CreateCompatibleDC(screenDc);
                IntPtr bitmap = scaledImage.GetHbitmap(Color.FromArgb(0));
                IntPtr oldBitmap = SelectObject(memoryDc, bitmap);
                try
                {
                    var source = new Point(0, 0);
                    var destination = Location;
                    var size = ClientSize;
                    var blend = new BlendFunction { BlendOp = 0, BlendFlags = 0, SourceConstantAlpha = alpha, AlphaFormat = 1 };
                    // A failed update throws with the Win32 error code; the finally block still
                    // frees the device contexts and the bitmap.
                    if (!UpdateLayeredWindow(Handle, screenDc, ref destination, ref size, memoryDc, ref source, 0, ref blend, 0x00000002))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally
                {
                    // The original bitmap is selected back before the GDI bitmap is deleted, and
                    // the handles are released in the reverse order of their creation.
                    SelectObject(memoryDc, oldBitmap);
                    DeleteObject(bitmap);
                    DeleteDC(memoryDc);
                    ReleaseDC(IntPtr.Zero, screenDc);
                }
            }

            protected override void Dispose(bool disposing)
            {
                // Both bitmaps are freed only on explicit disposal, which the using block in Run
                // provides.
                if (disposing)
                {
                    scaledImage.Dispose();
                    image.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
