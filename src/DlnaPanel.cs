/*
 * Implements a WinForms page that finds DLNA renderers on the LAN, keeps a playlist of local video
 * files and web links, and drives playback on the chosen device. Button and list handlers run on
 * the UI thread and pass every network call to the thread pool through RunBg; results come back
 * through UI, which posts to the owning form with BeginInvoke. PlayItem records nowPlaying and
 * playingOn. A one-second threading timer then runs Poll, and OnPolled updates the labels and seek
 * bar, detects the end of a video and moves to the next item. Start must run once the panel sits
 * on a form with a handle. Shutdown tears down the timers and the local media server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace ProjectorCast {
    /// <summary>"推送到投影仪"页：发现投影仪 → 播放列表 → 在投影仪上播放。</summary>
    class DlnaPanel : Panel {
        /// <summary>
        /// The same name is used to query the rule and to add it, so a rule added in an earlier
        /// session is found and the user is not asked again.
        /// </summary>
        const string FirewallRuleName = "ProjectorCast DLNA";

        /// <summary>
        /// Per-user roaming application data folder. It is created only when a device choice is
        /// saved.
        /// </summary>
        static string SettingsDir {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ProjectorCast"); }
        }
        /// <summary>
        /// Holds the Location of the last selected device. Search reads it to reselect that device
        /// and to pass it to discovery as an extra entry.
        /// </summary>
        static string LastDeviceFile { get { return Path.Combine(SettingsDir, "last_device.txt"); } }

        /// <summary>
        /// One server is used for the panel's whole lifetime. PlayItem starts it only when a local
        /// file is played, and Shutdown stops it.
        /// </summary>
        readonly MediaServer server = new MediaServer();
        /// <summary>
        /// Status-line callback. Every call to it in this panel happens on the UI thread.
        /// </summary>
        readonly Action<string> setStatus;

        ComboBox cmbDev;
        Button btnSearch, btnManual, btnAdd, btnAddUrl, btnRemove, btnClear, btnPrev, btnPlay, btnPause, btnStop, btnNext;
        ListView list;
        Label lblNow, lblTime, lblVolVal;
        TrackBar seek, volume;
        CheckBox chkMute, chkAutoNext;

        /// <summary>
        /// Its callback runs on a thread-pool thread, so Poll only reads fields and passes its
        /// results to the UI thread.
        /// </summary>
        System.Threading.Timer pollTimer;
        /// <summary>
        /// A 0/1 flag swapped with Interlocked, so a slow device reply cannot make polls overlap.
        /// </summary>
        int polling;
        /// <summary>
        /// Blocks a second Search while a discovery pass is still running.
        /// </summary>
        bool searching;
        /// <summary>
        /// True while the mouse is held on the seek bar, so OnPolled does not move the thumb under
        /// the user.
        /// </summary>
        bool seeking;
        /// <summary>
        /// Set while RefreshVolume writes the slider, so ValueChanged does not send the device's
        /// own volume straight back to it.
        /// </summary>
        bool updatingVolume;
        /// <summary>
        /// The firewall check and prompt happen at most once per panel instance, even if the user
        /// declines.
        /// </summary>
        bool firewallChecked;
        /// <summary>
        /// Debounce timer. Each slider change restarts the 250 ms wait, so only the value the
        /// slider settles on is sent.
        /// </summary>
        readonly System.Windows.Forms.Timer volTimer = new System.Windows.Forms.Timer { Interval = 250 };

        /// <summary>
        /// Set together with playingOn in PlayItem. Tag references are compared against it to find
        /// the playing row.
        /// </summary>
        PlaylistItem nowPlaying;
        /// <summary>
        /// Can differ from the combo selection once the user picks another device. Pause, Stop,
        /// seek and polling all target this device.
        /// </summary>
        DlnaDevice playingOn;
        /// <summary>
        /// UPnP transport state from the last poll. It starts empty, so ServingLocalPlayback is
        /// false until something plays.
        /// </summary>
        string lastState = "";
        /// <summary>
        /// lastPos changes only while playing or paused, so the poll that first reports STOPPED
        /// still holds the final position for end detection.
        /// </summary>
        TimeSpan lastPos, lastDur;
        DateTime ignoreEndUntil;  // 切换时刚开始，别把“停止”误判成播完
        DateTime seekHoldUntil;   // 拖动进度后短暂不被轮询顶回去
        bool userStopped;         // 用户点了"停止" → 不自动连播

        /// <summary>
        /// Only builds the controls; no network activity happens until Start.
        /// </summary>
        public DlnaPanel(Action<string> setStatus) {
            this.setStatus = setStatus;
            Size = new Size(580, 600);
            BuildUi();
        }

        /// <summary>
        /// True when the current item is a local file and the last state is playing, paused or
        /// loading. Link items never count, because the device receives item.Url itself rather than
        /// a local server URL.
        /// </summary>
        public bool ServingLocalPlayback {
            get { return nowPlaying != null && !nowPlaying.IsUrl && (lastState == "PLAYING" || lastState == "PAUSED_PLAYBACK" || lastState == "TRANSITIONING"); }
        }

        // ------------------------------------------------------------------ UI

        void BuildUi() {
            // ① 设备
            GroupBox g1 = new GroupBox {
                Text = L.T("① 选择投影仪（与电脑连接同一个 WiFi）", "① Choose a projector (on the same Wi-Fi as this PC)"),
                Location = new Point(12, 10), Size = new Size(556, 72),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            cmbDev = new ComboBox {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(16, 30), Size = new Size(314, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            btnSearch = new Button {
                Text = L.T("搜索设备", "Search"),
                Location = new Point(338, 28), Size = new Size(96, 30),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnManual = new Button {
                Text = L.T("输入 IP…", "Enter IP…"),
                Location = new Point(440, 28), Size = new Size(100, 30),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            g1.Controls.AddRange(new Control[] { cmbDev, btnSearch, btnManual });

            // ② 播放列表
            GroupBox g2 = new GroupBox {
                Text = L.T("② 播放列表（可直接把视频文件或文件夹拖进来，双击播放）", "② Playlist (drag video files or folders here, double-click to play)"),
                Location = new Point(12, 90), Size = new Size(556, 290),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            btnAdd = new Button {
                Text = L.T("添加视频…", "Add videos…"),
                Location = new Point(16, 26), Size = new Size(100, 30)
            };
            btnAddUrl = new Button {
                Text = L.T("添加网络链接…", "Add URL…"),
                Location = new Point(122, 26), Size = new Size(124, 30)
            };
            btnRemove = new Button {
                Text = L.T("移除", "Remove"),
                Location = new Point(252, 26), Size = new Size(70, 30)
            };
            btnClear = new Button {
                Text = L.T("清空", "Clear"),
                Location = new Point(328, 26), Size = new Size(70, 30)
            };
            // AllowDrop enables file drag-and-drop. Each row's Tag holds its PlaylistItem.
            list = new ListView {
                Location = new Point(16, 62), Size = new Size(524, 212),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                View = View.Details, FullRowSelect = true, HideSelection = false, AllowDrop = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            // Widths are set later by LayoutColumns, on Start and on every resize.
            list.Columns.Add(L.T("名称", "Name"));
            list.Columns.Add(L.T("大小 / 来源", "Size / Source"));
            g2.Controls.AddRange(new Control[] { btnAdd, btnAddUrl, btnRemove, btnClear, list });

            // ③ 播放控制
            GroupBox g3 = new GroupBox {
                Text = L.T("③ 播放控制", "③ Playback"),
                Location = new Point(12, 388), Size = new Size(556, 200),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            lblNow = new Label {
                Text = L.T("未在播放", "Not playing"),
                Location = new Point(16, 26), Size = new Size(524, 22), AutoEllipsis = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // The value unit is seconds. Maximum 1 is only a placeholder until OnPolled sets it to
            // the known duration.
            seek = new TrackBar {
                Location = new Point(10, 52), Size = new Size(366, 30),
                TickStyle = TickStyle.None, Minimum = 0, Maximum = 1,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            lblTime = new Label {
                Text = "00:00:00 / 00:00:00",
                Location = new Point(378, 54), Size = new Size(166, 24), TextAlign = ContentAlignment.MiddleRight,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            btnPrev = new Button { Text = L.T("上一个", "Previous"), Location = new Point(16, 92), Size = new Size(96, 36) };
            btnPlay = new Button { Text = L.T("▶ 播放", "▶ Play"), Location = new Point(118, 92), Size = new Size(96, 36), Font = new Font(L.FontName, 9, FontStyle.Bold) };
            btnPause = new Button { Text = L.T("暂停", "Pause"), Location = new Point(220, 92), Size = new Size(96, 36) };
            btnStop = new Button { Text = L.T("■ 停止", "■ Stop"), Location = new Point(322, 92), Size = new Size(96, 36) };
            btnNext = new Button { Text = L.T("下一个", "Next"), Location = new Point(424, 92), Size = new Size(96, 36) };

            Label lVol = new Label { Text = L.T("音量", "Vol"), Location = new Point(16, 148), AutoSize = true };
            // 50 is shown only until RefreshVolume reads the real volume from the selected device.
            volume = new TrackBar { Location = new Point(52, 140), Size = new Size(200, 30), TickStyle = TickStyle.None, Minimum = 0, Maximum = 100, Value = 50 };
            lblVolVal = new Label { Text = "--", Location = new Point(256, 148), Size = new Size(40, 22) };
            chkMute = new CheckBox { Text = L.T("静音", "Mute"), Location = new Point(300, 146), AutoSize = true };
            // Checked by default, so OnPolled plays the next row when a video ends.
            chkAutoNext = new CheckBox { Text = L.T("自动播放下一个", "Auto-play next"), Location = new Point(380, 146), AutoSize = true, Checked = true };

            g3.Controls.AddRange(new Control[] {
                lblNow, seek, lblTime, btnPrev, btnPlay, btnPause, btnStop, btnNext,
                lVol, volume, lblVolVal, chkMute, chkAutoNext });

            Controls.AddRange(new Control[] { g1, g2, g3 });

            // ---------------- 事件 ----------------
            btnSearch.Click += delegate { Search(null); };
            // The dialog is prefilled with the current device's host when there is one. A null
            // result means the dialog was cancelled.
            btnManual.Click += delegate {
                DlnaDevice cur = cmbDev.SelectedItem as DlnaDevice;
                string ip = InputBox.Show(FindForm(), L.T("输入投影仪地址", "Projector address"),
                    L.T("请输入投影仪的 IP 地址（可在投影仪的 网络设置 里查看）：", "Enter the projector's IP address (see the projector's network settings):"),
                    cur != null ? cur.Host : "192.168.1.");
                if (ip == null) return;
                IPAddress a;
                if (!IPAddress.TryParse(ip, out a)) { Warn(L.T("IP 地址格式不正确。", "That IP address isn't valid.")); return; }
                // Passing an address makes Search probe only that host and merge the result into
                // the existing list.
                Search(a);
            };

            // Saves the choice so the next discovery can reselect it, then reads this device's
            // volume. A failed write only loses that preference.
            cmbDev.SelectedIndexChanged += delegate {
                DlnaDevice d = cmbDev.SelectedItem as DlnaDevice;
                if (d == null) return;
                try { Directory.CreateDirectory(SettingsDir); File.WriteAllText(LastDeviceFile, d.Location); }
                catch { }
                RefreshVolume(d);
            };

            btnAdd.Click += delegate {
                using (OpenFileDialog ofd = new OpenFileDialog {
                    Multiselect = true, Filter = MediaTypes.FileFilter,
                    Title = L.T("选择要投放的视频", "Choose videos to cast")
                }) {
                    if (ofd.ShowDialog(FindForm()) == DialogResult.OK) AddPaths(ofd.FileNames);
                }
            };
            // Accepts only http/https. The display name is the unescaped last path segment, so a
            // path ending in "/v/My%20Clip.mp4" is named "My Clip.mp4"; an empty segment falls
            // back to the host.
            btnAddUrl.Click += delegate {
                string u = InputBox.Show(FindForm(), L.T("添加网络链接", "Add URL"), L.T("视频直链地址（http/https，如 .mp4 / .m3u8）：", "Direct video link (http/https, e.g. .mp4 / .m3u8):"), "");
                if (string.IsNullOrEmpty(u)) return;
                if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                    Warn(L.T("请输入以 http:// 或 https:// 开头的视频地址。", "Please enter a video address starting with http:// or https://."));
                    return;
                }
                string name = u;
                try {
                    Uri uri = new Uri(u);
                    string fn = Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath));
                    name = fn.Length > 0 ? fn : uri.Host;
                } catch { }
                AddItem(new PlaylistItem { Url = u, Name = name });
            };
            btnRemove.Click += delegate {
                // The selection is copied first, because removing rows changes SelectedItems while
                // it is being enumerated.
                ArrayList sel = new ArrayList(list.SelectedItems);
                foreach (ListViewItem it in sel) list.Items.Remove(it);
            };
            // Clearing does not stop playback. nowPlaying stays set, but Neighbor then finds no
            // rows and returns null.
            btnClear.Click += delegate { list.Items.Clear(); };

            list.DoubleClick += delegate {
                PlaylistItem it = SelectedItem();
                if (it != null) PlayItem(it);
            };
            // Enter plays the selected row. Delete reuses the Remove button's handler.
            list.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Return) { PlaylistItem it = SelectedItem(); if (it != null) PlayItem(it); }
                else if (e.KeyCode == Keys.Delete) btnRemove.PerformClick();
            };
            list.Resize += delegate { LayoutColumns(); };
            list.DragEnter += delegate(object s, DragEventArgs e) {
                e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            };
            list.DragDrop += delegate(object s, DragEventArgs e) {
                string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths != null) AddPaths(paths);
            };

            btnPlay.Click += delegate { OnPlayClicked(); };
            // Pause and Stop act on playingOn, not the combo selection, and do nothing before
            // anything has been played.
            btnPause.Click += delegate {
                DlnaDevice d = playingOn;
                if (d != null) RunBg(delegate { d.Pause(); }, L.T("暂停失败", "Pause failed"));
            };
            btnStop.Click += delegate {
                DlnaDevice d = playingOn;
                if (d == null) return;
                // Checked by OnPolled to suppress auto-next. The next PlayItem clears it.
                userStopped = true;
                RunBg(delegate { d.Stop(); }, L.T("停止失败", "Stop failed"));
            };
            // Neighbor steps from the playing row, not the selected one. There is no wrap-around
            // at either end.
            btnPrev.Click += delegate { PlaylistItem it = Neighbor(-1); if (it != null) PlayItem(it); };
            btnNext.Click += delegate { PlaylistItem it = Neighbor(+1); if (it != null) PlayItem(it); };

            // Dragging only previews the time in the label. The seek request is sent on mouse
            // release, or on key release for keyboard moves.
            seek.MouseDown += delegate { seeking = true; };
            seek.MouseUp += delegate { seeking = false; DoSeek(); };
            seek.KeyUp += delegate { DoSeek(); };
            seek.Scroll += delegate { lblTime.Text = DlnaDevice.FormatTime(TimeSpan.FromSeconds(seek.Value)) + " / " + DlnaDevice.FormatTime(lastDur); };

            volume.ValueChanged += delegate {
                lblVolVal.Text = volume.Value.ToString();
                if (!updatingVolume) { volTimer.Stop(); volTimer.Start(); }
            };
            // Runs on the UI thread, so the slider value is captured here before the call moves to
            // the thread pool.
            volTimer.Tick += delegate {
                volTimer.Stop();
                DlnaDevice d = CurrentDevice();
                int v = volume.Value;
                if (d != null) RunBg(delegate { d.SetVolume(v); }, L.T("调节音量失败", "Volume change failed"));
            };
            // Applies to playingOn when set, otherwise to the combo selection. The checkbox is
            // never read back from the device.
            chkMute.CheckedChanged += delegate {
                DlnaDevice d = CurrentDevice();
                bool m = chkMute.Checked;
                if (d != null) RunBg(delegate { d.SetMute(m); }, L.T("静音设置失败", "Mute failed"));
            };
        }

        // ------------------------------------------------------------------ 入口

        public void Start() {
            // Starts one broadcast discovery. The poll timer first fires after one second and then
            // every second.
            LayoutColumns();
            Search(null);
            pollTimer = new System.Threading.Timer(Poll, null, 1000, 1000);
        }

        public void Shutdown() {
            // Disposing and nulling the timer stops further polls. Calling this before Start is
            // harmless for the timer.
            if (pollTimer != null) { pollTimer.Dispose(); pollTimer = null; }
            volTimer.Stop();
            server.Stop();
        }

        // ------------------------------------------------------------------ 小工具

        void LayoutColumns() {
            // The second column gets eight font heights and the first takes the rest, never less
            // than 80 px. With a font height of 15 and client width 524, that is 120 and 402.
            if (list.Columns.Count < 2) return;
            int sizeW = list.Font.Height * 8;
            list.Columns[1].Width = sizeW;
            list.Columns[0].Width = Math.Max(80, list.ClientSize.Width - sizeW - 2);
        }

        /// <summary>
        /// Prefers the device that is actually playing, falling back to the combo selection.
        /// </summary>
        DlnaDevice CurrentDevice() { return playingOn ?? (cmbDev.SelectedItem as DlnaDevice); }

        /// <summary>
        /// Only the first selected row counts when several are selected.
        /// </summary>
        PlaylistItem SelectedItem() {
            if (list.SelectedItems.Count <= 0) return null;
            return (PlaylistItem)list.SelectedItems[0].Tag;
        }

        /// <summary>
        /// A null address means broadcast discovery, which replaces the device list; a non-null
        /// address probes that host only.
        /// </summary>
        void Search(IPAddress unicast) {
            if (searching) return;
            searching = true;
            btnSearch.Enabled = btnManual.Enabled = false;
            btnSearch.Text = L.T("搜索中…", "Searching…");
            setStatus(unicast == null
                ? L.T("正在局域网中搜索投影仪…", "Searching the local network for projectors…")
                : L.T("正在连接 ", "Connecting to ") + unicast + " …");

            // Read on the UI thread before the background work, together with the current UDN, so
            // the callback can reselect the same device.
            string saved = null;
            try { if (File.Exists(LastDeviceFile)) saved = File.ReadAllText(LastDeviceFile).Trim(); }
            catch { }
            DlnaDevice cur = cmbDev.SelectedItem as DlnaDevice;
            string prevUdn = cur != null ? cur.Udn : null;
            // The saved location is passed as an extra discovery entry only for broadcast
            // searches.
            string[] extra = (saved != null && unicast == null) ? new string[] { saved } : null;

            ThreadPool.QueueUserWorkItem(delegate {
                List<DlnaDevice> found;
                // Waits up to 3000 ms. Any discovery exception is treated as finding nothing.
                try { found = DlnaDiscovery.Discover(3000, unicast, extra); }
                catch { found = new List<DlnaDevice>(); }
                UI(delegate {
                    searching = false;
                    btnSearch.Enabled = btnManual.Enabled = true;
                    btnSearch.Text = L.T("搜索设备", "Search");

                    // In unicast mode, new devices are appended unless their UDN is already
                    // listed, then the first one found is selected.
                    if (unicast != null) {
                        if (found.Count == 0) {
                            setStatus(L.T(unicast + " 上没有找到 DLNA 投屏服务。", "No DLNA cast service found at " + unicast + "."));
                            Warn(L.T(unicast + " 上没有找到 DLNA 投屏服务。\n\n请确认 IP 正确、投影仪已开机并连接同一个 WiFi。", "No DLNA cast service found at " + unicast + ".\n\nCheck that the IP is correct and that the projector is on and connected to the same Wi-Fi."));
                            return;
                        }
                        foreach (DlnaDevice f in found) {
                            bool dup = false;
                            foreach (DlnaDevice e in cmbDev.Items) if (e.Udn == f.Udn) dup = true;
                            if (!dup) cmbDev.Items.Add(f);
                        }
                        foreach (DlnaDevice e in cmbDev.Items) if (e.Udn == found[0].Udn) cmbDev.SelectedItem = e;
                        setStatus(L.T("已连接：", "Connected: ") + found[0].Name);
                        return;
                    }

                    // Broadcast results replace the list. The selection prefers the previous UDN,
                    // then the saved Location, then the first device; each loop keeps its last
                    // match.
                    cmbDev.BeginUpdate();
                    cmbDev.Items.Clear();
                    foreach (DlnaDevice d in found) cmbDev.Items.Add(d);
                    cmbDev.EndUpdate();

                    DlnaDevice pick = null;
                    foreach (DlnaDevice d in found) if (prevUdn != null && d.Udn == prevUdn) pick = d;
                    if (pick == null) { foreach (DlnaDevice d in found) if (saved != null && d.Location == saved) pick = d; }
                    if (pick == null && found.Count > 0) pick = found[0];
                    // Setting SelectedItem raises SelectedIndexChanged when the index changes,
                    // which saves the location and refreshes the volume.
                    cmbDev.SelectedItem = pick;

                    if (found.Count == 0) {
                        setStatus(L.T("没有找到投影仪。请确认投影仪已开机，且和电脑连在同一个 WiFi（同为 2.4G 或同为 5G），或点“输入 IP…”。", "No projector found. Make sure it is on and connected to the same Wi-Fi as this PC (both 2.4 GHz or both 5 GHz), or click \"Enter IP…\"."));
                    } else {
                        setStatus(L.T("找到 ", "Found ") + found.Count + L.T(" 个投屏设备。把视频拖进播放列表，双击即可在投影仪上播放。", " device(s). Drag videos into the playlist and double-click to play on the projector."));
                    }
                });
            });
        }

        /// <summary>
        /// A failed read, or a negative value meaning no volume, leaves the slider unchanged.
        /// Otherwise the value is clamped to 0–100 and written under updatingVolume.
        /// </summary>
        void RefreshVolume(DlnaDevice d) {
            ThreadPool.QueueUserWorkItem(delegate {
                int v;
                try { v = d.GetVolume(); } catch { return; }
                if (v < 0) return;
                UI(delegate {
                    updatingVolume = true;
                    volume.Value = Math.Max(0, Math.Min(100, v));
                    lblVolVal.Text = volume.Value.ToString();
                    updatingVolume = false;
                });
            });
        }

        // ------------------------------------------------------------------ 播放列表

        void AddPaths(IEnumerable<string> paths) {
            // Folders are searched recursively and filtered by MediaTypes.IsMedia, then sorted
            // case-insensitively by full path. Paths given directly as files are added without
            // that filter.
            int added = 0;
            foreach (string p in paths) {
                if (Directory.Exists(p)) {
                    List<string> files = new List<string>();
                    try {
                        // If GetFiles throws, for example on an unreadable subfolder, the whole
                        // folder adds nothing.
                        foreach (string f in Directory.GetFiles(p, "*", SearchOption.AllDirectories))
                            if (MediaTypes.IsMedia(f)) files.Add(f);
                    } catch { }
                    files.Sort(StringComparer.CurrentCultureIgnoreCase);
                    foreach (string f in files) { AddFile(f); added++; }
                } else if (File.Exists(p)) {
                    AddFile(p);
                    added++;
                }
            }
            if (added > 0) setStatus(L.T("已添加 ", "Added ") + added + L.T(" 个文件。双击列表中的项目开始播放。", " file(s). Double-click an item to start playback."));
        }

        /// <summary>
        /// An unreadable size is recorded as 0.
        /// </summary>
        void AddFile(string path) {
            long size = 0;
            try { size = new FileInfo(path).Length; } catch { }
            AddItem(new PlaylistItem { Path = path, Name = Path.GetFileName(path), Size = size });
        }

        /// <summary>
        /// The first row added while nothing is selected becomes selected, so Play has a target.
        /// </summary>
        void AddItem(PlaylistItem item) {
            ListViewItem li = new ListViewItem(new string[] { item.Name, item.IsUrl ? L.T("网络链接", "Web link") : FormatSize(item.Size) });
            li.Tag = item;
            li.ToolTipText = item.IsUrl ? item.Url : item.Path;
            list.Items.Add(li);
            if (list.SelectedItems.Count == 0) li.Selected = true;
        }

        /// <summary>
        /// Example: 1536 bytes gives "2 KB" and 1,572,864 bytes gives "1.5 MB". Sizes below 1 MB
        /// are always shown in KB.
        /// </summary>
        static string FormatSize(long b) {
            if (b >= 1024L * 1024 * 1024) return (b / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";
            if (b >= 1024 * 1024) return (b / 1024.0 / 1024).ToString("0.0") + " MB";
            return (b / 1024.0).ToString("0") + " KB";
        }

        /// <summary>
        /// Starts from the playing row, else the first selected row. With neither, it returns row 0
        /// whatever the delta. Stepping past either end gives null: with 3 rows and row 2 playing,
        /// +1 gives null.
        /// </summary>
        PlaylistItem Neighbor(int delta) {
            if (list.Items.Count == 0) return null;
            int cur = -1;
            for (int i = 0; i < list.Items.Count; i++) if (list.Items[i].Tag == nowPlaying) cur = i;
            if (cur < 0 && list.SelectedIndices.Count > 0) cur = list.SelectedIndices[0];
            int next = cur + delta;
            if (cur < 0) next = 0;
            if (next < 0 || next >= list.Items.Count) return null;
            return (PlaylistItem)list.Items[next].Tag;
        }

        /// <summary>
        /// Rows match by reference on Tag. The playing row turns bold and blue and is scrolled into
        /// view; every other row is reset to the regular style.
        /// </summary>
        void MarkNowPlaying() {
            foreach (ListViewItem li in list.Items) {
                bool cur = (li.Tag == nowPlaying);
                li.Font = new Font(list.Font, cur ? FontStyle.Bold : FontStyle.Regular);
                li.ForeColor = cur ? Color.FromArgb(0, 95, 184) : list.ForeColor;
                if (cur) li.EnsureVisible();
            }
        }

        // ------------------------------------------------------------------ 播放

        void OnPlayClicked() {
            // Resumes only when the playing device is paused and the selection is empty or is the
            // paused item. Otherwise it plays the selection, or the first row when nothing is
            // selected.
            PlaylistItem selected = SelectedItem();
            // 当前正在目标投影仪上暂停着：点“播放”且没有别的选择 → 从暂停处继续
            if (nowPlaying != null && playingOn != null && lastState == "PAUSED_PLAYBACK"
                && (selected == null || selected == nowPlaying)) {
                DlnaDevice d = playingOn;
                RunBg(delegate { d.Play(); }, L.T("继续播放失败", "Resume failed"));
                return;
            }
            if (selected == null && list.Items.Count > 0) {
                selected = (PlaylistItem)list.Items[0].Tag;
            }
            if (selected == null) { Warn(L.T("请先把视频添加到播放列表。", "Add a video to the playlist first.")); return; }
            PlayItem(selected);
        }

        /// <summary>
        /// Uses the combo selection, not playingOn, so picking another projector moves the next
        /// playback there.
        /// </summary>
        void PlayItem(PlaylistItem item) {
            DlnaDevice dev = cmbDev.SelectedItem as DlnaDevice;
            if (dev == null) { Warn(L.T("还没有选择投影仪。请点“搜索设备”，或用“输入 IP…”手动添加。", "No projector selected. Click \"Search\", or add one manually with \"Enter IP…\".")); return; }

            string url;
            if (item.IsUrl) {
                url = item.Url;
            } else {
                // Local files need the server running, the firewall rule checked once, and this
                // PC's address on the route to the device, which goes into the served URL.
                if (!File.Exists(item.Path)) { Warn(L.T("文件不存在：\n", "File not found:\n") + item.Path); return; }
                try { server.Start(); }
                catch (Exception ex) { Warn(L.T("无法启动本机媒体服务：", "Could not start the local media server: ") + ex.Message); return; }
                EnsureFirewallRule();
                string localIp;
                try { localIp = LocalIpFor(dev.Host); }
                catch { Warn(L.T("无法确定本机在局域网中的地址，请检查网络连接。", "Could not determine this PC's local network address. Please check your network connection.")); return; }
                url = server.UrlFor(item.Path, localIp);
            }
            // The MIME type comes from the link or the file path. The last Didl argument is true
            // only for local files.
            string mime = MediaTypes.Mime(item.IsUrl ? item.Url : item.Path);
            string meta = MediaTypes.Didl(item.Name, url, mime, item.Size, !item.IsUrl);

            // State is reset before the background call, so polls during loading see
            // TRANSITIONING. STOPPED reports in the next 10 seconds are treated as loading, not as
            // the end.
            nowPlaying = item;
            playingOn = dev;
            userStopped = false;
            lastState = "TRANSITIONING";
            lastPos = lastDur = TimeSpan.Zero;
            ignoreEndUntil = DateTime.Now.AddSeconds(10);
            seek.Value = 0;
            lblNow.Text = L.T("正在加载：", "Loading: ") + item.Name;
            lblTime.Text = "00:00:00 / 00:00:00";
            MarkNowPlaying();
            setStatus(L.T("正在推送到 ", "Sending to ") + dev.Name + " …");

            // Stop failures are ignored because the device may be idle. A SetUri or Play failure
            // reaches RunBg's error path, which also shows a dialog for this prefix.
            RunBg(delegate {
                try { dev.Stop(); } catch { }      // 先停掉当前播放，再换片
                dev.SetUri(url, meta);
                Thread.Sleep(300);                 // 给设备一点时间切片
                dev.Play();
                UI(delegate {
                    // Reports success only if no other item was started in the meantime.
                    if (nowPlaying == item)
                        setStatus(L.T("已推送到 ", "Sent to ") + dev.Name + L.T("：", ": ") + item.Name);
                });
            }, L.T("推送失败", "Send failed"));
        }

        /// <summary>
        /// Seeking needs a known duration. The seek bar is left alone for 3 s so the thumb is not
        /// pulled back, and end detection is paused for 5 s.
        /// </summary>
        void DoSeek() {
            DlnaDevice d = playingOn;
            if (d == null || nowPlaying == null || lastDur <= TimeSpan.Zero) return;
            TimeSpan target = TimeSpan.FromSeconds(seek.Value);
            seekHoldUntil = DateTime.Now.AddSeconds(3);
            ignoreEndUntil = DateTime.Now.AddSeconds(5);
            RunBg(delegate { d.Seek(target); }, L.T("跳转失败", "Seek failed"));
        }

        // ------------------------------------------------------------------ 轮询

        void Poll(object _) {
            // Runs on the timer thread. If GetState throws, the whole poll is dropped; a failed
            // position read reports zeros.
            DlnaDevice dev = playingOn;
            if (dev == null || nowPlaying == null) return;
            if (Interlocked.Exchange(ref polling, 1) == 1) return;
            try {
                string state = dev.GetState();
                TimeSpan pos = TimeSpan.Zero, dur = TimeSpan.Zero;
                try { dev.GetPosition(out pos, out dur); } catch { }
                UI(delegate { OnPolled(dev, state, pos, dur); });
            } catch { }
            finally { Interlocked.Exchange(ref polling, 0); }
        }

        /// <summary>
        /// Drops results for a device that is no longer playingOn.
        /// </summary>
        void OnPolled(DlnaDevice dev, string state, TimeSpan pos, TimeSpan dur) {
            if (dev != playingOn || nowPlaying == null) return;
            // finished uses the previous poll's state, position and duration, before they are
            // updated below. Example: lastDur 600 s and lastPos 595 s followed by STOPPED counts
            // as finished; lastPos 500 s does not.
            bool wasActive = lastState == "PLAYING" || lastState == "PAUSED_PLAYBACK" || lastState == "TRANSITIONING";
            bool stopped = state == "STOPPED" || state == "NO_MEDIA_PRESENT";
            bool finished = stopped && wasActive && !userStopped && DateTime.Now > ignoreEndUntil
                            && lastDur > TimeSpan.Zero && lastPos >= lastDur - TimeSpan.FromSeconds(10);

            if (dur > TimeSpan.Zero) lastDur = dur;
            if (state == "PLAYING" || state == "PAUSED_PLAYBACK") lastPos = pos;
            // Inside the ignore window a STOPPED report does not replace lastState. After a real
            // finish lastState becomes STOPPED, so wasActive is false next time and the end fires
            // only once.
            if (!(stopped && DateTime.Now < ignoreEndUntil)) lastState = state;

            string st;
            switch (state) {
                case "PLAYING": st = L.T("正在播放", "Playing"); break;
                case "PAUSED_PLAYBACK": st = L.T("已暂停", "Paused"); break;
                case "TRANSITIONING": st = L.T("正在加载", "Loading"); break;
                case "STOPPED": case "NO_MEDIA_PRESENT": st = (DateTime.Now < ignoreEndUntil) ? L.T("正在加载", "Loading") : L.T("已停止", "Stopped"); break;
                default: st = state; break;
            }
            lblNow.Text = st + L.T("：", ": ") + nowPlaying.Name;

            // The maximum is the duration in whole seconds, at least 1, and the position is
            // clamped into 0..maximum.
            if (!seeking && DateTime.Now > seekHoldUntil) {
                int maxSec = (int)Math.Max(1, lastDur.TotalSeconds);
                if (seek.Maximum != maxSec) seek.Maximum = maxSec;
                seek.Value = Math.Max(0, Math.Min(maxSec, (int)pos.TotalSeconds));
                lblTime.Text = DlnaDevice.FormatTime(pos) + " / " + DlnaDevice.FormatTime(lastDur);
            }

            // PlayItem replaces nowPlaying, so the next poll tracks the new item. With auto-next
            // off or no next row, only a status message is shown.
            if (finished) {
                if (chkAutoNext.Checked) {
                    PlaylistItem nx = Neighbor(+1);
                    if (nx != null) { PlayItem(nx); return; }
                }
                setStatus(L.T("播放完毕。", "Playback finished."));
            }
        }

        // ------------------------------------------------------------------ 防火墙 / 网络

        static string LocalIpFor(string host) {
            // Connecting a UDP socket sends no packet. It only binds the socket to the local
            // address the OS would route toward host.
            using (UdpClient u = new UdpClient()) {
                u.Connect(host, 9);
                return ((IPEndPoint)u.Client.LocalEndPoint).Address.ToString();
            }
        }

        /// <summary>
        /// Exit code 0 from "show rule" is taken to mean the rule already exists. A failure to run
        /// netsh falls through to asking the user.
        /// </summary>
        void EnsureFirewallRule() {
            if (firewallChecked) return;
            firewallChecked = true;
            try {
                ProcessStartInfo psi = new ProcessStartInfo("netsh", "advfirewall firewall show rule name=\"" + FirewallRuleName + "\"");
                psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true;
                using (Process p = Process.Start(psi)) { p.StandardOutput.ReadToEnd(); p.WaitForExit(5000); if (p.ExitCode == 0) return; }
            } catch { }

            DialogResult ask = MessageBox.Show(FindForm(),
                L.T("投影仪需要通过局域网读取本机的视频文件。\n\n首次使用需要在 Windows 防火墙中放行端口 ", "The projector needs to read video files from this PC over the local network.\n\nThe first time, Windows Firewall needs to allow ports ")
                + MediaServer.FirstPort + "-" + MediaServer.LastPort
                + L.T("（仅 TCP 入站），接下来会弹出一次管理员确认。\n\n现在添加吗？", " (inbound TCP only). You will see one administrator prompt.\n\nAdd the rule now?"),
                L.T("防火墙设置", "Firewall"), MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (ask != DialogResult.Yes) return;
            try {
                ProcessStartInfo psi = new ProcessStartInfo("netsh",
                    "advfirewall firewall add rule name=\"" + FirewallRuleName
                    + "\" dir=in action=allow protocol=TCP localport=" + MediaServer.FirstPort + "-" + MediaServer.LastPort + " profile=any");
                // runas raises the elevation prompt. Process.Start throws Win32Exception when that
                // prompt is declined. The UI thread waits up to 30 s for netsh.
                psi.UseShellExecute = true; psi.Verb = "runas"; psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi)) p.WaitForExit(30000);
            } catch (Win32Exception) {
                setStatus(L.T("未添加防火墙规则，投影仪可能无法读取本机视频。", "No firewall rule was added. The projector may not be able to read local videos."));
            }
        }

        // ------------------------------------------------------------------ 后台 / UI 线程

        void RunBg(Action action, string errorPrefix) {
            // Exceptions from the action are reported on the UI thread. The "Send failed" prefix,
            // matched by the same L.T call as in PlayItem, also updates lblNow and shows a dialog.
            ThreadPool.QueueUserWorkItem(delegate {
                try { action(); }
                catch (Exception ex) {
                    UI(delegate {
                        setStatus(errorPrefix + L.T("：", ": ") + ex.Message);
                        if (errorPrefix == L.T("推送失败", "Send failed")) {
                            lblNow.Text = L.T("推送失败：", "Send failed: ") + (nowPlaying != null ? nowPlaying.Name : "");
                            Warn(L.T("推送失败：", "Send failed: ") + ex.Message + L.T("\n\n请确认投影仪处于开机状态且在同一个 WiFi 下。", "\n\nMake sure the projector is on and connected to the same Wi-Fi."));
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Posts asynchronously, so background threads never wait on the UI. Calls are dropped
        /// silently when the panel has no form, or the form is disposed or has no handle.
        /// </summary>
        void UI(Action a) {
            Form f = FindForm();
            if (f == null || f.IsDisposed || !f.IsHandleCreated) return;
            // The handle can be destroyed between the check and the call; that race is swallowed.
            try { f.BeginInvoke(a); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Modal warning owned by the panel's form.
        /// </summary>
        void Warn(string text) { MessageBox.Show(FindForm(), text, L.T("推送视频", "Send video"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
