/*
 * Starts the stub server as a child dotnet process on a loopback port and blocks until it answers
 * HTTP. The constructor finds a port by briefly binding a listener to port 0, passes it through
 * --urls ahead of the caller's options, and polls one GET endpoint every 100 ms until it succeeds.
 * BaseUrl is the address tests send requests to, and Dispose kills the process and waits for it to
 * end.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace EasyGeneratePaper.Tests.Ocr;

/// <summary>
/// Runs stubs/RemoteServer (the build copies it to RemoteServer/ beside the tests) on a free
/// 127.0.0.1 port with the given start options, e.g. "--OcrToken", "t"; stopped on Dispose.
/// </summary>
public sealed class RemoteServerProcess : IDisposable
{
    private readonly Process _process;

    public string BaseUrl { get; }

    public RemoteServerProcess(params string[] options)
    {
        // Port 0 lets the OS choose a free port; the listener is stopped before the server starts,
        // so the port is only likely to be free, not reserved.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        // DOTNET_HOST_PATH, when set, names the dotnet host that runs the tests; otherwise
        // "dotnet" is looked up on the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet");
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RemoteServer", "RemoteServer.dll"));
        foreach (var argument in new[] { "--urls", BaseUrl, "--Logging:LogLevel:Default", "Warning" }.Concat(options))
        {
            start.ArgumentList.Add(argument);
        }

        _process = Process.Start(start)!;
        using var client = new HttpClient();
        // Only AggregateException is retried, which is what .Result throws for a refused
        // connection; EnsureSuccessStatusCode runs after .Result, so its HttpRequestException
        // escapes at once. Retrying stops after 300 tries (about 30 s of sleeps) or once the
        // process has exited.
        for (var i = 0; ; i++)
        {
            try
            {
                client.GetAsync(BaseUrl + "/api/userLoginLog/saveUserLoginLog").Result.EnsureSuccessStatusCode();
                return;
            }
            catch (AggregateException) when (i < 300 && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        _process.Kill();
        // WaitForExit blocks until the killed server has ended, so it is gone when Dispose
        // returns.
        _process.WaitForExit();
        _process.Dispose();
    }
}
