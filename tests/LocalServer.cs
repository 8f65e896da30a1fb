using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// A listener on a free 127.0.0.1 port that answers every request with Status and Reply and keeps
/// the paths and bodies of the requests it received.
/// </summary>
sealed class LocalServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    internal readonly string Url;
    internal readonly List<string> Paths = new List<string>(), Bodies = new List<string>();
    internal volatile string Reply = "";
    internal volatile int Status = 200;

    internal LocalServer()
    {
        // Port 0 makes the system choose a free port. The probe is stopped so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
        listener.Prefixes.Add(Url); listener.Start();
        // This is a background thread, so it never keeps the process alive.
        new Thread(() => {
            try {
                while (true) {
                    var context = listener.GetContext();
                    // Paths and Bodies are filled under one lock, so their indexes match, and
                    // tests read them from another thread.
                    using (var reader = new StreamReader(context.Request.InputStream)) lock (Paths) { Paths.Add(context.Request.RawUrl); Bodies.Add(reader.ReadToEnd()); }
                    // Reply and Status are read for each request, so a test can change them
                    // between calls.
                    byte[] bytes = App.Utf.GetBytes(Reply); context.Response.StatusCode = Status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close();
                }
            } catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Closing makes GetContext throw, which ends the thread through the empty catch.
    /// </summary>
    public void Dispose() { listener.Close(); }
}
