// Stand-in for the wireless CMSIS-DAP debugger, on a loopback address given as the argument.
// USB/IP on TCP 3241 exports one device, bus id 1-1, a CMSIS-DAP v2 (0D28:0204), and counts the
// USBIP_CMD_SUBMIT (DAP) commands of each session; HTTP on 80 serves GET /api/usbip, a verdict on
// those sessions, and GET /api/log?tail=N, the last N lines of its own log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class Device
{
    static readonly List<string> Log = new List<string>();
    static int _open;          // sessions connected now
    static long _openDap;      // DAP commands seen in them
    static long _lastDap = -1; // DAP commands of the last closed session; -1: none closed yet

    static void Main(string[] args)
    {
        var ip = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
        var usbip = new TcpListener(ip, 3241);
        usbip.Start();
        var http = new HttpListener();
        http.Prefixes.Add("http://" + ip + ":80/");
        http.Start();
        new Thread(() => { for (;;) { var c = usbip.AcceptTcpClient(); new Thread(() => Session(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        new Thread(() => { for (int t = 1; ; t++) { Thread.Sleep(1000); Write("idle, up " + t + " s"); } }) { IsBackground = true }.Start();
        for (;;)
        {
            var ctx = http.GetContext();
            string path = ctx.Request.Url.AbsolutePath, body;
            if (path == "/api/usbip") body = Verdict() + "\n";
            else if (path == "/api/log")
            {
                int tail;
                if (!int.TryParse(ctx.Request.QueryString["tail"], out tail)) tail = 100;
                lock (Log) body = string.Join("\n", Log.GetRange(Math.Max(0, Log.Count - tail), Math.Min(tail, Log.Count))) + "\n";
            }
            else { body = "not found\n"; ctx.Response.StatusCode = 404; }
            byte[] b = Encoding.UTF8.GetBytes(body);
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }
    }

    static string Verdict()
    {
        lock (Log)
        {
            string v = _open > 0 ? (_openDap > 0 ? "reading" : "connected_no_dap")
                : _lastDap > 0 ? "last_session_reading" : _lastDap == 0 ? "last_session_no_dap" : "no_client_ever";
            return "{\"verdict\":\"" + v + "\",\"clients\":" + _open + ",\"dap_cmds\":" + _openDap + ",\"last_session_dap_cmds\":" + _lastDap + "}";
        }
    }

    static void Write(string line)
    {
        lock (Log)
        {
            Log.Add(DateTime.Now.ToString("HH:mm:ss ") + line);
            if (Log.Count > 1000) Log.RemoveAt(0);
        }
    }

    static void Session(TcpClient c)
    {
        string who = c.Client.RemoteEndPoint.ToString();
        long dap = 0;
        lock (Log) _open++;
        Write("USB/IP: client " + who + " connected");
        try
        {
            using (c)
            {
                var s = c.GetStream();
                byte[] req = Read(s, 40);
                if (Int(req, 0) != 0x01118003) return;
                string busId = Encoding.ASCII.GetString(req, 8, 32).TrimEnd('\0');
                bool ok = busId == "1-1";
                Write("USB/IP: client " + who + " import of bus id " + busId + (ok ? " ok" : " refused"));
                var rep = new byte[ok ? 320 : 8];
                rep[0] = 0x01; rep[1] = 0x11; rep[3] = 0x03; rep[7] = (byte)(ok ? 0 : 1);
                if (ok)
                {
                    Encoding.ASCII.GetBytes("CMSIS-DAP v2", 0, 12, rep, 8);
                    Encoding.ASCII.GetBytes(busId, 0, busId.Length, rep, 8 + 256);
                    rep[8 + 300] = 0x0D; rep[8 + 301] = 0x28; rep[8 + 302] = 0x02; rep[8 + 303] = 0x04;
                }
                s.Write(rep, 0, rep.Length);
                if (!ok) return;
                for (;;)
                {
                    byte[] h = Read(s, 48);   // USBIP_CMD_SUBMIT / UNLINK header
                    if (Int(h, 0) != 1) continue;
                    lock (Log) { dap++; _openDap++; }
                    if (Int(h, 12) == 0) Read(s, Int(h, 24));   // OUT: the data follows
                }
            }
        }
        catch (IOException) { }
        finally
        {
            lock (Log) { _open--; _openDap -= dap; _lastDap = dap; }
            Write("USB/IP: client " + who + " closed after " + dap + " DAP commands");
        }
    }

    static int Int(byte[] b, int at)
    {
        return b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
    }

    static byte[] Read(Stream s, int n)
    {
        var b = new byte[n];
        for (int got = 0, r; got < n; got += r)
            if ((r = s.Read(b, got, n - got)) == 0) throw new IOException("closed");
        return b;
    }
}
