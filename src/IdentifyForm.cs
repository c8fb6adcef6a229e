/*
 * Shows a borderless, topmost blue panel centred on one monitor with its number in large type and
 * its Title beneath, closing after three seconds or on a click.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ProjectorCast
{
    /// <summary>A few seconds of "1  Display 1: …" in large type on one display.</summary>
    internal class IdentifyForm : Form
    {
        readonly Timer closeTimer = new Timer { Interval = 3000 };

        public IdentifyForm(MonitorInfo monitor)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.FromArgb(0, 95, 184);
            Rectangle b = monitor.Screen.Bounds;
            Size = new Size(Math.Min(b.Width, 640), 240);
            // Centred within that screen's bounds: for bounds at X 1920, Y 0, 1280×1024 the panel
            // is 640×240 and sits at (2240, 392).
            Location = new Point(b.X + (b.Width - Width) / 2, b.Y + (b.Height - Height) / 2);

            Label number = new Label { Text = monitor.Number.ToString(), Dock = DockStyle.Fill, ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter, Font = new Font(L.FontName, 72F, FontStyle.Bold) };
            Label title = new Label { Text = monitor.Title, Dock = DockStyle.Bottom, Height = 56, ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter, Font = new Font(L.FontName, 16F), AutoEllipsis = true };
            // Docking lays out the last-added control first, so title takes the bottom 56 pixels
            // and number fills what is left.
            Controls.Add(number);
            Controls.Add(title);

            number.Click += delegate { Close(); };
            title.Click += delegate { Close(); };
            closeTimer.Tick += delegate { Close(); };
            closeTimer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            closeTimer.Dispose();
            base.OnFormClosed(e);
        }
    }
}
