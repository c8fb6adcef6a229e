/*
 * Drives MainForm's casting tab on a two-display setup. It lists targets, windows and displays,
 * using an xmessage window as a window source. It casts a display and then a window, changes
 * options while casting, refuses a display cast onto itself, and stops by button, by Esc or when
 * the source closes. It also covers Identify and checks Fit's arithmetic. The constructor shows
 * the form, selects tab 1, sets 5 fps and pumps messages for 300 ms; Dispose kills any xmessage
 * still running.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace ProjectorCast.Tests
{
    public class ScreenCastTests : IDisposable
    {
        readonly MainForm form = new MainForm();
        Process source;

        public ScreenCastTests()
        {
            form.Show();
            Ui.Get<TabControl>(form, "tabs").SelectedIndex = 1;
            // A frame takes Mono about 0.1 s to copy: a slower rate leaves the test's message loop room to return.
            Ui.Get<NumericUpDown>(form, "numFps").Value = 5;
            // The condition never holds, so this just pumps messages for 300 ms to let the form
            // settle.
            Ui.Wait(delegate { return false; }, 300);
        }

        public void Dispose()
        {
            if (source != null && !source.HasExited) source.Kill();
            form.Close();
            form.Dispose();
        }

        string Status { get { return Ui.Get<ToolStripStatusLabel>(form, "status").Text; } }
        ProjectorForm Projector { get { return Ui.Get<ProjectorForm>(form, "projector"); } }
        ListView Sources { get { return Ui.Get<ListView>(form, "list"); } }

        void Click(string button) { Ui.Get<Button>(form, button).PerformClick(); }

        void Select(Predicate<ListViewItem> which)
        {
            foreach (ListViewItem item in Sources.Items) item.Selected = which(item);
        }

        void StartWindowSource(string title)
        {
            // Refresh is clicked on each wait step until the new window appears first in the list,
            // or 5 s pass.
            source = Process.Start("xmessage", "-name " + title + " -title " + title + " hello");
            Assert.True(Ui.Wait(delegate { Click("btnRefresh"); return Sources.Items.Count > 0 && Sources.Items[0].Text == title; }, 5000));
        }

        [Fact]
        public void ListsTargetsWindowsAndDisplays()
        {
            MonitorInfo target = (MonitorInfo)Ui.Get<ComboBox>(form, "cmbTarget").SelectedItem;
            // The default target is the non-primary display.
            Assert.False(target.IsPrimary);
            Assert.StartsWith("Display 2", target.ToString());

            StartWindowSource("castme");
            Assert.Equal("xmessage", Sources.Items[0].SubItems[1].Text);
            // MainForm's own window is never offered as a source.
            foreach (ListViewItem item in Sources.Items) Assert.NotEqual(form.Text, item.Text);

            Ui.Get<RadioButton>(form, "rbDesktop").Checked = true;
            Assert.Equal(new[] { "Display 1 (primary)", "Display 2" }, new[] { Sources.Items[0].Text, Sources.Items[1].Text });
            Assert.Equal("1280×800", Sources.Items[0].SubItems[1].Text);
        }

        [Fact]
        public void CastsWindowUntilTheSourceCloses()
        {
            Ui.Get<RadioButton>(form, "rbDesktop").Checked = true;
            Click("btnStart");
            ProjectorForm screen = Assert.IsType<ScreenProjector>(Projector);

            // Switch source while casting: the window's cast takes the display's place.
            Ui.Get<RadioButton>(form, "rbWindow").Checked = true;
            StartWindowSource("castwin");
            Select(delegate(ListViewItem i) { return i.Text == "castwin"; });
            Click("btnStart");
            // Starting while a cast runs replaces the projector, and the old one is disposed.
            Assert.IsType<WindowProjector>(Projector);
            Assert.True(screen.IsDisposed);
            Assert.Equal(Screen.AllScreens[1].Bounds, Projector.Bounds);
            Assert.Equal("● Casting: castwin  →  Display 2", Status);

            Ui.Get<CheckBox>(form, "chkClientOnly").Checked = true;
            Assert.True(((WindowProjector)Projector).ClientOnly);

            source.Kill();
            // Killing xmessage makes the next 500 ms Watch tick raise SourceLost, after which
            // MainForm drops its projector.
            Assert.True(Ui.Wait(delegate { return Projector == null; }, 3000));
            Assert.Equal("The source window was closed, so casting stopped.", Status);
        }

        [Fact]
        public void CastsDisplayWithLiveOptionsAndStops()
        {
            Ui.Get<RadioButton>(form, "rbDesktop").Checked = true;
            ComboBox target = Ui.Get<ComboBox>(form, "cmbTarget");
            target.SelectedIndex = 0;  // the primary display: a warning, and Cancel casts nothing
            Select(delegate(ListViewItem i) { return !((MonitorInfo)i.Tag).IsPrimary; });
            Ui.Answer(DialogResult.Cancel);
            Click("btnStart");
            Assert.Null(Projector);

            target.SelectedIndex = 1;
            Select(delegate(ListViewItem i) { return ((MonitorInfo)i.Tag).IsPrimary; });
            Click("btnStart");
            ScreenProjector p = Assert.IsType<ScreenProjector>(Projector);
            // The status ends in " fps" once the measured rate has been reported.
            Assert.True(Ui.Wait(delegate { return Status.EndsWith(" fps"); }, 4000));

            Ui.Get<NumericUpDown>(form, "numFps").Value = 6;
            Ui.Get<CheckBox>(form, "chkCursor").Checked = false;
            Ui.Get<CheckBox>(form, "chkAspect").Checked = false;
            // All three changes reach the running projector without restarting it.
            Assert.Equal(6, p.Fps);
            Assert.False(p.ShowCursor);
            Assert.False(p.KeepAspect);

            // Switch source: display 2 onto itself is refused and the cast goes on.
            Select(delegate(ListViewItem i) { return !((MonitorInfo)i.Tag).IsPrimary; });
            // OK answers the refusal, and the same projector keeps running.
            Ui.Answer(DialogResult.OK);
            Click("btnStart");
            Assert.Same(p, Projector);

            Click("btnStop");
            Assert.Null(Projector);
            Assert.True(p.IsDisposed);
            Assert.Equal("Casting stopped.", Status);
        }

        [Fact]
        public void EscOnTheCastStopsIt()
        {
            Ui.Get<RadioButton>(form, "rbDesktop").Checked = true;
            Click("btnStart");
            ProjectorForm p = Projector;
            // Raises KeyDown through the protected OnKeyDown, as if Esc were pressed on the cast.
            p.GetType().GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(p, new object[] { new KeyEventArgs(Keys.Escape) });
            Assert.True(Ui.Wait(delegate { return Projector == null; }, 2000));
            Assert.Equal("Casting stopped.", Status);
        }

        [Fact]
        public void IdentifyShowsEachDisplayThenCloses()
        {
            Click("btnIdentify");
            int shown = 0;
            foreach (Form f in Application.OpenForms) if (f is IdentifyForm) shown++;
            // One IdentifyForm per display; with two displays, two are shown, and they close by
            // themselves within 5 s.
            Assert.Equal(2, shown);
            Assert.True(Ui.Wait(delegate
            {
                foreach (Form f in Application.OpenForms) if (f is IdentifyForm) return false;
                return true;
            }, 5000));
        }

        [Fact]
        public void WirelessAndExtendModeRunTheirCode()
        {
            Click("btnWireless");
            Assert.StartsWith("Opened the wireless cast panel.", Status);
            Click("btnExtend");
            Click("btnDisplaySettings");
        }

        [Fact]
        public void FitKeepsAspectCentred()
        {
            Rectangle screen = new Rectangle(100, 0, 1024, 768);
            Assert.Equal(new Rectangle(100, 96, 1024, 576), ProjectorForm.Fit(new Size(1920, 1080), screen, true));
            // For a 500×500 source, the scale is min(2.048, 1.536) = 1.536, giving 768×768. The
            // left offset is 100 + (1024−768)/2 = 228.
            Assert.Equal(new Rectangle(228, 0, 768, 768), ProjectorForm.Fit(new Size(500, 500), screen, true));
            Assert.Equal(screen, ProjectorForm.Fit(new Size(1920, 1080), screen, false));
        }
    }
}
