/*
 * Fills a chosen monitor with a borderless, top-most black form that shows a source picture.
 * ProjectorForm holds the target, the source name and the aspect flag. Changing KeepAspect calls
 * the virtual UpdatePicture, which each subclass overrides to redraw its own way. WindowProjector
 * registers a DWM thumbnail of another window once the form is shown, then polls that window every
 * 500 ms: it raises SourceLost when the window is gone and refits the thumbnail when the window's
 * size changes. ScreenProjector copies a screen rectangle into a bitmap on a timer, measures the
 * real frame rate and paints the bitmap through Fit.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ProjectorCast
{
    /// <summary>The borderless, top-most black window that fills the projector's display. Esc closes it.</summary>
    internal class ProjectorForm : Form
    {
        public readonly MonitorInfo Target;
        public readonly string SourceName;
        /// <summary>
        /// Subscribers learn that the source is gone; in this document only WindowProjector raises
        /// it, through RaiseSourceLost.
        /// </summary>
        public event EventHandler SourceLost;
        bool keepAspect;

        /// <summary>
        /// Only subclasses construct this. A Manual start position together with the monitor's full
        /// Bounds makes the form cover that whole display rather than letting Windows choose where
        /// it goes.
        /// </summary>
        protected ProjectorForm(MonitorInfo target, string sourceName, bool keepAspect)
        {
            Target = target;
            SourceName = sourceName;
            this.keepAspect = keepAspect;
            Text = sourceName;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = target.Screen.Bounds;
            BackColor = Color.Black;
            TopMost = true;
            ShowInTaskbar = false;
            // KeyDown reaches this handler only while the projector form has focus; closing the
            // form runs each subclass's OnFormClosed cleanup.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
        }

        public bool KeepAspect
        {
            get { return keepAspect; }
            // The setter applies the change at once. The base version only invalidates the form,
            // while WindowProjector pushes new thumbnail properties to DWM.
            set { keepAspect = value; UpdatePicture(); }
        }

        protected virtual void UpdatePicture() { Invalidate(); }

        protected void RaiseSourceLost()
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null call.
            EventHandler h = SourceLost;
            if (h != null) h(this, EventArgs.Empty);
        }

        /// <summary>Where a picture of the source size goes in dest: centred and scaled to fit when keepAspect, else all of dest.</summary>
        public static Rectangle Fit(Size source, Rectangle dest, bool keepAspect)
        {
            // Returns dest unchanged when aspect is off or the source has no positive size, which
            // also avoids dividing by zero.
            if (!keepAspect || source.Width <= 0 || source.Height <= 0) return dest;
            // The smaller of the two ratios makes both sides fit. For a 1920×1080 source in
            // 1024×768, the ratios are 0.533 and 0.711, so the scale is 0.533, giving 1024×576.
            double scale = Math.Min((double)dest.Width / source.Width, (double)dest.Height / source.Height);
            int w = (int)Math.Round(source.Width * scale), h = (int)Math.Round(source.Height * scale);
            // The leftover space is halved with integer division, so the picture is centred. With
            // 768−576 = 192 left over, the top offset is 96; an odd leftover puts the extra pixel
            // on the right or bottom.
            return new Rectangle(dest.X + (dest.Width - w) / 2, dest.Y + (dest.Height - h) / 2, w, h);
        }
    }

    /// <summary>Shows one app window live through a DWM thumbnail.</summary>
    internal class WindowProjector : ProjectorForm
    {
        /// <summary>
        /// Handle of the window being shown; this form reads it but never closes it.
        /// </summary>
        readonly IntPtr source;
        readonly Timer watch = new Timer { Interval = 500 };
        /// <summary>
        /// Stays zero until registration succeeds and is reset to zero after unregistering;
        /// UpdatePicture and Watch do nothing with the thumbnail while it is zero.
        /// </summary>
        IntPtr thumb;
        /// <summary>
        /// The last size given to Fit; Watch compares DWM's current size against it to decide
        /// whether to refit.
        /// </summary>
        Size sourceSize;
        bool clientOnly;
        /// <summary>
        /// Refreshed on every 500 ms tick while the source exists.
        /// </summary>
        public bool SourceMinimized;

        public WindowProjector(MonitorInfo target, IntPtr hwnd, string sourceName, bool keepAspect, bool clientOnly)
            : base(target, sourceName, keepAspect)
        {
            source = hwnd;
            this.clientOnly = clientOnly;
            watch.Tick += delegate { Watch(); };
        }

        public bool ClientOnly
        {
            get { return clientOnly; }
            set { clientOnly = value; UpdatePicture(); }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Registration needs this form's window handle, so it waits for OnShown; a result of 0
            // (S_OK) means success. The timer starts even when registration fails, so a closed
            // source is still noticed.
            if (Native.DwmRegisterThumbnail(Handle, source, out thumb) == 0) UpdatePicture();
            watch.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            watch.Stop();
            // Unregistering once and zeroing the handle keeps any later UpdatePicture from
            // touching a released thumbnail.
            if (thumb != IntPtr.Zero) { Native.DwmUnregisterThumbnail(thumb); thumb = IntPtr.Zero; }
            base.OnFormClosed(e);
        }

        void Watch()
        {
            // The timer is stopped before the event is raised, so SourceLost fires only once even
            // if handlers are slow.
            if (!Native.IsWindow(source)) { watch.Stop(); RaiseSourceLost(); return; }
            SourceMinimized = Native.IsIconic(source);
            Native.SIZE size;
            // DWM is queried here only to detect a change; UpdatePicture queries again and stores
            // the new size.
            if (thumb != IntPtr.Zero && Native.DwmQueryThumbnailSourceSize(thumb, out size) == 0
                && (size.cx != sourceSize.Width || size.cy != sourceSize.Height)) UpdatePicture();
        }

        protected override void UpdatePicture()
        {
            if (thumb == IntPtr.Zero) return;
            Native.SIZE size;
            Native.DwmQueryThumbnailSourceSize(thumb, out size);
            sourceSize = new Size(size.cx, size.cy);
            // The destination rectangle is in this form's client coordinates, which is what DWM
            // expects for a thumbnail's destination.
            Rectangle r = Fit(sourceSize, ClientRectangle, KeepAspect);
            Native.DWM_THUMBNAIL_PROPERTIES p = new Native.DWM_THUMBNAIL_PROPERTIES();
            // DWM reads only the struct fields named in these flags. fSourceClientAreaOnly set to
            // true drops the source window's frame and title bar.
            p.dwFlags = Native.DWM_TNP_RECTDESTINATION | Native.DWM_TNP_VISIBLE | Native.DWM_TNP_SOURCECLIENTAREAONLY;
            p.rcDestination = new Native.RECT { Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom };
            p.fVisible = true;
            p.fSourceClientAreaOnly = clientOnly;
            Native.DwmUpdateThumbnailProperties(thumb, ref p);
        }
    }

    /// <summary>Shows a whole display, copied from the screen Fps times a second.</summary>
    internal class ScreenProjector : ProjectorForm
    {
        /// <summary>
        /// The copied area in screen coordinates; it is fixed for the form's whole life.
        /// </summary>
        readonly Rectangle sourceBounds;
        readonly Timer timer = new Timer();
        /// <summary>
        /// Sized once to the source and reused for every frame; both capture and paint go through
        /// this one bitmap.
        /// </summary>
        readonly Bitmap frame;
        /// <summary>
        /// fps is the requested rate; frames counts captures since countSince, and the count is
        /// reset about once a second.
        /// </summary>
        int fps, frames;
        DateTime countSince = DateTime.Now;
        public bool ShowCursor;
        public double ActualFps { get; private set; }

        public ScreenProjector(MonitorInfo target, Rectangle sourceBounds, string sourceName, bool keepAspect, bool showCursor, int fps)
            : base(target, sourceName, keepAspect)
        {
            this.sourceBounds = sourceBounds;
            ShowCursor = showCursor;
            // Setting Fps here sets the timer interval before OnShown starts the timer.
            Fps = fps;
            frame = new Bitmap(sourceBounds.Width, sourceBounds.Height);
            // Double buffering with all painting done in WM_PAINT keeps the picture from
            // flickering when it is redrawn several times a second.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            timer.Tick += delegate { CaptureFrame(); };
        }

        public int Fps
        {
            get { return fps; }
            // The interval is 1000 / fps milliseconds, and never less than 1. For example, 5 fps
            // gives 200 ms, 30 fps gives 33 ms, and anything above 1000 fps gives 0, which is
            // raised to 1.
            set { fps = value; timer.Interval = Math.Max(1, 1000 / value); }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            timer.Stop();
            // The timer is stopped first, so no tick can draw into the bitmap after it is
            // disposed.
            frame.Dispose();
            base.OnFormClosed(e);
        }

        void CaptureFrame()
        {
            using (Graphics g = Graphics.FromImage(frame))
            {
                try { g.CopyFromScreen(sourceBounds.Location, Point.Empty, sourceBounds.Size); }
                catch (Win32Exception) { return; }     // 锁屏或安全桌面时截不到屏：保留上一帧，解锁后接着截
                // Cursor.Position is in screen coordinates, so the drawn arrow is shifted by the
                // source origin and the hotspot. For a source at (1280,0), a pointer at (1300,50)
                // and a (0,0) hotspot, the arrow is drawn at (20,50). The shape drawn is always
                // the default arrow.
                Point p = Cursor.Position;
                if (ShowCursor && sourceBounds.Contains(p))
                {
                    Cursor c = Cursors.Default;
                    c.Draw(g, new Rectangle(new Point(p.X - sourceBounds.X - c.HotSpot.X, p.Y - sourceBounds.Y - c.HotSpot.Y), c.Size));
                }
            }
            // A failed capture returns before this point, so it is neither counted nor repainted.
            // For example, 5 frames over 1.02 s gives an ActualFps of about 4.9.
            frames++;
            double seconds = (DateTime.Now - countSince).TotalSeconds;
            if (seconds >= 1) { ActualFps = frames / seconds; frames = 0; countSince = DateTime.Now; }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clearing to black fills the bars left around the Fit rectangle when aspect is kept.
            e.Graphics.Clear(Color.Black);
            e.Graphics.DrawImage(frame, Fit(frame.Size, ClientRectangle, KeepAspect));
        }
    }
}
