/*
 * Builds the main window of a casting tool with two tabs: a DLNA panel, and a screen panel that
 * mirrors a chosen window or display onto another monitor through a ProjectorForm. The user picks
 * a source in the list and a target display in the combo box. StartFromUi turns these choices into
 * a CastConfig, and Start builds a WindowProjector or ScreenProjector from it, keeping the form in
 * projector and the config in current. StopProjection, the projector's events, the global hotkey
 * and display-change handling all clear or rebuild those two fields. Display changes are debounced
 * by a timer and then replay the saved config against a freshly enumerated monitor list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ProjectorCast
{
    internal class MainForm : Form
    {
        /// <summary>
        /// Identifier used when registering the hotkey, when unregistering it, and when matching
        /// WM_HOTKEY's WParam in WndProc, so all three must use the same value.
        /// </summary>
        const int HOTKEY_ID = 0x5150;
        /// <summary>
        /// Used only in text shown to the user, so it has to be kept in step by hand with the
        /// modifiers and key passed to RegisterHotKey in OnHandleCreated.
        /// </summary>
        const string HOTKEY_TEXT = "Ctrl+Shift+F9";

        /// <summary>
        /// Ticks every 500 ms once OnLoad starts it, so live values such as measured fps and the
        /// minimized-source warning stay current in the status bar.
        /// </summary>
        readonly Timer statusTimer = new Timer();
        /// <summary>
        /// One-shot debounce timer: each display event restarts it and its tick stops it before
        /// calling HandleDisplayChange, so a burst of events within 800 ms leads to a single
        /// rebuild.
        /// </summary>
        readonly Timer displayChangeTimer = new Timer();

        RadioButton rbWindow, rbDesktop;
        ListView list;
        ImageList images;
        Button btnRefresh, btnIdentify, btnExtend, btnWireless, btnDisplaySettings, btnStart, btnStop;
        ComboBox cmbTarget;
        CheckBox chkAspect, chkClientOnly, chkCursor;
        NumericUpDown numFps;
        ToolStripStatusLabel status;
        TabControl tabs;
        Panel screenPanel;
        DlnaPanel dlna;

        /// <summary>
        /// Snapshot from DisplayHelper.GetMonitors, replaced only in RefreshMonitors; the combo
        /// box, the desktop source list and FindMonitor all read it, so it must be refreshed before
        /// those lookups after the display setup changes.
        /// </summary>
        List<MonitorInfo> monitors = new List<MonitorInfo>();
        /// <summary>
        /// The live projector window, or null when not casting; UpdateUiState, the option handlers,
        /// UpdateStatus and the hotkey all branch on it.
        /// </summary>
        ProjectorForm projector;
        /// <summary>
        /// The config that produced projector, kept so HandleDisplayChange can recreate the cast;
        /// it is assigned and cleared together with projector.
        /// </summary>
        CastConfig current;
        /// <summary>
        /// Small-icon edge in pixels, rescaled to the screen DPI in OnLoad and used both for the
        /// ImageList and for the icons WindowHelper.GetWindows returns.
        /// </summary>
        int iconSize = 16;

        public MainForm()
        {
            // Controls must exist before the timer and display handlers are attached, because
            // those handlers reach into them; statusTimer is only configured here and is started
            // in OnLoad.
            BuildUi();
            statusTimer.Interval = 500;
            statusTimer.Tick += delegate { UpdateStatus(); };
            displayChangeTimer.Interval = 800;
            displayChangeTimer.Tick += delegate { displayChangeTimer.Stop(); HandleDisplayChange(); };
            // SystemEvents keeps a static reference to this handler, which is why OnFormClosed
            // detaches it.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        }

        void BuildUi()
        {
            // Coordinates below are written for 96 DPI and rescaled by AutoScaleMode.Dpi; layout
            // stays suspended until every control has been added.
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font(L.FontName, 9F);
            Text = L.T("投影仪投屏工具", "ProjectorCast");
            ClientSize = new Size(596, 670);
            MinimumSize = new Size(540, 600);
            StartPosition = FormStartPosition.CenterScreen;
            // If icon extraction fails, the exception is swallowed so the form still opens with
            // the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // ① What to cast
            GroupBox gbSrc = new GroupBox
            {
                Text = L.T("① 选择要投屏的内容", "① Choose what to cast"),
                Location = new Point(12, 10),
                Size = new Size(556, 330),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            rbWindow = new RadioButton { Text = L.T("应用窗口", "App window"), Location = new Point(16, 26), AutoSize = true, Checked = true };
            rbDesktop = new RadioButton { Text = L.T("整个桌面（显示器）", "Entire desktop (display)"), Location = new Point(120, 26), AutoSize = true };
            btnRefresh = new Button { Text = L.T("刷新列表", "Refresh"), Location = new Point(450, 22), Size = new Size(90, 30),
                 Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // 32-bit depth keeps the alpha channel of window icons; ImageSize is set later in
            // OnLoad, once the DPI is known and before any image is added.
            images = new ImageList { ColorDepth = ColorDepth.Depth32Bit };
            list = new ListView
            {
                Location = new Point(16, 60),
                Size = new Size(524, 256),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                SmallImageList = images,
                HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            // Exactly two columns are created; LayoutColumns and RefreshSources index columns 0
            // and 1 directly.
            list.Columns.Add(L.T("窗口标题", "Window title"));
            list.Columns.Add(L.T("程序", "Program"));
            gbSrc.Controls.AddRange(new Control[] { rbWindow, rbDesktop, btnRefresh, list });

            // ② Destination
            GroupBox gbDst = new GroupBox
            {
                Text = L.T("② 选择投影仪（输出到哪个显示器）", "② Choose the projector (output display)"),
                Location = new Point(12, 350),
                Size = new Size(556, 108),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            // DropDownList restricts the selection to the MonitorInfo items added by
            // RefreshMonitors, so SelectedItem can be cast back to MonitorInfo.
            cmbTarget = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(16, 28),
                Size = new Size(426, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            btnIdentify = new Button { Text = L.T("识别显示器", "Identify"), Location = new Point(450, 26), Size = new Size(90, 30),
                 Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnExtend = new Button { Text = L.T("设为扩展模式", "Extend mode"), Location = new Point(16, 64), Size = new Size(120, 30) };
            btnWireless = new Button { Text = L.T("连接无线投影…", "Connect wireless…"), Location = new Point(144, 64), Size = new Size(124, 30) };
            btnDisplaySettings = new Button { Text = L.T("显示设置", "Display settings"), Location = new Point(276, 64),
                Size = new Size(L.P(90, 124), 30) };
            gbDst.Controls.AddRange(new Control[] { cmbTarget, btnIdentify, btnExtend, btnWireless, btnDisplaySettings });

            // ③ Options
            GroupBox gbOpt = new GroupBox
            {
                Text = L.T("③ 选项", "③ Options"),
                Location = new Point(12, 466),
                Size = new Size(556, 64),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            chkAspect = new CheckBox { Text = L.T("保持宽高比", "Keep aspect ratio"), Location = new Point(16, 28), AutoSize = true, Checked = true };
            chkClientOnly = new CheckBox { Text = L.T("隐藏窗口标题栏", "Hide title bar"), Location = new Point(L.P(118, 150), 28), AutoSize = true };
            chkCursor = new CheckBox { Text = L.T("显示鼠标指针", "Show cursor"), Location = new Point(L.P(250, 268), 28), AutoSize = true, Checked = true };
            Label lblFps = new Label { Text = L.T("帧率", "FPS"), Location = new Point(L.P(372, 380), 30), AutoSize = true };
            // Frame rate is kept between 5 and 60, default 30; it is read when a ScreenProjector
            // is created and also pushed to a running one through ValueChanged.
            numFps = new NumericUpDown { Location = new Point(L.P(408, 414), 26), Size = new Size(60, 26), Minimum = 5, Maximum = 60, Value = 30 };
            gbOpt.Controls.AddRange(new Control[] { chkAspect, chkClientOnly, chkCursor, lblFps, numFps });

            // Start / Stop
            btnStart = new Button
            {
                Text = L.T("▶  开始投屏", "▶  Start casting"),
                Location = new Point(12, 540),
                Size = new Size(272, 44),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                Font = new Font(L.FontName, 10.5F, FontStyle.Bold)
            };
            // Starts disabled; UpdateUiState enables it only while projector is non-null.
            btnStop = new Button
            {
                Text = L.T("■  停止投屏", "■  Stop casting"),
                Location = new Point(296, 540),
                Size = new Size(272, 44),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Font = new Font(L.FontName, 10.5F),
                Enabled = false
            };

            StatusStrip strip = new StatusStrip { SizingGrip = true };
            status = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            strip.Items.Add(status);
            strip.Items.Add(BuildLanguageMenu());

            // Screen casting tab
            screenPanel = new Panel { Size = new Size(580, 600) };
            screenPanel.Controls.AddRange(new Control[] { gbSrc, gbDst, gbOpt, btnStart, btnStop });

            // Tabs: DLNA (wireless video push) and screen casting (HDMI / extended display).
            dlna = new DlnaPanel(SetStatus);
            tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 5) };
            TabPage dlnaPage = new TabPage(L.T("推送视频（WiFi / DLNA）", "Send video (Wi-Fi / DLNA)"));
            dlnaPage.Controls.Add(dlna);
            TabPage screenPage = new TabPage(L.T("屏幕投屏（HDMI / 扩展屏）", "Screen cast (HDMI / extended display)"));
            screenPage.Controls.Add(screenPanel);
            // The DLNA tab is added first and so has index 0; the screen tab is index 1, which the
            // SelectedIndexChanged handler in OnLoad relies on.
            tabs.TabPages.Add(dlnaPage);
            tabs.TabPages.Add(screenPage);

            Controls.Add(tabs);
            Controls.Add(strip);
            ResumeLayout(false);
            PerformLayout();

            // Wiring
            rbWindow.CheckedChanged += delegate { if (rbWindow.Checked) { RefreshSources(); UpdateUiState(); } };
            rbDesktop.CheckedChanged += delegate { if (rbDesktop.Checked) { RefreshSources(); UpdateUiState(); } };
            // Monitors are refreshed first because the desktop source list is filled from the
            // monitors field.
            btnRefresh.Click += delegate { RefreshMonitors(); RefreshSources(); };
            list.DoubleClick += delegate { StartFromUi(); };
            list.Resize += delegate { LayoutColumns(); };
            btnIdentify.Click += delegate { Identify(); };
            btnExtend.Click += delegate { SetExtendMode(); };
            btnWireless.Click += delegate { OpenWirelessCast(); };
            // The ms-settings URI opens through shell execute; if it fails, the false result is
            // ignored.
            btnDisplaySettings.Click += delegate { TryStart("ms-settings:display", null); };
            btnStart.Click += delegate { StartFromUi(); };
            btnStop.Click += delegate { StopProjection(); SetStatus(L.T("投屏已停止。", "Casting stopped.")); };

            // These handlers change only a running projector; a new projector takes its option
            // values from the controls when Start creates it.
            chkAspect.CheckedChanged += delegate { if (projector != null) projector.KeepAspect = chkAspect.Checked; };
            // Each type test applies an option only to the projector kind that has it; for the
            // other kind the change waits until the next Start.
            chkClientOnly.CheckedChanged += delegate { if (projector is WindowProjector) ((WindowProjector)projector).ClientOnly = chkClientOnly.Checked; };
            chkCursor.CheckedChanged += delegate { if (projector is ScreenProjector) ((ScreenProjector)projector).ShowCursor = chkCursor.Checked; };
            numFps.ValueChanged += delegate { if (projector is ScreenProjector) ((ScreenProjector)projector).Fps = (int)numFps.Value; };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Each tab page holds exactly one control, dlna or screenPanel, so Controls[0] is that
            // panel.
            foreach (TabPage page in tabs.TabPages) page.Controls[0].Dock = DockStyle.Fill;
            // Icon size scales with DPI, for example 16 × 144 / 96 = 24 pixels at 144 DPI.
            using (Graphics g = CreateGraphics()) { iconSize = (int)Math.Round(16f * g.DpiX / 96f); }
            images.ImageSize = new Size(iconSize, iconSize);

            // The first enumeration happens here rather than in the constructor, after the
            // DPI-based icon size is known.
            RefreshMonitors();
            RefreshSources();
            UpdateUiState();
            LayoutColumns();
            statusTimer.Start();
            dlna.Start();
            tabs.SelectedIndexChanged += delegate
            {
                // The tip appears only when switching to the screen tab with nothing casting, so
                // it never overwrites the live casting status.
                if (tabs.SelectedIndex == 1 && projector == null)
                    SetStatus(L.T("提示：投影仪需以“扩展”模式连接（Win+P → 扩展）。投屏中按 ", "Tip: connect the projector in \"Extend\" mode (Win+P → Extend). While casting, press ")
                        + HOTKEY_TEXT + L.T(" 可随时停止。", " to stop at any time."));
            };
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close by the user while DLNA serves local playback asks for confirmation;
            // other close reasons pass straight through.
            if (e.CloseReason == CloseReason.UserClosing && dlna.ServingLocalPlayback)
            {
                DialogResult r = MessageBox.Show(this,
                    L.T("投影仪正在播放本机上的视频，关闭本程序会中断播放。\n\n确定要退出吗？",
                        "The projector is playing a video from this PC. Closing the app will stop playback.\n\nQuit anyway?"),
                    Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                // Returning before the base call skips raising FormClosing and leaves the form
                // open.
                if (r != DialogResult.OK) { e.Cancel = true; return; }
            }
            base.OnFormClosing(e);
        }

        // ------------------------------------------------------------------ global hotkey

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // MOD_NOREPEAT keeps a held key from producing repeated WM_HOTKEY messages; the
            // registration is bound to this handle, so it is redone whenever the handle is
            // recreated.
            Native.RegisterHotKey(Handle, HOTKEY_ID, Native.MOD_CONTROL | Native.MOD_SHIFT | Native.MOD_NOREPEAT, (uint)Keys.F9);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Unregistered before the base call destroys the handle, while Handle still refers to
            // the window it was registered with.
            Native.UnregisterHotKey(Handle, HOTKEY_ID);
            base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref Message m)
        {
            // Only this id is consumed; while idle the hotkey is still swallowed but does nothing,
            // and all other messages go to the base class.
            if (m.Msg == Native.WM_HOTKEY && m.WParam.ToInt32() == HOTKEY_ID)
            {
                if (projector != null) { StopProjection(); SetStatus(L.T("已通过快捷键停止投屏。", "Casting stopped with the hotkey.")); }
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Teardown order: detach the static event and stop both timers so no tick or display
            // callback runs on a closing form, then close the projector and shut DLNA down.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            statusTimer.Stop();
            displayChangeTimer.Stop();
            StopProjection();
            dlna.Shutdown();
            base.OnFormClosed(e);
        }

        // ------------------------------------------------------------------ enumeration

        void LayoutColumns()
        {
            // Guard for calls before both columns exist.
            if (list.Columns.Count < 2) return;
            // The program column scales with the font height, for example 15 × 9 = 135 px in
            // window mode and 150 px in desktop mode, where it shows resolution and connection
            // text.
            int progColWidth = list.Font.Height * (rbWindow.Checked ? 9 : 10);
            list.Columns[1].Width = progColWidth;
            // The title column gets the rest minus 2 px, but never less than 80; for example a 520
            // px client with a 135 px program column leaves 383.
            list.Columns[0].Width = Math.Max(80, list.ClientSize.Width - progColWidth - 2);
        }

        void RefreshMonitors()
        {
            // The selected device name is saved because GetMonitors returns new MonitorInfo
            // objects, so the selection can only be restored by name.
            string prev = null;
            MonitorInfo prevSel = cmbTarget.SelectedItem as MonitorInfo;
            if (prevSel != null) prev = prevSel.DeviceName;

            monitors = DisplayHelper.GetMonitors();
            cmbTarget.BeginUpdate();
            cmbTarget.Items.Clear();
            foreach (MonitorInfo m in monitors) cmbTarget.Items.Add(m);
            cmbTarget.EndUpdate();

            MonitorInfo pick = null;
            // Fallback order: the same device as before, then the first display that is neither
            // primary nor internal, then any non-primary one, then the first display.
            if (prev != null) pick = monitors.Find(delegate(MonitorInfo m) { return m.DeviceName == prev; });
            if (pick == null) pick = monitors.Find(delegate(MonitorInfo m) { return !m.IsPrimary && !m.IsInternal; });
            if (pick == null) pick = monitors.Find(delegate(MonitorInfo m) { return !m.IsPrimary; });
            if (pick == null && monitors.Count > 0) pick = monitors[0];
            // With no monitors, pick stays null and the combo box has no selection, which
            // StartFromUi reports as a warning.
            cmbTarget.SelectedItem = pick;
        }

        void RefreshSources()
        {
            // The selection is remembered by key, a window handle (IntPtr) or a device name
            // (string), because every item and tag is rebuilt below.
            object selKey = null;
            if (list.SelectedItems.Count > 0)
            {
                object tag = list.SelectedItems[0].Tag;
                if (tag is WindowItem) selKey = ((WindowItem)tag).Handle;
                else if (tag is MonitorInfo) selKey = ((MonitorInfo)tag).DeviceName;
            }

            list.BeginUpdate();
            list.Items.Clear();
            // Images are cleared along with the items, so icons of windows that are gone do not
            // pile up across refreshes.
            images.Images.Clear();

            if (rbWindow.Checked)
            {
                list.Columns[0].Text = L.T("窗口标题", "Window title");
                list.Columns[1].Text = L.T("程序", "Program");
                foreach (WindowItem w in WindowHelper.GetWindows(iconSize))
                {
                    ListViewItem item = new ListViewItem(new string[] { w.Title, w.ProcessName });
                    item.Tag = w;
                    if (w.Icon != null)
                    {
                        // Icons are keyed by the handle's decimal text, which distinguishes the
                        // listed windows.
                        string key = w.Handle.ToString();
                        images.Images.Add(key, w.Icon);
                        item.ImageKey = key;
                    }
                    list.Items.Add(item);
                    // The type test and unbox compare IntPtr values, so the previously chosen
                    // window is reselected if it is still listed.
                    if (selKey is IntPtr && (IntPtr)selKey == w.Handle) item.Selected = true;
                }
            }
            else
            {
                list.Columns[0].Text = L.T("显示器", "Display");
                list.Columns[1].Text = L.T("分辨率 / 接口", "Resolution / Connection");
                foreach (MonitorInfo m in monitors)
                {
                    ListViewItem item = new ListViewItem(new string[] { m.Title, m.Detail });
                    item.Tag = m;
                    list.Items.Add(item);
                    if (selKey is string && (string)selKey == m.DeviceName) item.Selected = true;
                }
                // In desktop mode with no remembered match, the primary display becomes the
                // default source.
                if (list.SelectedItems.Count == 0)
                {
                    foreach (ListViewItem item in list.Items)
                        if (((MonitorInfo)item.Tag).IsPrimary) { item.Selected = true; break; }
                }
            }
            // Final fallback for either mode is the first row; an empty list leaves nothing
            // selected.
            if (list.SelectedItems.Count == 0 && list.Items.Count > 0) list.Items[0].Selected = true;
            if (list.SelectedItems.Count > 0) list.SelectedItems[0].EnsureVisible();
            list.EndUpdate();
            LayoutColumns();
        }

        MonitorInfo FindMonitor(string device)
        {
            // Case-insensitive lookup by device name in the current snapshot; null means the
            // device is no longer present, which Start treats as failure.
            return monitors.Find(delegate(MonitorInfo m) { return string.Equals(m.DeviceName, device, StringComparison.OrdinalIgnoreCase); });
        }

        // ------------------------------------------------------------------ projection lifecycle

        void StartFromUi()
        {
            // Validates the UI choices into a CastConfig and hands it to Start with interactive
            // set; each check warns and returns early, target first, then the display count, then
            // the source selection.
            MonitorInfo target = cmbTarget.SelectedItem as MonitorInfo;
            if (target == null) { Warn(L.T("请先选择投影仪所在的显示器。", "Choose the display your projector is connected to first.")); return; }

            // With fewer than two displays there is nowhere separate to cast to, so it offers
            // Extend mode and returns without starting, whatever the answer.
            if (monitors.Count < 2)
            {
                DialogResult r = MessageBox.Show(this,
                    L.T("当前只检测到 1 个显示器。\n\n请确认投影仪已连接，并且以“扩展”模式工作（而不是“复制”或“仅第二屏幕”）。\n\n是否现在切换到扩展模式？",
                        "Only 1 display was detected.\n\nMake sure the projector is connected and set to \"Extend\" mode (not \"Duplicate\" or \"Second screen only\").\n\nSwitch to Extend mode now?"),
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes) SetExtendMode();
                return;
            }

            CastConfig cfg = new CastConfig();
            cfg.TargetDevice = target.DeviceName;

            if (list.SelectedItems.Count == 0)
            {
                Warn(rbWindow.Checked ? L.T("请在列表中选择要投屏的应用窗口。", "Select the app window to cast from the list.")
                                      : L.T("请在列表中选择要投屏的显示器。", "Select the display to cast from the list."));
                return;
            }
            object tag = list.SelectedItems[0].Tag;
            if (rbWindow.Checked)
            {
                WindowItem w = (WindowItem)tag;
                cfg.WindowMode = true;
                cfg.Hwnd = w.Handle;
                cfg.SourceName = w.Title;
            }
            else
            {
                MonitorInfo m = (MonitorInfo)tag;
                cfg.SourceDevice = m.DeviceName;
                cfg.SourceName = m.Title;
            }

            // current is set together with projector, so it is non-null here; the warning is
            // skipped when already casting to this same primary display, so switching sources does
            // not ask again.
            if (target.IsPrimary && (projector == null || current.TargetDevice != target.DeviceName))
            {
                DialogResult r = MessageBox.Show(this,
                    L.T("目标是主显示器，投屏画面会覆盖整个主屏幕。\n\n停止方法：按 ", "The target is your primary display, so the cast will cover your whole main screen.\n\nTo stop: press ")
                        + HOTKEY_TEXT + L.T("，或点击投屏画面后按 Esc。\n\n确定继续吗？", ", or click the cast and press Esc.\n\nContinue?"),
                    Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (r != DialogResult.OK) return;
            }

            Start(cfg, true);
        }

        bool Start(CastConfig cfg, bool interactive)
        {
            // Returns false without touching a running cast when the target, the source window or
            // the source display is missing, or when source equals target; interactive only
            // decides whether a warning dialog appears.
            MonitorInfo target = FindMonitor(cfg.TargetDevice);
            if (target == null)
            {
                if (interactive) Warn(L.T("找不到目标显示器，请点击“刷新列表”后重试。", "Target display not found. Click \"Refresh\" and try again."));
                return false;
            }

            ProjectorForm form;
            if (cfg.WindowMode)
            {
                // The handle may have been closed since the list was built.
                if (!Native.IsWindow(cfg.Hwnd))
                {
                    if (interactive) { Warn(L.T("该窗口已经关闭。", "That window has been closed.")); RefreshSources(); }
                    return false;
                }
                form = new WindowProjector(target, cfg.Hwnd, cfg.SourceName, chkAspect.Checked, chkClientOnly.Checked);
            }
            else
            {
                MonitorInfo src = FindMonitor(cfg.SourceDevice);
                if (src == null)
                {
                    if (interactive) Warn(L.T("找不到要投屏的显示器，请点击“刷新列表”后重试。", "Source display not found. Click \"Refresh\" and try again."));
                    return false;
                }
                // A display cast onto itself would capture its own output, so this case is
                // refused.
                if (src.DeviceName == target.DeviceName)
                {
                    if (interactive) Warn(L.T("不能把显示器投屏到它自己（画面会无限嵌套）。\n\n请在列表中选择另一个显示器作为投屏内容，或更换目标显示器。",
                        "A display can't be cast onto itself (the picture would repeat forever).\n\nChoose another display to cast, or change the target display."));
                    return false;
                }
                // The title is re-read from the current snapshot, because a config replayed by
                // HandleDisplayChange may have been saved before the display setup changed.
                cfg.SourceName = src.Title;
                // The source bounds are passed by value, so a resolution change reaches the cast
                // only when HandleDisplayChange rebuilds the projector.
                form = new ScreenProjector(target, src.Screen.Bounds, cfg.SourceName, chkAspect.Checked, chkCursor.Checked, (int)numFps.Value);
            }

            // The old cast is stopped only after the new form is built, so a failed switch leaves
            // the running cast alone; StopProjection also unhooks the old form, so its close
            // cannot reset the fields assigned next.
            StopProjection();
            projector = form;
            current = cfg;
            form.SourceLost += OnSourceLost;
            form.FormClosed += OnProjectorClosed;
            form.Show();

            UpdateUiState();
            UpdateStatus();
            return true;
        }

        void StopProjection()
        {
            // Fields are cleared and events detached before Close, so the closing form does not
            // come back through OnProjectorClosed; when nothing is casting, only the buttons are
            // refreshed.
            if (projector != null)
            {
                ProjectorForm f = projector;
                projector = null;
                current = null;
                f.SourceLost -= OnSourceLost;
                f.FormClosed -= OnProjectorClosed;
                f.Close();
            }
            UpdateUiState();
        }

        void OnProjectorClosed(object sender, FormClosedEventArgs e)
        {
            // Reached when the projector form closes by itself; the sender check ignores forms
            // that have already been replaced.
            if (sender != projector) return;
            projector = null;
            current = null;
            UpdateUiState();
            SetStatus(L.T("投屏已停止。", "Casting stopped."));
        }

        void OnSourceLost(object sender, EventArgs e)
        {
            // BeginInvoke posts the work to this form's message queue, so the projector is closed
            // after the raising code returns rather than from inside it.
            BeginInvoke((Action)delegate
            {
                // Checked inside the posted delegate, since another projector may have replaced
                // this one by the time it runs.
                if (sender != projector) return;
                StopProjection();
                SetStatus(L.T("源窗口已关闭，投屏已停止。", "The source window was closed, so casting stopped."));
                if (rbWindow.Checked) RefreshSources();
            });
        }

        // Display configuration changed: the projector appeared, disappeared, or changed mode.
        void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            // BeginInvoke needs a window handle, so events that arrive before the handle exists
            // are dropped; otherwise the work is marshalled onto the UI thread.
            if (!IsHandleCreated) return;
            BeginInvoke((Action)delegate
            {
                // The event can fire several times in a row while Windows commits a mode change.
                displayChangeTimer.Stop();
                displayChangeTimer.Start();
            });
        }

        void HandleDisplayChange()
        {
            // Runs once after the debounce; if a cast was active, it is stopped and replayed from
            // the saved config without dialogs. For example, when the projector is unplugged,
            // FindMonitor returns null, Start returns false and the status reports the stop.
            RefreshMonitors();
            if (rbDesktop.Checked) RefreshSources();
            if (current == null) return;

            // Copied first because StopProjection sets current to null.
            CastConfig saved = current;
            StopProjection();
            if (Start(saved, false))
            {
                SetStatus(L.T("显示器配置已变化，已自动恢复投屏。", "Display setup changed. Casting resumed automatically."));
            }
            else
            {
                SetStatus(L.T("显示器配置已变化（投影仪可能已断开），投屏已停止。", "Display setup changed (the projector may have disconnected). Casting stopped."));
            }
        }

        void UpdateUiState()
        {
            // While casting, the start button reads as a source switch, because Start replaces the
            // running projector; each option is enabled only in the source mode it affects.
            bool casting = projector != null;
            btnStop.Enabled = casting;
            btnStart.Text = casting ? L.T("⇄  切换投屏内容", "⇄  Switch source") : L.T("▶  开始投屏", "▶  Start casting");
            chkClientOnly.Enabled = rbWindow.Checked;
            chkCursor.Enabled = rbDesktop.Checked;
            numFps.Enabled = rbDesktop.Checked;
        }

        void UpdateStatus()
        {
            // Does nothing when idle, so messages set through SetStatus stay visible until the
            // next cast.
            if (projector == null) return;
            string text = L.T("● 正在投屏：", "● Casting: ") + projector.SourceName + "  →  " + projector.Target.Title;
            ScreenProjector sp = projector as ScreenProjector;
            // Frame rate is appended only once the projector reports a positive measured value,
            // shown with no decimals.
            if (sp != null && sp.ActualFps > 0) text += "   ·   " + sp.ActualFps.ToString("0") + " fps";
            WindowProjector wp = projector as WindowProjector;
            if (wp != null && wp.SourceMinimized) text += L.T("   ⚠ 源窗口已最小化，请将其还原", "   ⚠ The source window is minimized. Please restore it");
            status.Text = text;
        }

        void SetStatus(string text) { status.Text = text; }
        void Warn(string text) { MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }

        // ------------------------------------------------------------------ system helpers

        ToolStripDropDownButton BuildLanguageMenu()
        {
            // Each menu item calls ChangeLanguage with the key "auto", "zh" or "en"; the item
            // whose key equals L.Preference starts checked.
            ToolStripDropDownButton menu = new ToolStripDropDownButton(
                L.Zh ? "语言：中文" : "Language: English") { Alignment = ToolStripItemAlignment.Right, ToolTipText = "语言 / Language" };
            KeyValuePair<string, string>[] options = new KeyValuePair<string, string>[]
            {
                new KeyValuePair<string, string>("auto", "跟随系统 / Follow system"),
                new KeyValuePair<string, string>("zh", "中文"),
                new KeyValuePair<string, string>("en", "English")
            };
            foreach (KeyValuePair<string, string> option in options)
            {
                // Copied into a local declared inside the loop, so each click delegate captures
                // its own key.
                string pref = option.Key;
                ToolStripMenuItem it = new ToolStripMenuItem(option.Value) { Checked = L.Preference == pref };
                it.Click += delegate { ChangeLanguage(pref); };
                menu.DropDownItems.Add(it);
            }
            return menu;
        }

        void ChangeLanguage(string preference)
        {
            // A choice equal to L.Preference is ignored; any other choice is saved before anything
            // else, and when the resulting language equals L.Zh only L.Preference is updated, with
            // no restart.
            if (preference == L.Preference) return;
            bool wantZh = preference == "zh" || (preference == "auto" && L.SystemIsChinese);
            L.Save(preference);
            if (wantZh == L.Zh) { L.Preference = preference; return; }

            // busy only changes the dialog wording, warning that the cast or playback will end.
            bool busy = projector != null || dlna.ServingLocalPlayback;
            string msg = wantZh
                ? "需要重新启动程序才能切换到中文。"
                  + (busy ? "\n\n当前的投屏 / 播放会中断。" : "") + "\n\n现在重启吗？"
                : "ProjectorCast needs to restart to switch to English."
                  + (busy ? "\n\nCurrent casting / playback will stop." : "") + "\n\nRestart now?";
            DialogResult r = MessageBox.Show(this, msg, "ProjectorCast", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Declining keeps the saved preference, so the new language applies on the next
            // launch.
            if (r != DialogResult.Yes)
            {
                SetStatus(wantZh ? "下次启动时将使用中文。" : "English will be used next time you start the app.");
                return;
            }
            // The projector and DLNA are stopped before Application.Restart, which closes the
            // forms and launches a new instance.
            StopProjection();
            dlna.Shutdown();
            Application.Restart();
        }

        void Identify()
        {
            // Refreshes first so one IdentifyForm opens for each display currently connected.
            RefreshMonitors();
            foreach (MonitorInfo m in monitors) new IdentifyForm(m).Show();
        }

        void SetExtendMode()
        {
            // Runs DisplaySwitch.exe /extend from the system folder; if it cannot be started, it
            // falls back to opening the Win+P panel. The list refresh then comes from
            // DisplaySettingsChanged.
            string displaySwitch = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "DisplaySwitch.exe");
            if (TryStart(displaySwitch, "/extend"))
            {
                SetStatus(L.T("已请求切换到扩展模式，稍候显示器列表会自动刷新。", "Switching to Extend mode. The display list will refresh shortly."));
                return;
            }
            SendWinKey(0x50 /* P */); // Win+P
        }

        void OpenWirelessCast()
        {
            // Only opens the panel; the new display appears in the target list after the
            // connection is made and DisplaySettingsChanged fires.
            SendWinKey(0x4B /* K */); // Win+K opens the "Connect" (wireless projection) panel
            SetStatus(L.T("已打开无线投放面板。连接成功后请在 Win+P 中选择“扩展”，然后在上方选择该显示器。",
                          "Opened the wireless cast panel. After connecting, choose \"Extend\" in Win+P, then select that display above."));
        }

        private static void SendWinKey(byte vk)
        {
            // Synthesizes the chord in order: Win down, key down, key up, Win up, so the system
            // sees Win held while the key is pressed.
            Native.keybd_event(0x5B /* VK_LWIN */, 0, 0, UIntPtr.Zero);
            Native.keybd_event(vk, 0, 0, UIntPtr.Zero);
            Native.keybd_event(vk, 0, Native.KEYEVENTF_KEYUP, UIntPtr.Zero);
            Native.keybd_event(0x5B /* VK_LWIN */, 0, Native.KEYEVENTF_KEYUP, UIntPtr.Zero);
        }

        private static bool TryStart(string file, string args)
        {
            try
            {
                // Shell execute lets URIs such as ms-settings: open as well as executables; any
                // exception gives false, which SetExtendMode uses to choose its fallback.
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(file);
                psi.UseShellExecute = true;
                if (args != null) psi.Arguments = args;
                System.Diagnostics.Process.Start(psi);
                return true;
            }
            catch { return false; }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for COM-based features such as the
        /// clipboard and common dialogs.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Returns when MainForm closes, which ends the process.
            Application.Run(new MainForm());
        }
    }
}
