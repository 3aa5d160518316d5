/*
 * Each Stand runs its own server on a loopback port that was free a moment before, serves
 * Stand.Dir/data unless told otherwise, and stops in Dispose. Use makes the program's Data layer
 * talk to that server.
 */
using System;
using System.Net;
using System.Net.Sockets;
using PritaRex;

// Starts the wkweb stand-in (stubs/WkWeb) on a free loopback port.
public sealed class Stand : IDisposable
{
    public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Four levels above the test output folder, where the osk.exe and cmd.exe stubs that write
    /// logs are found.
    /// </summary>
    public static readonly string Stubs = System.IO.Path.GetFullPath(System.IO.Path.Combine(Dir, "..", "..", "..", "..", "stubs"));
    public readonly string Url;
    readonly WkWeb.Server _server;

    public Stand(string data = null, string token = "MI TIENDA")
    {
        int port = FreePort();
        _server = new WkWeb.Server(port, data ?? System.IO.Path.Combine(Dir, "data"), token);
        Url = "http://127.0.0.1:" + port;
    }

    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Points the program's Data layer at this stand-in, as welnovio.ini would.
    public AppCfg Use()
    {
        AppCfg c = new AppCfg { Dir = Dir, WkWeb = Url };
        c.TokenRo = c.Token;
        Data.Cfg = c;
        Data.Invalidate();
        return c;
    }

    public void Dispose() { _server.Dispose(); }
}
