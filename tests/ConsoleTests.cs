using System.IO;
using Xunit;

// UsbDapConnect.exe run as a process, with the usbip stand-in beside it.
public class ConsoleTests : Harness
{
    int _code;

    string Connect(string ip)
    {
        StartDevice(ip);
        return Run("UsbDapConnect.exe", "-ip " + ip, out _code);
    }

    [Fact]
    public void HelpPrintsTheUsage()
    {
        string o = Run("UsbDapConnect.exe", "-h", out _code);
        Assert.Equal(0, _code);
        Assert.Contains("UsbDapConnect.exe -ip <IP>     直接连接", o);
    }

    [Fact]
    public void ConnectInstallsTheDriverAndAttaches()
    {
        string o = Connect("127.0.0.2");
        Assert.Equal(0, _code);
        Assert.Contains("[*] 驱动安装完成", o);
        Assert.Contains("-> usbip://127.0.0.2:3241/1-1", o);
        Assert.Contains("[*] 已连接。", o);
    }

    [Fact]
    public void ConnectRejectsABadOrMissingAddressAndHintsWhenAttachFails()
    {
        Assert.Contains("[x] IP 格式不正确", Run("UsbDapConnect.exe", "-ip \"a b\"", out _code));
        Assert.Equal(1, _code);
        File.Delete(Path.Combine(Dir, "usbdap_target.txt"));
        Assert.Contains("[x] 没有 IP，退出。", Run("UsbDapConnect.exe", "", out _code));
        Assert.Equal(1, _code);
        string o = Run("UsbDapConnect.exe", "-ip 127.0.0.9", out _code);
        Assert.Equal(1, _code);
        Assert.Contains("[x] 连接失败", o);
        Assert.Contains("排查顺序：", o);
    }

    [Fact]
    public void StatusShowsTheAttachedPort()
    {
        Connect("127.0.0.2");
        string o = Run("UsbDapConnect.exe", "-status", out _code);
        Assert.Contains("Port 00: <Port in Use>", o);
        Assert.Contains("usbip://127.0.0.2:3241/1-1", o);
    }

    [Fact]
    public void DetachLeavesNoPort()
    {
        Connect("127.0.0.2");
        Assert.Contains("[*] 已断开。", Run("UsbDapConnect.exe", "-d", out _code));
        Assert.DoesNotContain("Port 0", Run("usbip.exe", "port", out _code));
    }
}
