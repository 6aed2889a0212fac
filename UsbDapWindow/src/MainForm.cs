// csc /target:winexe /nologo /optimize+ /win32manifest:app.manifest /win32icon:app.ico /out:USB调试器_一键连接.exe 一键连接.cs
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;
using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// Attaches a network CMSIS-DAP debugger to this PC through the usbip command-line tool and keeps
/// it attached, all from one WinForms window. Button handlers hand their work to Busy, which runs
/// it on a pool task. That work launches usbip, bcdedit, pnputil, sc and PowerShell as child
/// processes, reads the registry and WMI, and queries the debugger's HTTP endpoints. Results reach
/// the UI only through Append and SetState, which marshal with BeginInvoke. A one-second timer
/// calls Watch, which re-attaches or cleans up based on the flags _wantConnected, _present,
/// _attached, _netFail and _lastAttach, which it shares with DoConnect and DoDetach. Driver setup
/// escalates from a forced install, to uninstall plus reinstall, to enabling test signing, and a
/// boot-stamped flag file records that a reboot is still owed.
/// </summary>
sealed class MainForm : Form
{
    /// <summary>
    /// The address is read fresh on every connect, watch tick and log-window open. It is trimmed,
    /// and rejected if it holds a space, tab or quote, because it is spliced unquoted into usbip
    /// and URL command strings.
    /// </summary>
    readonly TextBox _ip = new TextBox();
    readonly Button _connect = new Button();
    readonly Button _detach = new Button();
    readonly Button _status = new Button();
    readonly CheckBox _auto = new CheckBox();
    readonly TextBox _log = new TextBox();
    readonly Label _state = new Label();
    readonly LinkLabel _testLink = new LinkLabel();
    readonly LinkLabel _fixLink = new LinkLabel();
    readonly LinkLabel _devLogLink = new LinkLabel();

    // 设备日志窗口（按需弹出）/ 自动刷新
    Form _logWin;
    /// <summary>
    /// A timer is created for each log window and is stopped, disposed and nulled in that window's
    /// FormClosed handler.
    /// </summary>
    System.Windows.Forms.Timer _logTimer;
    /// <summary>
    /// Null means no log window is open. RefreshDeviceLog checks this both before and after its
    /// HTTP fetch, so a result arriving after the window closed is dropped.
    /// </summary>
    TextBox _logBox;
    /// <summary>
    /// Address captured when the log window is opened or re-activated. Refreshes keep polling it
    /// even if the main IP box is edited afterwards.
    /// </summary>
    string _logIp = "";

    const string AppVersion = "v14";

    /// <summary>
    /// Full path returned by FindUsbip, or null. Run and StartCaptured launch this executable for
    /// every usbip command.
    /// </summary>
    string _usbip;
    /// <summary>
    /// Set and cleared on the UI thread by Busy. While it is true, Watch skips its ticks, so the
    /// timer never issues usbip commands alongside a button's work.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Set by the timer tick on the UI thread and cleared by the probe task's continuation on a
    /// pool thread. It keeps at most one probe in flight even when a probe (up to 12 s of detaches)
    /// outlasts the one-second interval.
    /// </summary>
    volatile bool _watching;

    /// <summary>
    /// Set by DoConnect and cleared by DoDetach or by connect failures the user must resolve; Watch
    /// does nothing while it is false.
    /// </summary>
    bool _wantConnected;
    /// <summary>
    /// Last observed presence of the CMSIS-DAP node in the PnP tree. Watch acts only when this
    /// value changes.
    /// </summary>
    bool _present;
    bool _attached;
    /// <summary>
    /// Time of the most recent attach launch. Watch waits at least 3 s after it before launching
    /// another, and MinValue lets the first attach go immediately.
    /// </summary>
    DateTime _lastAttach = DateTime.MinValue;
    /// <summary>
    /// Count of consecutive failed reachability probes, reset to zero by any successful probe.
    /// </summary>
    int _netFail;
    /// <summary>
    /// Limits the automatic driver install in DoConnect to once per program run; DoFixDriver resets
    /// it.
    /// </summary>
    bool _installTried;
    /// <summary>
    /// Test-signing state read by the startup background task. EnableTestSigning treats a true
    /// value as already on without asking bcdedit again.
    /// </summary>
    bool _tsAtStart;
    bool _winUsbOk;
    readonly System.Windows.Forms.Timer _watch = new System.Windows.Forms.Timer();

    /// <summary>
    /// Bus id passed to `attach -b`.
    /// </summary>
    const string BusId = "1-1";
    /// <summary>
    /// Passed as `--tcp-port` to every usbip subcommand.
    /// </summary>
    const int Port = 3241;
    /// <summary>
    /// File in the program directory holding the last address used, written by SaveLastIp.
    /// </summary>
    const string IniName = "usbdap_target.txt";

    /// <summary>
    /// Builds the fixed-layout controls, locates usbip, starts a background read of system and
    /// driver state, then starts the watch timer.
    /// </summary>
    public MainForm()
    {
        Text = "AI 无线调试器 · 一键连接";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 516);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        Font = new Font("Microsoft YaHei UI", 9.5F);

        var lab = new Label { Text = "调试器 IP：", Location = new Point(18, 22), AutoSize = true };
        _ip.Location = new Point(110, 18);
        _ip.Size = new Size(180, 28);
        // LoadLastIp returns null when the file is missing or unreadable, and the built-in default
        // is used then.
        _ip.Text = LoadLastIp() ?? "192.168.1.35";

        _connect.Text = "连接";
        _connect.Location = new Point(300, 16);
        _connect.Size = new Size(76, 32);
        _connect.Click += (s, e) => DoConnect();

        _detach.Text = "断开";
        _detach.Location = new Point(382, 16);
        _detach.Size = new Size(76, 32);
        _detach.Click += (s, e) => DoDetach();

        _status.Text = "查看状态";
        _status.Location = new Point(464, 16);
        _status.Size = new Size(88, 32);
        _status.Click += (s, e) => DoStatus();

        _auto.Text = "自动重连";
        _auto.Checked = true;
        _auto.Location = new Point(560, 20);
        _auto.AutoSize = true;

        _state.Text = "空闲";
        _state.Location = new Point(18, 56);
        _state.Size = new Size(604, 24);
        _state.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
        _state.ForeColor = Color.SteelBlue;

        _log.Location = new Point(18, 84);
        _log.Multiline = true;
        _log.ReadOnly = true;
        _log.ScrollBars = ScrollBars.Vertical;
        _log.Size = new Size(604, 368);
        _log.BackColor = Color.White;
        _log.Font = new Font("Consolas", 9F);
        _log.Text =
            "[i] " + AppVersion + "：首次使用会自动装驱动（只弹一次 UAC，管理员权限由本程序自己申请，不必另开 PowerShell）\r\n";

        _testLink.Text = "测试模式：检测中…";
        _testLink.Location = new Point(18, 462);
        _testLink.AutoSize = true;
        _testLink.LinkColor = Color.SteelBlue;
        _testLink.LinkClicked += (s, e) => DoTestMode();

        _fixLink.Text = "重装驱动";
        _fixLink.Location = new Point(556, 462);
        _fixLink.AutoSize = true;
        _fixLink.LinkColor = Color.SteelBlue;
        _fixLink.LinkClicked += (s, e) => DoFixDriver();

        _devLogLink.Text = "设备日志";
        _devLogLink.Location = new Point(300, 462);
        _devLogLink.AutoSize = true;
        _devLogLink.LinkColor = Color.SteelBlue;
        _devLogLink.LinkClicked += (s, e) => DoShowDeviceLog();

        // The three link labels sit on one row at y=462, and the device-log link sits between the
        // test-mode and reinstall links.
        Controls.AddRange(new Control[] { lab, _ip, _connect, _detach, _status, _auto, _state, _log, _testLink, _devLogLink, _fixLink });

        // When usbip is not found, only the Connect button is disabled; the other controls stay
        // active.
        _usbip = FindUsbip();
        if (_usbip == null)
        {
            Append("[x] 找不到 usbip.exe —— 请把它放在本程序同目录（或子目录 usbip-win\\）");
            _connect.Enabled = false;
        }
        else Append("[i] usbip = " + _usbip);

        // 后台读系统/驱动状态（安全启动状态 + usbip 驱动是否可用）
        Task.Run(() =>
        {
            // Every check here may start a child process (bcdedit, PowerShell or usbip) with a
            // timeout of up to 15 s. The checks therefore run on a pool thread, and all results
            // are posted to the UI in one BeginInvoke.
            bool sb = SecureBootOn();
            bool ts = TestSigningOn();
            // This is written before the UI shows anything, but a Connect clicked during startup
            // can read it while it is still false.
            _tsAtStart = ts;
            string svc = UsbipServiceState();
            bool ready = DriverReady();
            string other = OtherVhciSummary();
            BeginInvoke(new Action(() =>
            {
                Append("[i] 系统：Secure Boot=" + (sb ? "开启" : "关闭") + "，测试模式=" + (ts ? "已开启" : "未开启"));
                Append("[i] usbip 驱动服务：" + svc + "；驱动状态：" + (ready ? "可用 ✓" : "不可用（usbip port 打不开）"));
                // The Secure Boot hint is shown only when the driver is unusable and Secure Boot
                // is on.
                if (!ready && sb)
                {
                    Append("[!] 驱动不可用且 Secure Boot 开着：先点「连接」自动重装（本包的 USB/IP 驱动是微软签名版，");
                    Append("    正常情况下**不需要**测试模式；只有设备报 52/39 时才需要动 BIOS）");
                }
                // OtherVhciSummary returns an empty string when nothing matched or WMI failed, so
                // this line is skipped in both cases.
                if (other.Length > 0)
                    Append("[i] 另检出第三方虚拟 USB 控制器：" + other + "（远控软件的 USB 重定向，与 usbip 无关）");
                _testLink.Text = ts ? "测试模式：已开启（点此退出）" : "测试模式：未开启";
            }));
        });

        // 轮询：每秒用一次 TCP 探测看一眼是否拔了；检测到设备离线就无声 detach
        _watch.Interval = 1000;
        // A Windows Forms timer ticks on the UI thread, so Watch can read _ip.Text and
        // _auto.Checked directly before moving the network work onto a task.
        _watch.Tick += (s, e) => Watch();
        _watch.Start();
    }

    /// <summary>
    /// Each gate returns silently. The tick is skipped while a button action runs, when no
    /// connection is wanted, when auto-reconnect is unchecked, when the address is empty or
    /// malformed, or when a previous probe is still running.
    /// </summary>
    void Watch()
    {
        if (_busy) return;
        if (!_wantConnected) return;
        if (!_auto.Checked) return;
        string ip = (_ip.Text ?? "").Trim();
        if (ip.Length == 0) return;
        // The same character check as DoConnect, needed because the address is concatenated into
        // the attach command line.
        if (ip.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0) return;
        if (_watching) return;

        _watching = true;
        Task.Run(() =>
        {
            // Reachability is judged by HTTP port 80 answering within 800 ms, not by the usbip
            // port.
            bool reach = TcpProbe(ip, 80, 800);
            if (!reach)
            {
                _netFail++;
                // Compared with == rather than >= so the offline message is logged once per outage
                // rather than every second.
                if (_netFail == 2)
                    Append("[!] 调试器已断电或离线（" + Port + " 不可达）");
                // Example: probes fail at ticks 1 and 2. Tick 2 logs the message and, if the
                // device was attached or present, detaches ports 0–3. Ticks 3 and later only
                // refresh the state label, because both flags are already false.
                if (_netFail >= 2)
                {
                    if (_attached || _present)
                    {
                        _present = false;
                        _attached = false;
                        Append("[!] 自动清理挂载，等待设备重新上电…");
                        // Four detaches with a 3 s timeout each can hold this task for up to 12 s.
                        // _watching stays true meanwhile, so the ticks in between are skipped.
                        for (int p = 0; p <= 3; p++) Run("--tcp-port " + Port + " detach -p " + p, 3000);
                    }
                    SetState("设备离线，等待重连…", Color.DarkOrange);
                }
                return;
            }

            _netFail = 0;
            bool pnpNow = PnpPresent();
            if (pnpNow)
            {
                // Only the transition from absent to present triggers the WinUSB check and its
                // messages, so a steadily present device is checked once.
                if (!_present)
                {
                    _present = true;
                    _attached = true;
                    _winUsbOk = DapBoundToWinUsb();
                    if (_winUsbOk) { Append("[ok] 设备在线（已绑 WinUSB）"); SetState("已连接 ✓", Color.SeaGreen); }
                    else { Append("[!] 设备在线，但没绑 WinUSB —— Keil 不会列出它；点「连接」会自动绑"); SetState("设备在，但未绑 WinUSB", Color.Firebrick); }
                }
            }
            else
            {
                _present = false;
                // The device answers on the network but has no PnP node, so an attach is
                // relaunched. The throttle limits this to one launch every 3 s, counted from
                // DoConnect's attach as well.
                if ((DateTime.Now - _lastAttach).TotalSeconds < 3) return;
                _lastAttach = DateTime.Now;
                SetState("检测到设备，自动重连…", Color.SteelBlue);
                Append("[*] 自动重连 " + ip + " …");
                // StartCaptured returns immediately without waiting for attach. The new
                // StringBuilder sink is never read, and the output reaches the log only through
                // Append.
                StartCaptured("--tcp-port " + Port + " attach -r " + ip + " -b " + BusId, new StringBuilder());
            }
        }).ContinueWith(t => _watching = false);
    }

    static bool PnpPresent()
    {
        try
        {
            // The query matches any PnP entity whose name contains CMSIS-DAP, and the first row
            // returns true. A WMI exception falls through to false, so a WMI failure reads as
            // "device absent".
            using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%CMSIS-DAP%'"))
                foreach (ManagementObject o in s.Get()) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Validation and saving happen on the UI thread. _wantConnected is set before Busy, so even if
    /// this attempt stops at the network check, Watch keeps retrying in the background.
    /// </summary>
    void DoConnect()
    {
        string ip = (_ip.Text ?? "").Trim();
        if (ip.Length == 0) { Append("[x] 请先填调试器 IP"); return; }
        if (ip.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0) { Append("[x] IP 格式不对：不能含空格或引号"); return; }
        SaveLastIp(ip);
        _wantConnected = true;

        Busy("连接中…", () =>
        {
            Append("[*] 检查网络…");
            // A 1.5 s connect to HTTP port 80 decides reachability. On failure the method returns
            // with _wantConnected still true, and the state text says it will retry.
            if (!TcpProbe(ip, 80, 1500))
            {
                Append("[x] " + ip + " 连不上（HTTP 80 在 1.5 秒内无响应）");
                Append("     1) 浏览器 http://" + ip + "/ 能否打开  2) IP 是否正确  3) 防火墙放行 80 / " + Port);
                SetState("设备不可达（会自动重试）", Color.Firebrick);
                return;
            }
            Append("[ok] " + ip + " 可达（HTTP 80）");

            if (!DriverReady())
            {
                // 已设测试模式但还没重启 ⇒ 重装没用，直接提示「必须重启」
                if (RebootPending())
                {
                    Append("[!] 测试模式已设置，**驱动要重启后才会加载** —— 本次不重复安装");
                    SetState("需要重启电脑（已设置测试模式）", Color.DarkOrange);
                    // Cleared so Watch does not keep launching attaches against a driver that
                    // cannot load before the reboot.
                    _wantConnected = false;
                    PromptReboot();
                    return;
                }
                if (_installTried)
                {
                    Append("[x] 驱动仍不可用（本次已经装过一次，不再重复）");
                    Append("    按上面「结论」那几行处理（关 Secure Boot / 重启 / 点左下「重装驱动」）");
                    SetState("驱动不可用", Color.Firebrick);
                    _wantConnected = false;
                    return;
                }
                SetState("安装驱动…（可能 1-2 分钟）", Color.DarkOrange);
                Append("[*] 驱动未就绪，开始安装…");
                // Set before installing, so a second Connect in the same run reports the failure
                // instead of reinstalling.
                _installTried = true;
                // The usbip directory serves as the working directory where InstallDriver looks
                // for the optional certificate file.
                if (!InstallDriver(Path.GetDirectoryName(_usbip)))
                {
                    Append("[x] 驱动未就绪 —— 原因见上面的结论；按提示修好后点「连接」");
                    SetState("驱动安装失败", Color.Firebrick);
                    _wantConnected = false;
                    return;
                }
                Append("[ok] 驱动安装完成");
            }

            Append("[*] 清理残留挂载…");
            // Stale attachments on ports 0–3 are detached first, so the new attach does not
            // collide with a leftover one.
            for (int p = 0; p <= 3; p++) Run("--tcp-port " + Port + " detach -p " + p, 3000);

            Append("[*] 正在连接 " + ip + " …");
            // Recording the time here makes Watch's 3 s throttle count from this attach, so it
            // does not immediately launch a duplicate.
            _lastAttach = DateTime.Now;
            StartCaptured("--tcp-port " + Port + " attach -r " + ip + " -b " + BusId, new StringBuilder());

            // Polls up to 25 × 400 ms = 10 s for the PnP node and stops at the first sighting. On
            // timeout, _present stays false, so Watch later sees the transition and takes over.
            for (int i = 0; i < 25; i++)
            {
                Thread.Sleep(400);
                if (PnpPresent()) break;
                if (i == 24)
                {
                    Append("[!] 10 秒内没看到设备出现；后台会继续自动重试（每 5 秒）");
                    SetState("等待设备…", Color.DarkOrange);
                    return;
                }
            }
            _present = true;
            _attached = true;

            // 关键：没绑 WinUSB 时，设备管理器里能看到「CMSIS-DAP v2」，
            // 但 Keil / pyOCD 的调试器列表里**没有它**
            Append("[*] 检查 Windows 是否已把虚拟 DAP 绑到 WinUSB…");
            // Windows may bind the driver a little after the node appears, so binding is polled
            // for up to 5 s before the script is run.
            _winUsbOk = WaitDapBound(5000);
            if (!_winUsbOk)
            {
                Append("[!] 设备在，但**没有绑 WinUSB** ⇒ 设备管理器里能看到「CMSIS-DAP v2」，Keil 的调试器列表里却没有");
                Append("    " + DapDeviceInfo());
                Append("[*] 自动绑定 WinUSB（install_winusb.ps1）…");
                _winUsbOk = TryInstallWinUsb();
            }
            // The device's own HTTP report is logged whether or not binding succeeded, to help
            // tell a host-side problem from a device-side one.
            Append("[*] 设备侧账本：" + UsbipVerdict(ip));
            if (_winUsbOk)
            {
                Append("[ok] 已连接 —— CMSIS-DAP v2 已绑 WinUSB，打开 Keil / pyOCD 即可");
                SetState("已连接 ✓", Color.SeaGreen);
            }
            else
            {
                Append("[x] WinUSB 仍未绑上 —— Keil 不会列出这个调试器（原因见上面的输出）");
                SetState("设备在，但 Keil 看不到（未绑 WinUSB）", Color.Firebrick);
            }
        });
    }

    void DoDetach()
    {
        // Cleared on the UI thread before the detach starts, so a tick queued after this click
        // does not re-attach.
        _wantConnected = false;
        Busy("断开中…", () =>
        {
            Append("[*] 断开并清理…");
            // Detaches ports 0–3 without checking which ones are in use; each attempt has a 3 s
            // timeout.
            for (int p = 0; p <= 3; p++) Run("--tcp-port " + Port + " detach -p " + p, 3000);
            _present = false; _attached = false;
            Append("[ok] 已断开（如需再连，点「连接」）");
            SetState("空闲", Color.SteelBlue);
        });
    }

    void DoStatus()
    {
        Busy("读取状态…", () =>
        {
            // PnpPresent is queried a second time for the branch below, so the two results can
            // differ if the device appears or vanishes in between.
            Append("[*] 设备树：" + (PnpPresent() ? "有 CMSIS-DAP ✓" : "没有 CMSIS-DAP"));
            if (PnpPresent())
            {
                // 这两行是排查「Keil 看不到 / 设备管理器有设备」的关键
                Append("[*] 虚拟 DAP：" + DapDeviceInfo());
                Append("[*] WinUSB 绑定：" + (DapBoundToWinUsb() ? "已绑定 ✓（Keil 应该能看到）" : "**未绑定** ✗ —— Keil 不会列出它；点「连接」会自动绑"));
            }
            string ip = (_ip.Text ?? "").Trim();
            // The device-side report is fetched only when an address is filled in. The usbip port
            // listing below is always run.
            if (ip.Length > 0)
            {
                Append("[*] 设备侧 USB/IP 账本（GET /api/usbip）：");
                Append("    " + UsbipVerdict(ip));
            }
            Append("[*] usbip port：");
            // Raw `usbip port` output with up to a 4 s timeout; a timeout shows up here as Run's
            // error line.
            Append(Run("--tcp-port " + Port + " port", 4000).Trim());
        });
    }

    // ---- 测试模式 ----
    static bool TestSigningOn()
    {
        // Runs bcdedit with the 15 s default timeout. Returns true when any line contains both
        // "testsigning" and "Yes", case-insensitive; empty output or a failure to start gives
        // false.
        string s = RunCapture("bcdedit.exe", "/enum {current}");
        foreach (string ln in s.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            if (ln.IndexOf("testsigning", StringComparison.OrdinalIgnoreCase) >= 0
                && ln.IndexOf("Yes", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        return false;
    }

    // 手动退出测试模式 —— 只在确有需要时才做：
    //   代价有二：① 桌面右下角的「测试模式」水印；② 关掉后**自签名的 WinUSB 绑定件**会失效 ⇒
    //   无线调试器（USB 模式）连不上、Keil 看不到它。（usbip 的主驱动本身是微软签名版，不受影响。）
    // 不用这个调试器时点一下关掉，要用再点「连接」即可自动开回来。
    void DoTestMode()
    {
        // The current state is re-read from bcdedit rather than using _tsAtStart, because it may
        // have changed during this run.
        bool on = TestSigningOn();
        if (!on)
        {
            // 若是因为 Secure Boot 打不开的，给出指引而不是笼统一句话
            if (SecureBootOn()) ShowSecureBootBlocked();
            else MessageBox.Show("当前没有开启测试模式。" + "\r\n\r\n" +
                "首次点「连接」时，程序会自动开启（需要重启一次）。", "测试模式",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var r = MessageBox.Show(
            "关闭 Windows 测试模式后：" + "\r\n\r\n" +
            "  · 桌面右下角的“测试模式”水印消失" + "\r\n" +
            "  · 但自签名的 WinUSB 绑定件会失效（USB/IP 主驱动是微软签名版，不受影响）" + "\r\n" +
            "    ⇒ 无线调试器（USB 模式）会连不上，Keil 也看不到它" + "\r\n\r\n" +
            "什么时候该关：不再用无线 USB 调试、要把电脑交回公司/客户时。" + "\r\n" +
            "关掉后想再用：重新点「连接」即可自动开回来（仍需重启一次）。" + "\r\n\r\n" +
            "确定现在关闭？", "退出测试模式",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (r != DialogResult.Yes) return;
        Busy("关闭测试模式…", () =>
        {
            // bcdedit's output is logged, but success is judged only by re-reading the state
            // afterwards.
            string o = RunCapture("bcdedit.exe", "/set testsigning off");
            if (o.Length > 0) Append(o.Trim());
            bool after = TestSigningOn();
            if (!after)
            {
                // Turning test signing off makes a pending "reboot to enable" moot, so the flag
                // file is removed.
                ClearRebootPending();
                // Reset so a later EnableTestSigning does not conclude that test signing is
                // already on.
                _tsAtStart = false;
                Append("[ok] 已关闭测试模式 —— **重启后生效**");
                Append("     重启后 USB/IP 不可用；需要时点「连接」会自动开回来。");
                SetState("测试模式已关闭（重启生效）", Color.SteelBlue);
                BeginInvoke(new Action(() => { _testLink.Text = "测试模式：已关闭（重启生效）"; }));
                return;
            }
            // Reached when bcdedit ran but the setting still reads as on, for example when the
            // command was refused.
            Append("[!] 命令执行了但状态未变，请用管理员命令行确认：bcdedit /enum {current}");
        });
    }

    // ---- 工具 ----
    // 忙碌标志放在 _busy，UI 更新走 BeginInvoke
    void Busy(string stateText, Action work)
    {
        // The check and the set both run on the UI thread, where the button and link handlers call
        // this. A second action started while one is busy is dropped silently.
        if (_busy) return;
        _busy = true;
        _connect.Enabled = _detach.Enabled = _status.Enabled = false;
        SetState(stateText, Color.SteelBlue);
        Task.Run(() =>
        {
            // An exception from the work is logged and shown as an error state. The finally block
            // always re-enables the buttons.
            try { work(); }
            catch (Exception ex) { Append("[x] " + ex.Message); SetState("出错", Color.Firebrick); }
            finally
            {
                // _busy is cleared inside the same UI-thread callback that re-enables the buttons,
                // so Watch cannot resume before the UI is usable again.
                this.BeginInvoke(new Action(() => { _connect.Enabled = _detach.Enabled = _status.Enabled = true; _busy = false; }));
            }
        });
    }
    void SetState(string s, Color c)
    {
        // On a worker thread, the method re-posts itself with BeginInvoke and returns without
        // waiting for the label to change.
        if (InvokeRequired) { BeginInvoke(new Action<string, Color>(SetState), s, c); return; }
        _state.Text = s; _state.ForeColor = c;
    }

    static bool TcpProbe(string host, int port, int timeoutMs)
    {
        try
        {
            using (var c = new TcpClient())
            {
                var ar = c.BeginConnect(host, port, null, null);
                // If the connect does not finish within the timeout, false is returned, and
                // disposing the client abandons the pending attempt.
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                // EndConnect throws when the connection is refused or the host is unresolvable,
                // and the catch turns that into false.
                c.EndConnect(ar);
                return c.Connected;
            }
        }
        catch { return false; }
    }

    static string RunCapture(string exe, string args)
    {
        // Uses a 15 s timeout for the short bcdedit, sc and PowerShell queries.
        return RunCapture(exe, args, 15000);
    }

    // ---- 子进程（捕获输出）----
    static string RunCapture(string exe, string args, int timeoutMs)
    {
        // Stdout and stderr events arrive on separate threads and append to this one builder, so
        // every access goes through its lock.
        var sb = new StringBuilder();
        try
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (var p = new Process())
            {
                p.StartInfo = psi;
                p.OutputDataReceived += (o, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // On timeout the process is killed and whatever output arrived so far is returned,
                // with no timeout marker. Otherwise the parameterless WaitForExit waits until both
                // async output streams are drained.
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } }
                else p.WaitForExit();
            }
        }
        catch (Exception ex) { lock (sb) sb.AppendLine("error: " + ex.Message); }
        lock (sb) return sb.ToString();
    }
    /// <summary>
    /// Same capture pattern as RunCapture, but it always launches _usbip and appends a timeout
    /// line. DriverReady relies on that line to treat a hung usbip as not ready.
    /// </summary>
    string Run(string args, int timeoutMs)
    {
        var sb = new StringBuilder();
        try
        {
            var psi = new ProcessStartInfo(_usbip, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (var p = new Process())
            {
                p.StartInfo = psi;
                p.OutputDataReceived += (o, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } lock (sb) sb.AppendLine("error: timeout " + timeoutMs + " ms"); }
                else p.WaitForExit();
            }
        }
        catch (Exception ex) { lock (sb) sb.AppendLine("error: " + ex.Message); }
        lock (sb) return sb.ToString();
    }
    /// <summary>
    /// Launches usbip without waiting, which suits attach because it keeps running. Each output
    /// line goes to the sink and to the log as it arrives.
    /// </summary>
    void StartCaptured(string args, StringBuilder sink)
    {
        try
        {
            var psi = new ProcessStartInfo(_usbip, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            var p = new Process { StartInfo = psi };
            p.OutputDataReceived += (o, e) => { if (e.Data != null) { lock (sink) sink.AppendLine(e.Data); Append("[i] " + e.Data); } };
            p.ErrorDataReceived += (o, e) => { if (e.Data != null) { lock (sink) sink.AppendLine(e.Data); Append("[i] " + e.Data); } };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // The Exited handler disposes the process object once it ends.
            p.Exited += (o, e) => { p.WaitForExit(); p.Dispose(); };
            p.EnableRaisingEvents = true;
        }
        catch (Exception ex) { Append("[x] 启动 usbip 失败：" + ex.Message); }
    }

    // ---- 驱动 ----
    bool DriverReady()
    {
        // Readiness is judged only by output text. "not installed" or "error" anywhere means not
        // ready, and any other output, including none, means ready. A 4 s hang produces Run's
        // timeout line, which counts as an error.
        string o = Run("--tcp-port " + Port + " port", 4000);
        if (o.IndexOf("not installed", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        if (o.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        return true;
    }
    bool WaitDriverReady(int timeoutMs)
    {
        // With 15000 ms this checks at waited = 0, 700, …, 14700 (22 checks) plus the final one.
        // Each check can take up to 4 s itself, so the real wait is longer than the budget.
        int waited = 0;
        while (waited < timeoutMs)
        {
            if (DriverReady()) return true;
            Thread.Sleep(700);
            waited += 700;
        }
        // 注意：`usbip port` 的返回值**永远是 0**，从不代表成功 ⇒
        // 「驱动未装」会被误判成已就绪 ⇒ 后面的 attach 必然 port=-1 而且报不出排查原因。看输出文本。
        return DriverReady();
    }

    static bool WaitDapBound(int timeoutMs)
    {
        // Polls the registry every 800 ms; for 5000 ms that is checks at 0, 800, …, 4800 (7
        // checks) plus a final one.
        int waited = 0;
        while (waited < timeoutMs)
        {
            if (DapBoundToWinUsb()) return true;
            Thread.Sleep(800);
            waited += 800;
        }
        return DapBoundToWinUsb();
    }

    static string DapServiceName()
    {
        try
        {
            // Returns the Service value of the first instance whose subkey name contains USBIP. It
            // returns an empty string when the key is missing, no instance matches, the value is
            // absent, or the registry read throws.
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_0D28&PID_0204"))
            {
                if (k == null) return "";
                foreach (string inst in k.GetSubKeyNames())
                {
                    if (inst.IndexOf("USBIP", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    using (var d = k.OpenSubKey(inst))
                    {
                        if (d == null) continue;
                        object svc = d.GetValue("Service");
                        return svc == null ? "" : Convert.ToString(svc);
                    }
                }
            }
        }
        catch { }
        return "";
    }

    static string DapDeviceInfo()
    {
        try
        {
            // Describes every instance under this hardware key whose subkey name contains USBIP,
            // joined by a full-width semicolon. Instances without USBIP in the name are skipped.
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_0D28&PID_0204"))
            {
                if (k == null) return "设备树里没有 VID_0D28&PID_0204";
                var sb = new StringBuilder();
                foreach (string inst in k.GetSubKeyNames())
                {
                    if (inst.IndexOf("USBIP", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    using (var d = k.OpenSubKey(inst))
                    {
                        if (d == null) continue;
                        object svc = d.GetValue("Service");
                        object desc = d.GetValue("DeviceDesc");
                        object flags = d.GetValue("ConfigFlags");
                        int f = flags == null ? 0 : Convert.ToInt32(flags);
                        string desc2 = desc == null ? "?" : Convert.ToString(desc);
                        // Keeps only the text after the first ';' in DeviceDesc, so "a;b" becomes
                        // "b", while a value without ';' is shown whole.
                        int p = desc2.IndexOf(';');
                        if (p >= 0) desc2 = desc2.Substring(p + 1);
                        if (sb.Length > 0) sb.Append("；");
                        // A missing Service value is shown as having no driver, and ConfigFlags is
                        // appended only when non-zero.
                        sb.Append(inst + "[" + desc2 + "，驱动=" + (svc == null ? "**无（Code 28）**" : Convert.ToString(svc)) + (f != 0 ? "，ConfigFlags=" + f : "") + "]");
                    }
                }
                return sb.Length == 0 ? "没有 usbip 虚拟设备节点（还没 attach？）" : sb.ToString();
            }
        }
        catch (Exception ex) { return "查询失败：" + ex.Message; }
    }

    // 读调试器自报的 HTTP 接口（/api/usbip、/api/log），失败返回空串
    static string HttpGetText(string url, int timeoutMs)
    {
        try
        {
            // The timeout covers the connect and each read. With the proxy disabled, the request
            // goes straight to the LAN device, and KeepAlive off closes the socket after each
            // call. Any failure, including a non-success HTTP status raised as WebException,
            // returns an empty string.
            var hr = (HttpWebRequest)WebRequest.Create(url);
            hr.Timeout = timeoutMs;
            hr.ReadWriteTimeout = timeoutMs;
            hr.Proxy = null;
            hr.KeepAlive = false;
            using (var resp = hr.GetResponse())
            using (var s = resp.GetResponseStream())
            using (var sr = new StreamReader(s, Encoding.UTF8))
                return sr.ReadToEnd();
        }
        catch { return ""; }
    }

    static string UsbipVerdict(string ip)
    {
        string j = HttpGetText("http://" + ip + "/api/usbip", 4000);
        if (j.Length == 0) return "读不到 /api/usbip（设备固件早于 2026-10-23，或 80 端口不通）";
        j = j.Trim();
        string v;
        // Substring checks run in a fixed order and the first match wins. "reading" is matched as
        // the whole "verdict":"reading" pair so it cannot also match last_session_reading.
        if (j.IndexOf("\"verdict\":\"reading\"", StringComparison.OrdinalIgnoreCase) >= 0) v = "主机正在读 ✓（已在发 DAP 命令）";
        else if (j.IndexOf("connected_no_dap", StringComparison.OrdinalIgnoreCase) >= 0) v = "★ 有人连上了，但**一条 DAP 命令都没有** ⇒ Keil 没有来读 ✗";
        else if (j.IndexOf("last_session_no_dap", StringComparison.OrdinalIgnoreCase) >= 0) v = "上次会话一条 DAP 命令都没有 ⇒ 那次 Keil 没读（当前无客户端）";
        else if (j.IndexOf("last_session_reading", StringComparison.OrdinalIgnoreCase) >= 0) v = "上次会话主机读过 ✓（当前无客户端）";
        else if (j.IndexOf("no_client_ever", StringComparison.OrdinalIgnoreCase) >= 0) v = "★ 开机以来**从没有** usbip 客户端连过 ⇒ 没 attach 上 / 3241 不通 ✗";
        else v = "（无法判读）";
        // The verdict is returned followed by the raw trimmed JSON on its own indented line.
        return v + "\r\n    " + j;
    }

    bool TryInstallWinUsb()
    {
        // The script must sit in the program directory itself, not in the usbip directory used for
        // driver files.
        string script = Path.Combine(AppDir(), "install_winusb.ps1");
        if (!File.Exists(script))
        {
            Append("[x] 缺少 install_winusb.ps1 —— 它应与本程序放在同一目录（安装包里的必备文件）");
            return false;
        }
        // Runs with a 3-minute timeout and -NoElevate. After the pause below, success is judged by
        // re-reading the registry, not by the script's output.
        string o = RunCapture("powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" -NoElevate", 180000);
        if (o.Trim().Length > 0) Append(o.Trim());
        Thread.Sleep(1500);
        return DapBoundToWinUsb();
    }

    static bool DapBoundToWinUsb()
    {
        try
        {
            // Every instance under this hardware key is scanned, not only USBIP-named ones.
            // Service must be WINUSB and the interface GUID list must contain the fixed GUID.
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_0D28&PID_0204"))
            {
                if (k == null) return false;
                foreach (string inst in k.GetSubKeyNames())
                {
                    using (var d = k.OpenSubKey(inst))
                    {
                        if (d == null) continue;
                        object svc = d.GetValue("Service");
                        if (svc == null || !"WINUSB".Equals(Convert.ToString(svc), StringComparison.OrdinalIgnoreCase)) continue;
                        using (var dp = d.OpenSubKey("Device Parameters"))
                        {
                            if (dp == null) continue;
                            // The value is expected as a multi-string; any other registry type
                            // makes the cast null, and the instance is skipped.
                            var guids = dp.GetValue("DeviceInterfaceGUIDs") as string[];
                            if (guids == null) continue;
                            foreach (string g in guids)
                                if (g != null && g.IndexOf("CDB3B5AD-293B-4663-AA36-1AAE46463776", StringComparison.OrdinalIgnoreCase) >= 0)
                                    return true;
                        }
                    }
                }
            }
        }
        catch { }
        return false;
    }

    // 用 `--force` 安装 usbip 驱动，不行则强制卸载后再装一次。
    // 返回是否已就绪。
    bool InstallDriver(string workDir)
    {
        string pfx = Path.Combine(workDir, "usbip_test.pfx");
        // When the certificate file is present it is imported into both the Root and
        // TrustedPublisher stores. RunExternal discards the output and the result.
        if (File.Exists(pfx))
        {
            Append("[*] 信任测试证书（Root / TrustedPublisher）…");
            RunExternal("certutil.exe", "-f -p usbip -importpfx Root \"" + pfx + "\"", 30000);
            RunExternal("certutil.exe", "-f -p usbip -importpfx TrustedPublisher \"" + pfx + "\"", 30000);
        }
        Append("[*] 安装 usbip VHCI(ude) 驱动（--force，会覆盖残留）…");
        // Forced install with a 3-minute timeout. Its output is logged, but success is judged only
        // by the readiness poll that follows.
        string o = Run("install -u -f", 180000);
        if (o.Trim().Length > 0) Append(o.Trim());
        Append("[*] 等驱动节点就绪（最多 15 秒）…");
        if (WaitDriverReady(15000)) return true;

        Append("[!] 等了 15 秒仍打不开 ⇒ 先强制卸载，再强制装一次…");
        string o2 = Run("uninstall -u -f", 120000);
        if (o2.Trim().Length > 0) Append(o2.Trim());
        // A 2 s pause between the forced uninstall and the reinstall.
        Thread.Sleep(2000);
        string o3 = Run("install -u -f", 180000);
        if (o3.Trim().Length > 0) Append(o3.Trim());
        if (WaitDriverReady(15000)) return true;

        // 把当前状态报清楚
        AppendVhciState();

        // 仍打不开 ⇒ 开启测试模式（自动）并要求重启一次
        return EnableTestSigning();
    }

    // ---- 手动「重装驱动」按钮 ----
    // 一条命令搞定重装：先 install --force；仍失败则深度清理残留（停服务、删服务、
    // 清 pnputil 驱动包）再装。**只动 usbip 自己的驱动包**，
    // 不动任何别的厂商 / 别的 USB 设备。
    void DoFixDriver()
    {
        var r = MessageBox.Show(
            "将强制重装 USB/IP 驱动：" + "\r\n\r\n" +
            "  1) 先 `install --force`" + "\r\n" +
            "  2) 仍失败则深度清理（卸载残留 / 删除 usbip 的驱动服务与驱动包）后再装" + "\r\n\r\n" +
            "只动 usbip 自己的驱动，不影响别的 USB 设备。继续？",
            "重装驱动", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes) return;

        // Reset so that after this repair a Connect may attempt its automatic install again.
        _installTried = false;
        Busy("重装驱动…", () =>
        {
            // Clearing the flag stops DoConnect from claiming a reboot is pending;
            // EnableTestSigning inside InstallDriver may set it again.
            ClearRebootPending();
            Append("[*] 第一步：强制安装（install -u --force）…");
            bool ok = InstallDriver(Path.GetDirectoryName(_usbip));
            if (ok)
            {
                Append("[ok] 驱动已就绪 —— 点「连接」即可");
                SetState("驱动已就绪", Color.SeaGreen);
                return;
            }
            Append("[!] 强制安装仍不行 ⇒ 第二步：深度清理残留后再装");
            DeepCleanUsbip();
            Append("[*] 重新安装（install -u --force）…");
            // After the deep clean, only one forced install and a 15 s readiness poll are tried,
            // with no test-signing step.
            string o = Run("install -u -f", 180000);
            if (o.Trim().Length > 0) Append(o.Trim());
            if (WaitDriverReady(15000))
            {
                Append("[ok] 驱动已就绪 —— 点「连接」即可");
                SetState("驱动已就绪", Color.SeaGreen);
            }
            else
            {
                AppendVhciState();
                Append("[x] 深度清理后仍不行 —— 请把整个窗口截图给我们");
                SetState("驱动仍然不可用", Color.Firebrick);
            }
        });
    }

    // ---- 设备日志窗口（按需弹出）----
    // 用的端点：调试器自报的 GET /api/log?tail=300；默认每 2 秒自动刷新。
    void DoShowDeviceLog()
    {
        string ip = (_ip.Text ?? "").Trim();
        if (ip.Length == 0) { Append("[x] 请先填调试器 IP"); return; }

        // An open window is reused. It is re-pointed at the current address, brought to front and
        // refreshed once.
        if (_logWin != null && !_logWin.IsDisposed)
        {
            _logIp = ip;
            _logWin.Text = "设备日志 — " + ip;
            _logWin.Activate();
            RefreshDeviceLog();
            return;
        }

        _logIp = ip;
        _logWin = new Form();
        _logWin.Text = "设备日志 — " + ip;
        _logWin.ClientSize = new Size(940, 620);
        _logWin.StartPosition = FormStartPosition.CenterParent;
        _logWin.Font = new Font("Microsoft YaHei UI", 9F);

        _logBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Font = new Font("Consolas", 9F),
            Dock = DockStyle.Fill,
            BackColor = Color.White
        };

        var bar = new Panel { Dock = DockStyle.Bottom, Height = 40 };
        var btnRefresh = new Button { Text = "刷新", Location = new Point(10, 6), Size = new Size(80, 28) };
        btnRefresh.Click += (s, e) => RefreshDeviceLog();
        // The checkbox stays local; the timer lambda below captures it and reads it on every tick.
        var chkAuto = new CheckBox { Text = "每 2 秒自动刷新", Checked = true, Location = new Point(100, 11), AutoSize = true };
        var btnCopy = new Button { Text = "全选复制", Location = new Point(240, 6), Size = new Size(96, 28) };
        btnCopy.Click += (s, e)
            => { if (_logBox != null && _logBox.TextLength > 0) { _logBox.SelectAll(); _logBox.Copy(); } };
        var hint = new Label
        {
            Text = "来源：GET /api/log?tail=300（设备账本尾部；已滤掉每秒空闲心跳）",
            Location = new Point(350, 12),
            AutoSize = true,
            ForeColor = Color.Gray
        };
        bar.Controls.AddRange(new Control[] { btnRefresh, chkAuto, btnCopy, hint });

        _logWin.Controls.Add(_logBox);
        _logWin.Controls.Add(bar);

        // Ticks every 2 s on the UI thread; the HTTP fetch itself runs on a pool task inside
        // RefreshDeviceLog.
        _logTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        _logTimer.Tick += (s, e) => { if (chkAuto.Checked) RefreshDeviceLog(); };
        _logTimer.Start();
        // Closing the window stops and drops the timer and nulls _logBox, so a fetch still in
        // flight discards its result. A closed non-modal form is disposed, so the next click
        // builds a new window.
        _logWin.FormClosed += (s, e) =>
        {
            if (_logTimer != null) { _logTimer.Stop(); _logTimer.Dispose(); _logTimer = null; }
            _logBox = null;
        };
        _logWin.Show(this);   // 非模态弹出：刷新不卡住主窗口

        RefreshDeviceLog();
    }

    void RefreshDeviceLog()
    {
        if (_logBox == null || _logWin == null || _logWin.IsDisposed) return;
        // The address is copied before the task starts, so a concurrent re-point does not change a
        // fetch midway.
        string ip = _logIp;
        Task.Run(() =>
        {
            // Asks the device for its last 300 log lines with a 6 s timeout.
            string j = HttpGetText("http://" + ip + "/api/log?tail=300", 6000);
            if (j.Length == 0)
                j = "（读取失败：设备不可达 / 80 端口不通 / 固件不支持 /api/log?tail=）";
            var sb = new StringBuilder();
            string prev = "";
            foreach (string t in j.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Keeps lines containing "USB/IP" (case-sensitive), or "client " or "DAP"
                // (case-insensitive), and drops all others.
                bool keep = t.IndexOf("USB/IP", StringComparison.Ordinal) >= 0
                    || t.IndexOf("client ", StringComparison.OrdinalIgnoreCase) >= 0
                    || t.IndexOf("DAP", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!keep) continue;
                // prev changes only for kept lines. So A, A, B gives A, B; A, dropped line, A
                // gives just A; and A, B, A keeps all three.
                if (t == prev) continue;     // 去掉相邻重复行
                sb.AppendLine(t);
                prev = t;
            }
            string filtered = sb.ToString();
            BeginInvoke(new Action(() =>
            {
                // Re-checked on the UI thread, because the window may have closed during the
                // fetch.
                if (_logBox == null || _logWin == null || _logWin.IsDisposed) return;
                if (_logBox.Text == filtered) return;     // 无变化就不动滚动条
                _logBox.Text = filtered;
                // Places the caret at the end and scrolls there, so the newest lines are visible
                // after a change.
                _logBox.SelectionStart = _logBox.TextLength;
                _logBox.ScrollToCaret();
            }));
        });
    }

    // 深度清理：① 强制卸载驱动 ② 停止并删除 VHCI 服务 ③ 删除 DriverStore 里 usbip 的驱动包 ④ 重新扫描设备
    void DeepCleanUsbip()
    {
        Append("[*] 卸载驱动（uninstall -u --force）…");
        // Forced uninstall with a 2-minute timeout, before the services and packages are removed.
        string o = Run("uninstall -u -f", 120000);
        if (o.Trim().Length > 0) Append(o.Trim());

        Append("[*] 停止并删除 usbip 驱动服务…");
        // Both service names are stopped and deleted; only the delete output is logged.
        foreach (string svc in new[] { "usbip_vhci_ude", "usbip_vhci" })
        {
            RunCapture("sc.exe", "stop \"" + svc + "\"");     // 未运行时报错也无妨
            string s = RunCapture("sc.exe", "delete \"" + svc + "\"");
            if (s.Trim().Length > 0) Append("[i] sc delete " + svc + "：" + s.Trim());
        }

        Append("[*] 从 DriverStore 删除 usbip 驱动包…");
        // Lists every driver package, then deletes those whose listing block mentions usbip.
        string listing = RunCapture("pnputil.exe", "/enum-drivers", 60000);
        int cnt = 0;
        foreach (string inf in FindUsbipOemInfs(listing))
        {
            // Each matching package is deleted with /uninstall /force and a 2-minute timeout, and
            // the result is logged.
            string r = RunCapture("pnputil.exe", "/delete-driver " + inf + " /uninstall /force", 120000);
            Append("[i] delete-driver " + inf + "：" + r.Trim());
            cnt++;
        }
        if (cnt == 0) Append("[i] DriverStore 里没有 usbip 的驱动包（已被卸掉）");

        // A device rescan lets Windows rebuild nodes after the packages are gone, followed by a 1
        // s pause.
        RunCapture("pnputil.exe", "/scan-devices", 60000);
        Thread.Sleep(1000);
    }

    // 解析 pnputil /enum-drivers 输出，挑出「属于 usbip」的 oemNN.inf 块
    static List<string> FindUsbipOemInfs(string text)
    {
        var res = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null or empty listing yields an empty list, so DeepCleanUsbip logs that nothing was
        // found.
        if (string.IsNullOrEmpty(text)) return res;
        // Line endings are normalised to '\n' so blank lines can be detected as block separators.
        var lines = text.Replace("\r", "").Split('\n');
        var blk = new StringBuilder();
        foreach (string line in lines)
        {
            // A blank line ends the current block, which is then tested and cleared.
            if (line.Trim().Length == 0) { TakeUsbipInf(blk.ToString(), res, seen); blk.Length = 0; continue; }
            blk.AppendLine(line);
        }
        // The last block is flushed here, because the listing may not end with a blank line.
        TakeUsbipInf(blk.ToString(), res, seen);
        return res;
    }
    static void TakeUsbipInf(string block, List<string> res, HashSet<string> seen)
    {
        if (block.Length == 0) return;
        // A block qualifies if "usbip" appears anywhere in it, case-insensitive.
        if (block.IndexOf("usbip", StringComparison.OrdinalIgnoreCase) < 0) return;
        // The first oemN.inf in the block is taken. For example, a qualifying block naming
        // oem42.inf yields "oem42.inf" in lower case. The set keeps a name that appears in two
        // blocks from being deleted twice.
        var m = Regex.Match(block, @"oem\d+\.inf", RegexOptions.IgnoreCase);
        if (!m.Success) return;
        string inf = m.Value.ToLowerInvariant();
        if (seen.Add(inf)) res.Add(inf);
    }

    // 尝试开启 Windows 测试模式 —— 只在确需时调用（驱动节点建不出来时）。
    // 总是返回 false = 本次未就绪（开成功时需要重启）。
    bool EnableTestSigning()
    {
        // If test signing was on at startup or is on now, enabling it cannot help, so a diagnosis
        // is logged instead.
        if (_tsAtStart || TestSigningOn())
        {
            Append("[x] 结论：**测试模式本来就已经开着** ⇒ 签名这关已过，问题不在签名");
            Append("    真因是 usbip 驱动打不开（usbip port 报 failed to open vhci driver），且 install --force 也没修好");
            Append("    下一步：① 点左下「重装驱动」再试一次");
            Append("            ② 本机若装了向日葵/ToDesk 等远控（会带 USB 重定向驱动），先退出它们再重装");
            Append("            ③ 仍不行按上面的原文截图给我们");
            SetState("驱动节点建不出来（签名已放行）", Color.Firebrick);
            return false;
        }
        Append("[!] 驱动未加载 —— 本包的 USB/IP 驱动是**微软签名**版（实测 Valid），正常不需要测试模式；");
        Append("    只有设备确实报 52/39（签名被拒）时才走下面这步");
        // With Secure Boot on, bcdedit is not even tried, and the instructions are shown instead.
        if (SecureBootOn()) { ShowSecureBootBlocked(); return false; }
        string out1 = RunCapture("bcdedit.exe", "/set testsigning on");
        if (out1.Length > 0) Append(out1.Trim());
        // bcdedit's output is checked for Secure Boot in English and in two Chinese wordings,
        // since the message text depends on the system language.
        if (out1.IndexOf("Secure Boot", StringComparison.OrdinalIgnoreCase) >= 0
            || out1.IndexOf("安全引导") >= 0
            || out1.IndexOf("安全启动") >= 0)
        {
            ShowSecureBootBlocked();
            return false;
        }
        // Success is verified by re-reading bcdedit. A successful enable records the current boot
        // stamp, so DoConnect can tell that the reboot is still owed.
        if (TestSigningOn())
        {
            MarkRebootPending();
            Append("[!] 已开启测试模式 —— **必须重启电脑**驱动才会加载；重启后再点「连接」");
            Append("    之后不想用可以点左下角退出测试模式。");
            SetState("需要重启一次（已开启测试模式）", Color.DarkOrange);
            BeginInvoke(new Action(() => { _testLink.Text = "测试模式：已开启（重启后生效）"; }));
            // 弹确认：提醒必须重启 + 后面还要点一次连接
            PromptReboot();
            // Returns false even on success, because the driver cannot load before the reboot.
            return false;
        }
        Append("[x] 开启测试模式失败 —— 把上面原文截图给我们");
        return false;
    }

    // 测试模式被 Secure Boot 拦住 ⇒ 必须先在 BIOS 关 Secure Boot
    void ShowSecureBootBlocked()
    {
        // The log lines and message box are meant for a worker thread: Append and SetState
        // marshal, and the box is posted with BeginInvoke.
        Append("[x] 结论：本机 **Secure Boot 开着**，Windows 不允许开测试模式 ⇒ **测试签名**的驱动/绑定件装不上");
        Append("    （注意：本包 USB/IP 主驱动是微软签名版，本身不受影响；受影响的是自签名的 WinUSB 绑定件）");
        Append("    需要的话按下面关掉 Secure Boot（一次性）：");
        Append("    ① 重启，开机按 F2 / F10 / Del 进 BIOS（品牌不同）");
        Append("    ② Security（安全）→ Secure Boot → Disabled");
        Append("       选不动的机器：先把 Secure Boot Mode 改成 Custom / Setup Mode，或 Restore/Delete Factory Keys");
        Append("    ③ 存盘退出；回到 Windows 再点「连接」，程序会自动开测试模式并要求重启一次");
        Append("    ④ BIOS 被公司锁死、改不了的：改用 USB 有线连接，或联系我们要一个签名过的包");
        SetState("需要关闭 Secure Boot（BIOS）", Color.Firebrick);
        // Posted without waiting, so the calling worker continues while the box is open.
        BeginInvoke(new Action(() => MessageBox.Show(
            "本机 Secure Boot（安全启动）是开启的。\r\n\r\n" +
            "Secure Boot 开着时 Windows 不允许开测试模式，**测试签名**的驱动/绑定件就装不上。（本包的 USB/IP 主驱动是微软签名版，本身不受影响；受影响的是自签名的 WinUSB 绑定件。）\r\n\r\n" +
            "做法（一次性）：\r\n" +
            "  1) 重启电脑，开机按 F2 / F10 / Del 进 BIOS\r\n" +
            "  2) Security（安全）→ Secure Boot → Disabled\r\n" +
            "     （选不动的：先把 Secure Boot Mode 改成 Custom / Setup Mode，或 Restore Factory Keys）\r\n" +
            "  3) 存盘退出；回到 Windows 再点「连接」，本程序会自动开测试模式并提示重启\r\n\r\n" +
            "如果这台电脑 BIOS 被公司锁定、改不了：\r\n" +
            "  改用 elaphureLink（Keil 里选 CMSIS-DAP DLL，零驱动），或直接用 USB 线连调试器。\r\n\r\n" +
            "注意：开了 BitLocker / 设备加密的机器，改 Secure Boot 可能会要恢复密钥，请先准备好。",
            "需要先在 BIOS 关闭 Secure Boot",
            MessageBoxButtons.OK, MessageBoxIcon.Warning)));
    }

    // 「必须重启」提示 —— testsigning 改动只有重启后才会被内核读到
    void PromptReboot()
    {
        // Posted to the UI thread; the caller does not wait for the answer.
        BeginInvoke(new Action(() =>
        {
            var r = MessageBox.Show(
                "驱动已经装好了，但**必须重启电脑**才会生效。\r\n\r\n" +
                "现在重启吗？（5 秒后自动重启；反悔可在关机提示里取消）\r\n" +
                "选“否”也可以自己手动重启，重启后再打开本程序点「连接」。",
                "需要重启一次",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r == DialogResult.Yes)
            {
                Append("[*] 5 秒后重启电脑…");
                // Schedules a restart in 5 s with a comment string. The box text says the user can
                // still cancel it from the shutdown notice.
                RunCapture("shutdown.exe", "/r /t 5 /c \"AI 无线调试器：重启后驱动生效\"");
            }
        }));
    }

    // 把 usbip 驱动服务、虚拟 DAP 与第三方虚拟 USB 控制器的当前状态报清楚
    void AppendVhciState()
    {
        // DriverReady runs `usbip port` again here, which adds up to 4 s.
        Append("[i] usbip 驱动服务：" + UsbipServiceState() + "；usbip port：" + (DriverReady() ? "能打开 ✓" : "打不开 ✗"));
        Append("[i] 虚拟 DAP：" + DapDeviceInfo());
        string other = OtherVhciSummary();
        if (other.Length > 0) Append("[i] 本机还装着第三方虚拟 USB 控制器：" + other + "（远控软件的 USB 重定向，与 usbip 无关）");
    }

    static string RebootFlagPath()
    {
        // The flag lives under the machine-wide application data folder, so it is found regardless
        // of where the program is placed. A failed CreateDirectory is ignored, and the later file
        // operations fail inside their own try blocks.
        string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AiWirelessDebugger");
        try { Directory.CreateDirectory(d); } catch { }
        return Path.Combine(d, "reboot_pending.txt");
    }
    static long BootStamp()
    {
        // 开机时间戳：用来区分「本次会话刚点过（开机后 testsigning 还在）」和「隔了一次重启」。
        // 精度放到分钟级，够用且不受 NTP 微调影响。
        long t = DateTime.Now.AddMilliseconds(-Environment.TickCount).Ticks;
        // Ticks are 100 ns, so 600000000 ticks is 60 s. A boot computed at 10:03:27.4 rounds down
        // to 10:03:00.
        return t - (t % 600000000L);   // 下取整到 1 分钟
    }
    static void MarkRebootPending()
    {
        // The stamp is written as decimal text, replacing any previous flag.
        try { File.WriteAllText(RebootFlagPath(), BootStamp().ToString()); } catch { }
    }
    static void ClearRebootPending()
    {
        try { string p = RebootFlagPath(); if (File.Exists(p)) File.Delete(p); } catch { }
    }
    static bool RebootPending()
    {
        try
        {
            string p = RebootFlagPath();
            if (!File.Exists(p)) return false;
            long t = 0L;
            // True only when the file parses to a non-zero value equal to the current boot's
            // stamp.
            if (long.TryParse(File.ReadAllText(p).Trim(), out t)
                && t != 0 && t == BootStamp()) return true;   // 时间戳仍是「当前这次开机」⇒ 还没重启
            ClearRebootPending();   // 时间戳变了 / 读不出来 ⇒ 已经重启过，这次没就绪是别的原因
        }
        catch { }
        return false;
    }

    static void RunExternal(string exe, string args, int timeoutMs)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            // Output is redirected but never read and is discarded. The process is killed after
            // the timeout, and every error is swallowed.
            using (var p = Process.Start(psi))
            {
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } }
            }
        }
        catch { }
    }
    static string AppDir()
    {
        // Base directory of the running program; FindUsbip, IniPath and TryInstallWinUsb all
        // resolve files against it.
        return AppDomain.CurrentDomain.BaseDirectory;
    }

    // Secure Boot 开着时 Windows 不允许开测试模式，也装不上自签名驱动。
    // 读得到注册表的 UEFISecureBootEnabled 就以它为准；读不到时再问一次系统。
    static bool SecureBootOn()
    {
        try
        {
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
                if (k != null)
                {
                    object v = k.GetValue("UEFISecureBootEnabled");
                    // A present registry value decides the answer outright: non-zero means on.
                    if (v != null) return Convert.ToInt32(v) != 0;
                }
        }
        catch { }
        try
        {
            // Fallback when the value is missing. Output containing "True" means on; "NA",
            // "False", empty output or errors mean off.
            string o = RunCapture("powershell.exe", "-NoProfile -NonInteractive -Command \"try { (Confirm-SecureBootUEFI) } catch { 'NA' }\"");
            if (o.IndexOf("True", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        catch { }
        return false;
    }

    // 查 usbip 驱动服务（usbip_vhci_ude / usbip_vhci）是否已安装及其启动方式
    static string UsbipServiceState()
    {
        // The usbip_vhci_ude service is checked before usbip_vhci, and the first one found is
        // reported.
        foreach (string svc in new[] { "usbip_vhci_ude", "usbip_vhci" })
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + svc))
                    if (k != null)
                    {
                        object st = k.GetValue("Start");                      // 3 = manual
                        // A Start value of 3 is shown as on-demand, any other value is shown raw,
                        // and a missing value is shown as "?".
                        string s = st == null ? "?" : (Convert.ToInt32(st) == 3 ? "按需启动" : "Start=" + Convert.ToInt32(st));
                        return svc + "（已安装，" + s + "）";
                    }
            }
            catch { }
        return "未安装";
    }

    static string OtherVhciSummary()
    {
        var sb = new StringBuilder();
        try
        {
            // WMI name matching with LIKE; a WMI failure returns whatever was collected, which is
            // usually empty.
            using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%Oray%' OR Name LIKE '%ToDesk%' OR Name LIKE '%Sunlogin%'"))
                foreach (ManagementObject o in s.Get())
                {
                    string n = Convert.ToString(o["Name"]);
                    // Only matched devices whose names also contain USB or VHCI are reported, and
                    // they are joined with a full-width semicolon.
                    if (n.IndexOf("USB", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("VHCI", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (sb.Length > 0) sb.Append("；");
                    sb.Append(n);
                }
        }
        catch { }
        return sb.ToString();
    }

    static string FindUsbip()
    {
        string dir = AppDir();
        string[] cands = {
            Path.Combine(dir, "usbip.exe"),
            Path.Combine(dir, "usbip-win", "usbip.exe"),
            Path.Combine(dir, "usbip-win", "0.3.6-dev", "usbip.exe"),
            @"C:\Program Files\usbip-win\usbip.exe"
        };
        // Candidates are tried in order and the first existing file wins: the program directory,
        // its usbip-win subfolders, then a fixed Program Files path.
        foreach (string c in cands) if (File.Exists(c)) return c;
        return null;
    }

    static string IniPath() { return Path.Combine(AppDir(), IniName); }
    static string LoadLastIp()
    {
        try
        {
            string p = IniPath();
            // Returns the trimmed file content, or null when the file is missing or unreadable.
            return File.Exists(p) ? File.ReadAllText(p).Trim() : null;
        }
        catch { return null; }
    }
    static void SaveLastIp(string ip)
    {
        // Overwrites the file with the bare address; a write failure, such as a read-only program
        // folder, is ignored.
        try { File.WriteAllText(IniPath(), ip); } catch { }
    }

    void Append(string s)
    {
        // Re-posts itself to the UI thread without waiting, so worker lines keep their order.
        // AppendText also scrolls the box to the end.
        if (InvokeRequired) { BeginInvoke(new Action<string>(Append), s); return; }
        _log.AppendText(s + "\r\n");
    }
}
