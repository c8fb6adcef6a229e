using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using ProjectorCast.Stubs;
using Xunit;

namespace ProjectorCast.Tests {
    // DlnaPanel hosted in a form, driven against stand-in projectors on loopback; dialogs are answered by a timer.
    public class DlnaTests : IDisposable {
        /// <summary>
        /// One folder shared by every test, so the language file written once stays in place for
        /// all of them.
        /// </summary>
        static readonly string config = Path.Combine(Path.GetTempPath(), "pc-dlna-tests");

        static DlnaTests() {
            // These are set in the static constructor so they are in place before any panel reads
            // them.
            Environment.SetEnvironmentVariable("PROJECTORCAST_SSDP_ADDRESS", "127.0.0.1");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);  // ApplicationData under Mono
            Directory.CreateDirectory(Path.Combine(config, "ProjectorCast"));
            // With English chosen, the status and dialog titles match the English strings asserted
            // below.
            File.WriteAllText(Path.Combine(config, "ProjectorCast", "language.txt"), "en");
        }

        readonly Form form = new Form();
        readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 };
        readonly List<string> dialogs = new List<string>();   // titles of the dialogs answered
        readonly List<DlnaRenderer> renderers = new List<DlnaRenderer>();
        readonly string dir = Path.Combine(Path.GetTempPath(), "pc-dlna-" + Guid.NewGuid().ToString("N"));
        DlnaPanel panel;
        string status = "", answer;  // typed into the next input box

        public DlnaTests() {
            // Removing the remembered device gives each test a clean start; the restart test
            // depends on the panel writing this file again.
            File.Delete(Path.Combine(config, "ProjectorCast", "last_device.txt"));
            Directory.CreateDirectory(dir);
            NewPanel();
            form.Show();
            closer.Tick += delegate {
                // OpenForms is copied first because answering a dialog closes it, which changes
                // the collection during the loop.
                foreach (Form f in new ArrayList(Application.OpenForms)) {
                    // The host form, modeless forms and dialogs already answered are skipped, so
                    // each dialog is recorded once.
                    if (f == form || !f.Modal || f.DialogResult != DialogResult.None) continue;
                    dialogs.Add(f.Text);
                    foreach (Control c in f.Controls) if (c is TextBox) c.Text = answer;
                    // Forms with an AcceptButton get OK and other forms get No, so a prompt takes
                    // the typed text and any yes/no question is declined.
                    f.DialogResult = f.AcceptButton != null ? DialogResult.OK : DialogResult.No;
                }
            };
            closer.Start();
        }

        public void Dispose() {
            closer.Stop();
            panel.Shutdown();
            form.Dispose();
            foreach (DlnaRenderer r in renderers) r.Stop();
            Directory.Delete(dir, true);
        }

        void NewPanel() {
            // Simulates a restart: the old panel is shut down and removed, and the new one reads
            // the saved settings again.
            if (panel != null) { panel.Shutdown(); form.Controls.Remove(panel); }
            panel = new DlnaPanel(delegate(string s) { status = s; });
            form.Controls.Add(panel);
        }

        /// <summary>
        /// The seconds value is the media length the renderer reports; for example, Found(3) later
        /// shows up as a seek bar maximum of 3.
        /// </summary>
        DlnaRenderer Renderer(string name, int seconds, string address) {
            DlnaRenderer r = new DlnaRenderer(name, seconds, address);
            r.Start();
            renderers.Add(r);
            return r;
        }

        /// <summary>
        /// The renderer is started before the panel searches, so discovery can see it; the method
        /// returns once the status reports one device.
        /// </summary>
        DlnaRenderer Found(int seconds) {
            DlnaRenderer r = Renderer("Living room", seconds, "127.0.0.1");
            panel.Start();
            WaitStatus("Found 1 ");
            return r;
        }

        /// <summary>
        /// Lookup is by private field name, so renaming a DlnaPanel field breaks these tests only
        /// at run time, as a null FieldInfo.
        /// </summary>
        T Get<T>(string field) { return (T)Field(field).GetValue(panel); }
        static FieldInfo Field(string name) { return typeof(DlnaPanel).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance); }
        void Click(string button) { Get<Button>(button).PerformClick(); }
        static void Raise(Control c, string method, EventArgs e) {
            c.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }
        void ListEvent(string method, EventArgs e) { Raise(Get<ListView>("list"), method, e); }

        /// <summary>
        /// CallerLineNumber puts the calling line into the failure message. The loop pumps messages
        /// every 20 ms, so the dialog timer and the panel's callbacks run on this thread.
        /// </summary>
        void Until(Func<bool> done, [CallerLineNumber] int line = 0) {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!done()) {
            Assert.True(DateTime.Now < end, "timed out at line " + line + "; status: " + status);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        void WaitStatus(string start, [CallerLineNumber] int line = 0) { Until(delegate { return status.StartsWith(start); }, line); }

        string MakeFile(string name, string text) {
            string p = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            return p;
        }

        void Drop(params string[] paths) {
            // Invokes the list's protected OnDragDrop with a FileDrop data object, the same shape
            // a drop from a file manager carries.
            ListEvent("OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        }

        void Select(int i) {
            ListView list = Get<ListView>("list");
            list.SelectedItems.Clear();
            list.Items[i].Selected = true;
        }

        string Names() {
            string s = "";
            // Each name ends with "|", so an empty list gives "".
            foreach (ListViewItem it in Get<ListView>("list").Items) s += it.Text + "|";
            return s;
        }

        DlnaDevice Device() { return Get<ComboBox>("cmbDev").SelectedItem as DlnaDevice; }

        [Fact]
        public void SearchFindsTheStandInThenNone() {
            // The renderer is stopped right after it is found, so the next search finds nothing
            // and the selection becomes null.
            Found(30).Stop();
            Assert.Equal("Living room", Device().Name);
            Click("btnSearch");
            WaitStatus("No projector found");
            Assert.Null(Device());
        }

        [Fact]
        public void EnterIpAddsTheSecondDeviceWhichIsPickedAgainAfterRestart() {
            Renderer("Bedroom", 30, "127.0.0.2");
            Found(30);
            answer = "abc";
            Click("btnManual");
            // "abc" is refused: the address prompt is followed by a "Send video" message box.
            Assert.Equal("Projector address|Send video", string.Join("|", dialogs));
            answer = "127.0.0.3";
            Click("btnManual");
            WaitStatus("No DLNA cast service found at 127.0.0.3.");
            Until(delegate { return dialogs.Count == 4; });
            answer = "127.0.0.2";
            Click("btnManual");
            WaitStatus("Connected: Bedroom");
            Assert.Equal(2, Get<ComboBox>("cmbDev").Items.Count);
            Assert.Equal("Bedroom", Device().Name);

            // After the restart both devices are found, and Bedroom is selected again because it
            // was the last device used.
            NewPanel();
            panel.Start();
            WaitStatus("Found 2 ");
            Assert.Equal("Bedroom", Device().Name);
        }

        [Fact]
        public void PlaylistTakesDroppedFilesAndFoldersAndUrls() {
            foreach (string f in new string[] { "b.mp4", "A.MKV", "notes.txt", "sub/c.avi" }) MakeFile("v/" + f, f);
            Drop(Path.Combine(dir, "v"), MakeFile("x.ts", "x"));
            // The folder's videos, including the one in a subfolder, come before the separately
            // dropped file, and notes.txt is left out.
            Assert.Equal("A.MKV|b.mp4|c.avi|x.ts|", Names());

            // An ftp URL is refused with a "Send video" box. The http URL is accepted and listed
            // under its decoded file name without the query.
            answer = "ftp://host/v.mp4";
            Click("btnAddUrl");
            Assert.Equal("Add URL|Send video", string.Join("|", dialogs));
            answer = "http://host/d/my%20clip.m3u8?t=1";
            Click("btnAddUrl");
            Assert.Equal("A.MKV|b.mp4|c.avi|x.ts|my clip.m3u8|", Names());

            Select(1);
            // Pressing Delete removes the selected item, index 1 (b.mp4).
            ListEvent("OnKeyDown", new KeyEventArgs(Keys.Delete));
            Assert.Equal("A.MKV|c.avi|x.ts|my clip.m3u8|", Names());
            Click("btnClear");
            Assert.Equal("", Names());
        }

        [Fact]
        public void PlaySendsLocalFilesAndUrlsAndWarnsWhenMissing() {
            string clip = MakeFile("clip.mp4", "0123456789");
            Drop(clip);
            // With no projector found yet, this only raises the first "Send video" warning.
            Click("btnPlay");  // no projector yet: warns

            DlnaRenderer a = Found(30);
            ListEvent("OnKeyDown", new KeyEventArgs(Keys.Return));
            WaitStatus("Sent to Living room: clip.mp4");
            // The local file is served over HTTP by the panel. LastRead shows that the renderer
            // fetched all 10 bytes with a range request.
            Assert.StartsWith("http://127.0.0.1:1865", a.CurrentUri);
            Assert.Equal("206 bytes 0-9/10", a.LastRead);

            MediaServer web = new MediaServer();
            web.Start();
            // The URL points at a second MediaServer, and the assertion below checks that it
            // reaches the renderer unchanged.
            answer = web.UrlFor(MakeFile("web.mp4", "web video"), "127.0.0.1");
            Click("btnAddUrl");
            Select(1);
            ListEvent("OnDoubleClick", EventArgs.Empty);
            WaitStatus("Sent to Living room: web.mp4");
            web.Stop();
            Assert.Equal(answer, a.CurrentUri);

            // Playing a file that has been deleted gives the last "Send video" warning. The
            // Firewall dialog came from the first real send earlier in the test.
            File.Delete(clip);
            Select(0);
            Click("btnPlay");
            Assert.Equal("Send video|Firewall|Add URL|Send video", string.Join("|", dialogs));
        }

        [Fact]
        public void ControlsReachTheStandIn() {
            // Marking the firewall as already checked keeps the Firewall dialog from appearing in
            // this test.
            Field("firewallChecked").SetValue(panel, true);
            Drop(MakeFile("one.mp4", "1"), MakeFile("two.mp4", "2"));
            DlnaRenderer a = Found(60);
            Click("btnPlay");
            WaitStatus("Sent to Living room: one.mp4");
            Label now = Get<Label>("lblNow");
            Click("btnPause");
            Until(delegate { return now.Text == "Paused: one.mp4"; });
            Click("btnPlay");
            Until(delegate { return now.Text == "Playing: one.mp4"; });

            TrackBar seek = Get<TrackBar>("seek");
            Until(delegate { return seek.Maximum == 60; });
            // Setting Value does not seek; the seek is sent when the key is released, so OnKeyUp
            // is raised by reflection.
            seek.Value = 40;
            Raise(seek, "OnKeyUp", new KeyEventArgs(Keys.Right));
            Until(delegate { return a.Position.TotalSeconds >= 40; });

            Click("btnNext");
            WaitStatus("Sent to Living room: two.mp4");
            Assert.EndsWith("/two.mp4", a.CurrentUri);
            Click("btnPrev");
            WaitStatus("Sent to Living room: one.mp4");
            Assert.EndsWith("/one.mp4", a.CurrentUri);
            Click("btnStop");
            Until(delegate { return a.State == "STOPPED"; });
        }

        [Fact]
        public void ProgressFollowsAndTheNextPlaysAtTheEnd() {
            Field("firewallChecked").SetValue(panel, true);
            Drop(MakeFile("one.mp4", "1"), MakeFile("two.mp4", "2"));
            Found(3);
            Click("btnPlay");
            WaitStatus("Sent to Living room: one.mp4");
            Field("ignoreEndUntil").SetValue(panel, DateTime.Now);  // skip the 10 s start-up grace
            // Waits until the panel shows the 3-second item playing with time past zero; with
            // auto-next on, its end then sends two.mp4.
            Until(delegate {
                return Get<Label>("lblNow").Text == "Playing: one.mp4" && Get<TrackBar>("seek").Maximum == 3
                    && Get<Label>("lblTime").Text.EndsWith(" / 00:00:03") && !Get<Label>("lblTime").Text.StartsWith("00:00:00");
            });
            WaitStatus("Sent to Living room: two.mp4");

            // With auto-next off, the end of playback reports "Playback finished." instead of
            // moving on.
            Get<CheckBox>("chkAutoNext").Checked = false;
            Click("btnPrev");
            WaitStatus("Sent to Living room: one.mp4");
            Field("ignoreEndUntil").SetValue(panel, DateTime.Now);
            WaitStatus("Playback finished.");
        }

        [Fact]
        public void VolumeIsReadAndSet() {
            DlnaRenderer a = Found(30);
            TrackBar volume = Get<TrackBar>("volume");
            // The volume control first shows the renderer's own level of 30, which proves it is
            // read.
            Until(delegate { return volume.Value == 30; });
            volume.Value = 70;
            Get<CheckBox>("chkMute").Checked = true;
            Until(delegate { return a.Volume == 70 && a.Muted; });
        }

        [Fact]
        public void MediaServerAnswersByteRanges() {
            MediaServer s = new MediaServer();
            s.Start();
            string url = s.UrlFor(MakeFile("r.mp4", "0123456789"), "127.0.0.1");
            Assert.Equal("206 bytes 2-5/10 2345", Fetch(url, "GET", "bytes=2-5"));
            Assert.Equal("206 bytes 7-9/10 789", Fetch(url, "GET", "bytes=7-"));
            Assert.Equal("206 bytes 6-9/10 6789", Fetch(url, "GET", "bytes=-4"));
            Assert.Equal("416 bytes */10 ", Fetch(url, "GET", "bytes=10-"));
            Assert.Equal("200  0123456789", Fetch(url, "GET", null));
            // The registered file's URL carries "/0/"; swapping it for "/7/" asks for an id that
            // was never registered.
            Assert.Equal("404  ", Fetch(url.Replace("/0/", "/7/"), "GET", null));
            string head = Fetch(url, "HEAD", null);
            Assert.StartsWith("HTTP/1.1 200 OK\r\nContent-Type: video/mp4\r\nContent-Length: 10\r\nAccept-Ranges: bytes\r\n"
                + "transferMode.dlna.org: Streaming\r\ncontentFeatures.dlna.org: DLNA.ORG_OP=01;", head);
            Assert.EndsWith("\r\n\r\n", head);
            s.Stop();
        }

        // GET: "status Content-Range body"; HEAD: the whole head
        static string Fetch(string url, string method, string range) {
            Uri u = new Uri(url);
            using (TcpClient c = new TcpClient(u.Host, u.Port)) {
                byte[] req = Encoding.ASCII.GetBytes(method + " " + u.AbsolutePath + " HTTP/1.1\r\nHost: x\r\n" + (range != null ? "Range: " + range + "\r\n" : "") + "\r\n");
                c.GetStream().Write(req, 0, req.Length);
                string r = new StreamReader(c.GetStream()).ReadToEnd();
                if (method == "HEAD") return r;
                int body = r.IndexOf("\r\n\r\n") + 4;
                return r.Substring(9, 3) + " " + Regex.Match(r, "Content-Range: (.*)\r\n").Groups[1].Value + " " + r.Substring(body);
            }
        }

        [Fact]
        public void SoapFaultThrowsTheDeviceError() {
            DlnaRenderer a = Renderer("Living room", 30, "127.0.0.1");
            // Probes the given location directly with a 200 timeout, with no search.
            DlnaDevice d = DlnaDiscovery.Discover(200, null, new string[] { a.Location })[0];
            // Play is sent before any media URI is set, and the renderer's SOAP fault comes back
            // as the exception message.
            Exception e = Assert.ThrowsAny<Exception>(delegate { d.Play(); });  // no URI set yet
            Assert.Equal("UPnP error 701: Transition not available", e.Message);
        }

        [Fact]
        public void TimesParseAndFormat() {
            // The fraction of a second is dropped, and text that is not a time parses as zero.
            Assert.Equal(new TimeSpan(1, 2, 3), DlnaDevice.ParseTime("1:02:03.500"));
            Assert.Equal(TimeSpan.Zero, DlnaDevice.ParseTime("NOT_IMPLEMENTED"));
            // Days are folded into hours, so 1 day 2 h 3 min 4 s formats as 26:03:04.
            Assert.Equal("26:03:04", DlnaDevice.FormatTime(new TimeSpan(1, 2, 3, 4)));
        }

        [Fact]
        public void DidlIsEscapedAndTypesFollowTheExtension() {
            XmlDocument x = new XmlDocument();
            // The ampersands and angle brackets must be escaped for the document to parse and give
            // back the same text.
            x.LoadXml(MediaTypes.Didl("Tom & Jerry <1>", "http://h/a?x=1&y=2", "video/mp4", 10, true));
            Assert.Equal("Tom & Jerry <1>", x.GetElementsByTagName("dc:title")[0].InnerText);
            XmlElement res = (XmlElement)x.GetElementsByTagName("res")[0];
            Assert.Equal("http://h/a?x=1&y=2", res.InnerText);
            Assert.Equal("10", res.GetAttribute("size"));
            Assert.StartsWith("http-get:*:video/mp4:DLNA.ORG_OP=01;", res.GetAttribute("protocolInfo"));

            // The type comes from the path's extension, in any letter case; ".mp4" inside the
            // query does not count. This call produces no size attribute.
            string hls = MediaTypes.Didl("live", "http://h/live.M3U8", MediaTypes.Mime("http://h/live.M3U8?t=a.mp4"), 0, false);
            Assert.Contains("<res protocolInfo=\"http-get:*:application/vnd.apple.mpegurl:*\">http://h/live.M3U8</res>", hls);  // no size
        }
    }
}
