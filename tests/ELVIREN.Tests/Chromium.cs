/*
 * Starts headless Chromium on a free loopback debugging port and blocks until /json/version
 * answers. Dispose kills the whole process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ELVIREN.Tests;

/// <summary>Debian's Chromium, headless, with a remote debugging port (what Playwright:RemoteURL names).</summary>
public sealed class Chromium : IDisposable
{
    private readonly Process process;
    public string RemoteURL { get; }

    public Chromium()
    {
        // Binding port 0 asks the system for a free port, which is read and released again before
        // Chromium is given it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        RemoteURL = $"http://127.0.0.1:{port}";
        var profile = Directory.CreateTempSubdirectory("chromium").FullName;
        process = Process.Start(new ProcessStartInfo("chromium",
            $"--headless --no-sandbox --disable-gpu --disable-dev-shm-usage --remote-debugging-port={port} --user-data-dir={profile} " +
            "--ignore-certificate-errors --no-first-run --disable-background-networking --disable-component-update --disable-sync about:blank")
        { RedirectStandardError = true, RedirectStandardOutput = true })!;
        // The redirected output is read asynchronously so full pipe buffers don't stall Chromium.
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        using var http = new HttpClient();
        // Up to 100 tries, 200 ms apart, give Chromium about 20 seconds.
        for (var i = 0; i < 100; i++)
        {
            try { http.GetStringAsync(RemoteURL + "/json/version").GetAwaiter().GetResult(); return; }
            catch (HttpRequestException) { Thread.Sleep(200); }
        }
        throw new TimeoutException("Chromium did not open its debugging port");
    }

    public void Dispose()
    {
        // Kill(true) also ends the child processes Chromium starts.
        process.Kill(true);
        process.Dispose();
    }
}
