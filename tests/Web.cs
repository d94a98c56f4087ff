// A local web server for the tests: answers every request with the body set last, and keeps
// what was posted to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public sealed class Web : IDisposable
{
    readonly HttpListener _l = new HttpListener();
    public string Body = "{}";
    public int Code = 200;
    public readonly List<string> Posted = new List<string>();

    public Web()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        _l.Start();
        Environment.SetEnvironmentVariable("STRAFTAT_WEB_BASE", "http://127.0.0.1:" + port);
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (_l.IsListening)
        {
            HttpListenerContext c;
            try { c = _l.GetContext(); } catch { return; }
            // A request still being answered when the server stops is dropped.
            try
            {
                if (c.Request.HttpMethod == "POST") lock (Posted) Posted.Add(new StreamReader(c.Request.InputStream).ReadToEnd());
                var b = Encoding.UTF8.GetBytes(Body);
                c.Response.StatusCode = Code;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
            catch (Exception e) when (e is ObjectDisposedException || e is HttpListenerException) { return; }
        }
    }

    // Runs frames with real time between them until the condition holds, at most 10 s.
    public static bool Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) { Thread.Sleep(50); World.Frames(1); }
        return done();
    }

    public void Dispose()
    {
        _l.Stop();
        Environment.SetEnvironmentVariable("STRAFTAT_WEB_BASE", "http://127.0.0.1:9");
    }
}
