using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ELVIREN.Tests;

/// <summary>Starts a stand-in from stubs/ (built beside the tests) and waits for its first line.</summary>
public static class StandIn
{
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static Process Start(string dll, string arguments)
    {
        var process = Process.Start(new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, dll)} {arguments}")
        { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // stderr is read asynchronously and echoed, so a full pipe cannot block the child.
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) Console.Error.WriteLine(e.Data); };
        process.BeginErrorReadLine();
        // Blocks until the first stdout line. A line without "listening", or an exit (null),
        // throws.
        if (process.StandardOutput.ReadLine()?.Contains("listening") != true)
            throw new InvalidOperationException(dll + " did not start");
        return process;
    }
}

/// <summary>stubs/Web as a process, answering from a folder of the test's own.</summary>
public sealed class WebStandIn : IDisposable
{
    private readonly Process process;
    public string Folder { get; } = Directory.CreateTempSubdirectory("web").FullName;
    public string Url { get; }
    public string CaFile => Path.Combine(Folder, "ca.pem");

    /// <param name="routes">routes.txt's lines; files: the answers, by name; ca: another stand-in's CA (its ca.pem, key included), signed with instead of a new one.</param>
    public WebStandIn(string routes, IDictionary<string, string> files, string ca = null)
    {
        // routes.txt and the answers are written before the process starts, so they exist at
        // startup.
        File.WriteAllText(Path.Combine(Folder, "routes.txt"), routes);
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(Folder, name), text);
        var port = StandIn.FreePort();
        Url = $"http://127.0.0.1:{port}";
        process = StandIn.Start("Web.dll", $"--port {port} --root {Folder} --ca-out {CaFile}" + (ca == null ? "" : $" --ca {ca}"));
    }

    /// <summary>
    /// Before any request arrives, requests.log may not exist, so this returns an empty array.
    /// </summary>
    public string[] Requests => File.Exists(Path.Combine(Folder, "requests.log")) ? File.ReadAllLines(Path.Combine(Folder, "requests.log")) : [];

    public void Dispose()
    {
        process.Kill(true);
        process.Dispose();
    }
}
