using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// MainForm shown under Xvfb, with the usbip, WMI and bcdedit stand-ins and, where a test starts
// it, the device stand-in.
public class WindowTests : Harness
{
    Window Started(string ip)
    {
        Remember(ip);
        var w = new Window();
        Assert.True(Until(() => w.Log.Contains("[i] usbip 驱动服务")), w.Log);
        return w;
    }

    Window Connected(string ip)
    {
        StartDevice(ip);
        var w = Started(ip);
        w.Click("连接");
        Assert.True(Until(() => w.State == "已连接 ✓"), w.Log);
        return w;
    }

    [Fact]
    public void StartShowsTheRememberedAddressAndTheSystemState()
    {
        using (var w = Started("127.0.0.2"))
        {
            Assert.Equal("127.0.0.2", w.Ip.Text);
            Assert.Contains("[i] usbip = " + System.IO.Path.Combine(Dir, "usbip.exe"), w.Log);
            Assert.Contains("[i] 系统：Secure Boot=关闭，测试模式=未开启", w.Log);
            Assert.Contains("[i] usbip 驱动服务：未安装；驱动状态：不可用", w.Log);
        }
    }

    [Fact]
    public void ConnectChecksTheAddressThenTheNetwork()
    {
        using (var w = Started("127.0.0.9"))
        {
            w.Ip.Text = "";
            w.Click("连接");
            Assert.Contains("[x] 请先填调试器 IP", w.Log);
            w.Ip.Text = "127.0.0.9";
            w.Click("连接");
            Assert.True(Until(() => w.Log.Contains("[x] 127.0.0.9 连不上")), w.Log);
        }
    }

    [Fact]
    public void ConnectInstallsTheDriverAttachesAndReadsTheVerdict()
    {
        using (var w = Connected("127.0.0.2"))
        {
            Assert.Contains("[ok] 驱动安装完成", w.Log);
            Assert.Contains("\"verdict\":\"last_session_no_dap\"", w.Log);
        }
    }

    [Fact]
    public void DisconnectDetachesEveryPort()
    {
        using (var w = Connected("127.0.0.2"))
        {
            w.Click("断开");
            Assert.True(Until(() => w.State == "空闲" && w.Log.Contains("[ok] 已断开")), w.Log);
            int code;
            Assert.DoesNotContain("Port 0", Run("usbip.exe", "port", out code));
        }
    }

    [Fact]
    public void StatusShowsTheDeviceItsBindingAndItsVerdict()
    {
        using (var w = Connected("127.0.0.2"))
        {
            w.Click("查看状态");
            Assert.True(Until(() => w.Log.Contains("-> usbip://127.0.0.2:3241/1-1")), w.Log);
            Assert.Contains("[*] 设备树：有 CMSIS-DAP ✓", w.Log);
            Assert.Contains("[*] WinUSB 绑定：已绑定 ✓", w.Log);
            Assert.Contains("    上次会话一条 DAP 命令都没有", w.Log);
        }
    }

    [Fact]
    public void AutoReconnectWaitsForAnOfflineDeviceAndAttachesItAgain()
    {
        using (var w = Connected("127.0.0.2"))
        {
            StopDevice();
            Assert.True(Until(() => w.State == "设备离线，等待重连…"), w.Log);
            StartDevice("127.0.0.2");
            Assert.True(Until(() => w.State == "已连接 ✓"), w.Log);
            Assert.Contains("[ok] 设备在线（已绑 WinUSB）", w.Log);
        }
    }

    [Fact]
    public void DeviceLogShowsTheUsbipLinesWithoutHeartbeats()
    {
        using (var w = Connected("127.0.0.2"))
        {
            w.Click("设备日志");
            var box = Application.OpenForms.Cast<Form>().First(f => f.Text == "设备日志 — 127.0.0.2").Controls.OfType<TextBox>().First();
            Assert.True(Until(() => box.Text.Contains("USB/IP: client")), box.Text);
            Assert.DoesNotContain("idle", box.Text);
        }
    }

    [Fact]
    public void TestModeLinkOnlyExplainsWhenTestSigningIsOff()
    {
        using (var w = Started("127.0.0.2"))
        {
            w.Answer("OK");
            w.Click("测试模式：未开启");
            Assert.Equal("测试模式", w.Answered);
            int code;
            Assert.Contains("testsigning             No", Run("bcdedit.exe", "/enum {current}", out code));

            using (var k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
                k.SetValue("UEFISecureBootEnabled", 1, RegistryValueKind.DWord);
            w.Answer("OK");
            w.Click("测试模式：未开启");
            Assert.True(Until(() => w.Answered == "需要先在 BIOS 关闭 Secure Boot"), w.Answered);
            Assert.Contains("[x] 结论：本机 **Secure Boot 开着**", w.Log);
        }
    }

    [Fact]
    public void TestModeLinkTurnsTestSigningOff()
    {
        int code;
        Run("bcdedit.exe", "/set testsigning on", out code);
        using (var w = Started("127.0.0.2"))
        {
            Assert.True(Until(() => Window.Find("测试模式：已开启（点此退出）") != null), w.Log);
            w.Answer("Yes");
            w.Click("测试模式：已开启（点此退出）");
            Assert.True(Until(() => Window.Find("测试模式：已关闭（重启生效）") != null), w.Log);
            Assert.Contains("[ok] 已关闭测试模式", w.Log);
        }
    }

    [Fact]
    public void ReinstallDriverInstallsAMissingDriver()
    {
        using (var w = Started("127.0.0.2"))
        {
            w.Answer("Yes");
            w.Click("重装驱动");
            Assert.True(Until(() => w.Log.Contains("[ok] 驱动已就绪")), w.Log);
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\usbip_vhci_ude"))
                Assert.Equal(3, k.GetValue("Start"));
        }
    }

    [Fact]
    public void FindUsbipOemInfsTakesEachUsbipPackageOnceAndNothingElse()
    {
        string listing = "Published Name:     oem12.inf\nOriginal Name:      usbip_vhci_ude.inf\nProvider Name:      usbip-win project\n\n"
            + "Published Name:     oem7.inf\nOriginal Name:      netwlan.inf\nProvider Name:      Realtek\n\n"
            + "Published Name:     oem12.inf\nOriginal Name:      usbip_vhci_ude.inf\n";
        var found = typeof(MainForm).GetMethod("FindUsbipOemInfs", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { listing });
        Assert.Equal(new[] { "oem12.inf" }, found);
    }
}
