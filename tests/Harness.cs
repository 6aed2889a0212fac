using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Every test starts with no driver, no port and no device, in a registry (Mono's) of the tests'
// own; a device stand-in it starts is stopped when it ends.
public abstract class Harness : IDisposable
{
    public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Reg = Path.Combine(Path.GetTempPath(), "usbdap-test-registry");
    Process _device;

    static Harness()
    {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Reg);
        Environment.SetEnvironmentVariable("PATH", Dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    protected Harness()
    {
        if (Directory.Exists(Reg)) Directory.Delete(Reg, true);
    }

    protected static void Remember(string ip)
    {
        File.WriteAllText(Path.Combine(Dir, "usbdap_target.txt"), ip);
    }

    protected void StartDevice(string ip)
    {
        _device = Process.Start(new ProcessStartInfo(Path.Combine(Dir, "device.exe"), ip) { UseShellExecute = false });
        Assert.True(Until(() => Reachable(ip)), "device stand-in did not start on " + ip);
    }

    protected void StopDevice()
    {
        _device.Kill();
        _device.WaitForExit();
    }

    static bool Reachable(string ip)
    {
        try { using (new TcpClient(ip, 80)) return true; }
        catch (SocketException) { return false; }
    }

    // Runs an exe of the build with no input; returns its output and exit code.
    protected static string Run(string exe, string args, out int code)
    {
        var psi = new ProcessStartInfo(Path.Combine(Dir, exe), args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        using (var p = Process.Start(psi))
        {
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEndAsync();
            string o = p.StandardOutput.ReadToEnd() + err.Result;
            p.WaitForExit();
            code = p.ExitCode;
            return o;
        }
    }

    // Waits, handling the window's messages meanwhile, since its BeginInvoke calls run on this thread.
    protected static bool Until(Func<bool> done, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }
        return done();
    }

    public void Dispose()
    {
        if (_device != null && !_device.HasExited) StopDevice();
    }
}

// MainForm as Program.Main starts it, shown, driven through its controls found by their text.
sealed class Window : IDisposable
{
    public readonly MainForm Form = new MainForm();
    public string Answered;   // the caption of the message box the test answered

    public Window()
    {
        Form.Show();
    }

    public TextBox Ip { get { return Field<TextBox>("_ip"); } }
    public string Log { get { return Field<TextBox>("_log").Text; } }
    public string State { get { return Field<Label>("_state").Text; } }

    T Field<T>(string name)
    {
        return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
    }

    public static Control Find(string text)
    {
        return Application.OpenForms.Cast<Form>().SelectMany(All).FirstOrDefault(c => c.Text.Replace("&", "") == text);
    }

    static Control[] All(Control c)
    {
        return c.Controls.Cast<Control>().SelectMany(All).Concat(c.Controls.Cast<Control>()).ToArray();
    }

    public void Click(string text)
    {
        var c = Find(text);
        var link = c as LinkLabel;
        if (link == null) ((Button)c).PerformClick();
        else typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
    }

    // Presses the button of the next message box that opens.
    public void Answer(string button)
    {
        var t = new System.Windows.Forms.Timer { Interval = 200 };
        t.Tick += (s, e) =>
        {
            var pressed = Find(button) as Button;
            if (pressed == null) return;
            t.Stop();
            Answered = pressed.FindForm().Text;
            pressed.PerformClick();
        };
        t.Start();
    }

    public void Dispose()
    {
        ((CheckBox)Find("自动重连")).Checked = false;
        Form.Dispose();
    }
}
