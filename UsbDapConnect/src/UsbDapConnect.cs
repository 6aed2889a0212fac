using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class UsbDapConnect {
    // 你的调试器总线号 1-1，如果不是请改这里
    const string BusId = "1-1";

    /// <summary>
    /// Parses flags, relaunches itself elevated if needed, locates usbip.exe, then reports status,
    /// detaches, or attaches bus BusId at the chosen address after checking the driver. Returns 0
    /// on success or after handing off to the elevated copy, and 1 when a step fails; every exit
    /// after the elevation check waits for Enter via Pause.
    /// </summary>
    static int Main(string[] args) {
        Console.OutputEncoding = Encoding.UTF8;
        string ip = null;
        bool detach = false;
        bool status = false;

        // Unknown arguments are skipped silently, and a trailing "-ip" with no value fails the i +
        // 1 check, so the prompt below is used instead. Flags match case-insensitively because a
        // is lowercased, but the IP value is taken from args unchanged.
        for (int i = 0; i < args.Length; i++) {
            string a = args[i].ToLowerInvariant();
            if (a == "-ip" && i + 1 < args.Length) { ip = args[++i]; continue; }
            if (a == "-d" || a == "--detach") { detach = true; continue; }
            if (a == "-status" || a == "-s") { status = true; continue; }
            if (a == "-h" || a == "--help" || a == "/?") { Help(); return 0; }
        }

        // The non-elevated instance starts an elevated copy with the same arguments and exits 0 at
        // once, leaving the real work to the copy. If the user declines the prompt, Process.Start
        // throws and the error path is taken.
        if (!IsAdmin()) {
            try {
                var p = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName);
                p.UseShellExecute = true;
                p.Verb = "runas";
                p.Arguments = JoinArgs(args);
                Process.Start(p);
                return 0;
            } catch (Exception ex) {
                Error("提权被拒绝（需要管理员权限来安装/使用 USB/IP 驱动）：" + ex.Message);
                Pause();
                return 1;
            }
        }

        string usbip = FindUsbip();
        if (usbip == null) {
            Error("找不到 usbip.exe。请把它和本程序放在同一个文件夹（或子目录 usbip-win\\ 里）。");
            Pause();
            return 1;
        }

        // Driver setup files are looked up in the folder that holds usbip.exe.
        string work = Path.GetDirectoryName(usbip);

        // Status wins over detach when both flags are given, and neither one needs an IP.
        if (status) {
            Console.WriteLine(Run(usbip, "port").Trim());
            Pause();
            return 0;
        }
        if (detach) {
            Info("正在断开所有 USB/IP 设备…");
            Run(usbip, "detach -p 0");
            Run(usbip, "detach -p 1");
            Info("已断开。");
            Pause();
            return 0;
        }

        if (string.IsNullOrEmpty(ip)) {
            string last = LoadLastIp();
            Console.Write(string.IsNullOrEmpty(last)
                ? "请输入调试器的 IP（设备屏幕上有，例如 192.168.1.35）："
                : "请输入调试器的 IP（回车沿用上次 " + last + "）：");
            string input = (Console.ReadLine() ?? "").Trim();
            // An empty answer reuses the saved address, which is null if nothing was saved yet.
            ip = string.IsNullOrEmpty(input) ? last : input;
        }
        if (string.IsNullOrEmpty(ip)) {
            Error("没有 IP，退出。");
            Pause();
            return 1;
        }
        // Only letters, digits, dots, colons and hyphens pass, so spaces and quotes, which would
        // break the attach command line built below, are rejected.
        if (!Regex.IsMatch(ip, @"^[A-Za-z0-9.:\-]+$")) {
            Error("IP 格式不正确，退出。");
            Pause();
            return 1;
        }
        // Saved before connecting, so an address that then fails to attach is still offered next
        // time.
        SaveLastIp(ip);

        Info("检查 USB/IP 驱动…");
        if (!DriverReady(usbip)) {
            Info("驱动未就绪，开始安装（会先信任测试证书、开启测试签名）…");
            if (!InstallDriver(usbip, work)) {
                Error("驱动安装失败。请确认：① 以管理员运行 ② 本机未禁用测试签名 ③ 装完需重启一次。");
                Pause();
                return 1;
            }
            Info("驱动安装完成。如果这是第一次安装，Windows 可能要求重启，重启后再运行本程序即可。");
        }

        Info("正在连接 " + ip + " …");
        // Success is judged by text: Run merges stdout and stderr, and any "error" or "fail" in
        // it, in any case, counts as failure. Run's own launch failures start with "error:", so
        // they land here too.
        string result = Run(usbip, "attach -r " + ip + " -b " + BusId);
        if (result.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0
            || result.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0) {
            Error("连接失败，设备返回：\n" + result.Trim());
            Hint(ip);
            Pause();
            return 1;
        }

        // 验证：端口列表里应该有总线号 BusId
        Thread.Sleep(800);
        // After a short wait, the port list is read again to confirm the attach took effect.
        string ports = Run(usbip, "port");
        Console.WriteLine(ports.Trim());
        // The \b on both sides stops "1-1" from matching inside "1-10" or "11-1", because a digit
        // next to it leaves no word boundary.
        if (Regex.IsMatch(ports, @"\b" + BusId + @"\b")) {
            Info("已连接。现在打开 Keil / pyOCD，设备会出现在调试器列表里。");
        } else {
            Error("命令已执行，但列表里没看到设备，可能是设备端没开 DAP 模式或不在同一网段。");
            Hint(ip);
        }
        Pause();
        return 0;
    }

    static void Hint(string ip) {
        Console.WriteLine();
        Console.WriteLine("排查顺序：");
        Console.WriteLine("  1) 浏览器打开 http://" + ip + "/ 能否显示页面（同一网段？）");
        Console.WriteLine("  2) 设备屏幕/USB 设置里是否为 DAP 模式（不是串口模式）");
        Console.WriteLine("  3) 防火墙是否拦了 3241 端口");
        Console.WriteLine("  4) 先运行 de_attach 或本程序 -d 清掉残留再试");
    }

    /// <summary>
    /// Infers driver state from the text of "usbip port": false on "not installed", or when
    /// "driver" and "error" both appear. Anything else, including empty output, counts as ready.
    /// </summary>
    static bool DriverReady(string usbip) {
        string r = Run(usbip, "port");
        if (r.IndexOf("not installed", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        if (r.IndexOf("driver", StringComparison.OrdinalIgnoreCase) >= 0
            && r.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        return true;
    }

    /// <summary>
    /// Prefers a setup script beside usbip.exe. Otherwise it imports usbip_test.pfx into the Root
    /// and TrustedPublisher stores when that file exists, then runs "usbip install". The command
    /// outputs are discarded, and success is decided only by DriverReady after half a second.
    /// </summary>
    static bool InstallDriver(string usbip, string work) {
        string ps = Path.Combine(Path.GetDirectoryName(usbip), "usbip_setup.ps1");
        if (File.Exists(ps)) {
            Run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + ps + "\" -UsbipDir \"" + work + "\"");
        } else {
            // 兜底：直接安装
            string cert = Path.Combine(work, "usbip_test.pfx");
            if (File.Exists(cert)) {
                Run("certutil.exe", "-f -p usbip -importpfx Root \"" + cert + "\"");
                Run("certutil.exe", "-f -p usbip -importpfx TrustedPublisher \"" + cert + "\"");
            }
            Run(usbip, "install");
        }
        Thread.Sleep(500);
        return DriverReady(usbip);
    }

    static string FindUsbip() {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string[] cands = { Path.Combine(dir, "usbip.exe"),
                           Path.Combine(dir, "usbip-win", "usbip.exe"),
                           Path.Combine(dir, "usbip-win", "0.3.6-dev", "usbip.exe"),
                           @"C:\Program Files\usbip-win\usbip.exe" };
        // Candidates are tried in order and the first existing one wins, so a copy beside the
        // executable takes precedence.
        foreach (string c in cands) if (File.Exists(c)) return c;
        return null;
    }

    /// <summary>
    /// Runs the process hidden and returns stdout, a newline, then stderr. Stderr is read
    /// asynchronously while stdout is read to the end, so neither pipe fills up and blocks the
    /// child. A launch failure comes back as text starting "error: " rather than as an exception.
    /// </summary>
    static string Run(string exe, string args) {
        try {
            var psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            using (var proc = Process.Start(psi)) {
                var err = proc.StandardError.ReadToEndAsync();
                string o = proc.StandardOutput.ReadToEnd();
                string e = err.Result;
                proc.WaitForExit(60000);
                return o + "\n" + e;
            }
        } catch (Exception ex) {
            return "error: " + ex.Message;
        }
    }

    /// <summary>
    /// The last address is kept as plain text in this file beside the executable.
    /// </summary>
    static readonly string IniName = "usbdap_target.txt";
    static string IniPath() {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        return Path.Combine(dir, IniName);
    }
    static string LoadLastIp() {
        // Returns the trimmed contents, or null when the file is missing or unreadable.
        try { return File.Exists(IniPath()) ? File.ReadAllText(IniPath()).Trim() : null; }
        catch { return null; }
    }
    static void SaveLastIp(string ip) {
        // Write failures are ignored, so remembering the address never stops a connection.
        try { File.WriteAllText(IniPath(), ip); } catch { }
    }

    static bool IsAdmin() {
        var id = WindowsIdentity.GetCurrent();
        var p = new WindowsPrincipal(id);
        return p.IsInRole(WindowsBuiltInRole.Administrator);
    }
    static string JoinArgs(string[] a) {
        var sb = new StringBuilder();
        foreach (var x in a) { sb.Append('"').Append(x).Append("\" "); }
        return sb.ToString();
    }
    static void Info(string s) { Console.WriteLine("[*] " + s); }
    static void Error(string s) { Console.WriteLine("[x] " + s); }
    /// <summary>
    /// Blocks until Enter so the output stays readable in the separate elevated console window.
    /// </summary>
    static void Pause() { Console.WriteLine(); Console.Write("按回车关闭…"); Console.ReadLine(); }
    static void Help() {
        Console.WriteLine("USB 调试器一键连接（USB/IP）");
        Console.WriteLine("  UsbDapConnect.exe              询问 IP 并连接");
        Console.WriteLine("  UsbDapConnect.exe -ip <IP>     直接连接");
        Console.WriteLine("  UsbDapConnect.exe -d           断开");
        Console.WriteLine("  UsbDapConnect.exe -status      查看挂载");
    }
}
