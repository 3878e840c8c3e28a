// Stand-in for the Melrezo API server (a server that commands other machines): a plain web server on 127.0.0.1 that
// answers the calls of the node (NodeClient) and of its runs' results channel (ResultsChannel), nothing more.
// It hands out the runs it is given in a folder, one folder a run under runs/: package.zip (with its
// melrezo.manifest.json) and run.json ({"jobType": ..., "config": {...}, "cancelled": false}); it writes each run's
// instance id to instance.txt there once assigned, and what the run reported to events.log there, one line an event
// (start, log, exit, fail, abort). A file named shutdown in the folder asks the node to shut down; while a file named
// timeout is there, the node's polls are answered 409 (the node timed out) and its connects 503. Calls without
// "Authorization: Bearer <key>" are refused with 401.
//
//   dotnet MelrezoApi.dll --port 18090 --folder ./melrezo --key KEY
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

var port = 18090;
string folder = ".", key = "";
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--folder": folder = args[++i]; break;
        case "--key": key = args[++i]; break;
    }
}

var runs = Path.Combine(folder, "runs");
Directory.CreateDirectory(runs);
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Melrezo API stand-in listening on 127.0.0.1:{port}, runs in {Path.GetFullPath(runs)}");

while (true)
{
    var context = await listener.GetContextAsync();
    var (status, answer) = Answer(context.Request);
    context.Response.StatusCode = status;
    switch (answer)
    {
        case byte[] bytes:
            context.Response.ContentType = "application/zip";
            await context.Response.OutputStream.WriteAsync(bytes);
            break;
        case not null:
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer)));
            break;
    }
    context.Response.Close();
}

(int, object) Answer(HttpListenerRequest request)
{
    if (request.Headers["Authorization"] != "Bearer " + key) return (401, new { message = "invalid API key" });
    var path = request.Url!.AbsolutePath;
    var body = new StreamReader(request.InputStream).ReadToEnd();
    Match m;
    lock (listener)
    {
        if (File.Exists(Path.Combine(folder, "timeout")) && (path == "/api/nodes/connect" || path.EndsWith("/assign")))
            return path == "/api/nodes/connect" ? (503, new { message = "unavailable" }) : (409, new { message = "node timed out" });
        if (path == "/api/nodes/connect") return (200, new { id = Guid.NewGuid(), organization = "org1", cluster = "default" });
        if (Regex.IsMatch(path, "^/api/[^/]+/nodes/[^/]+/disconnect$")) return (200, new { });
        if (Regex.IsMatch(path, "^/api/[^/]+/nodes/[^/]+/assign$"))
        {
            var assigned = Directory.GetDirectories(runs).Where(r => File.Exists(Path.Combine(r, "run.json")) && !File.Exists(Path.Combine(r, "instance.txt"))).ToList();
            foreach (var run in assigned) File.WriteAllText(Path.Combine(run, "instance.txt"), Guid.NewGuid().ToString());
            return (200, new
            {
                isShutdownRequested = File.Exists(Path.Combine(folder, "shutdown")),
                instances = assigned.Select(r => new { instanceId = File.ReadAllText(Path.Combine(r, "instance.txt")) }),
            });
        }
        if ((m = Regex.Match(path, "^/api/[^/]+/instances/([^/]+)/acquire$")).Success)
        {
            var run = RunOf(m.Groups[1].Value);
            if (run == null) return (404, new { message = "no such instance" });
            var spec = JObject.Parse(File.ReadAllText(Path.Combine(run, "run.json")));
            var manifest = Manifest(run);
            return (200, new
            {
                instanceId = m.Groups[1].Value,
                isCancelledOrTerminated = (bool?)spec["cancelled"] ?? false,
                packageOrg = "org1",
                packageId = (string)manifest["name"],
                packageVersion = (string)manifest["version"],
                jobType = (string)spec["jobType"],
                config = spec["config"] is JObject config ? config.ToString() : (string)spec["config"] ?? "{}",
                environment = "test",
            });
        }
        if ((m = Regex.Match(path, "^/api/[^/]+/packages/([^/]+)/([^/]+)$")).Success)
        {
            var run = Directory.GetDirectories(runs).FirstOrDefault(r => File.Exists(Path.Combine(r, "package.zip"))
                && (string)Manifest(r)["name"] == m.Groups[1].Value && (string)Manifest(r)["version"] == m.Groups[2].Value);
            return run == null ? (404, new { message = "no such package" }) : (200, File.ReadAllBytes(Path.Combine(run, "package.zip")));
        }
        if ((m = Regex.Match(path, "^/api/runs/([^/]+)/events$")).Success)
        {
            var run = RunOf(m.Groups[1].Value);
            if (run == null) return (404, new { message = "no such instance" });
            var lines = JArray.Parse(body).Select(e => (string)e["type"] switch
            {
                "start" => $"start {e["pid"]}",
                "log" => $"log {e["stream"]} {e["index"]} {e["line"]}",
                "exit" => $"exit {e["exitCode"]} {e["durationMilliseconds"]}",
                "fail" => $"fail {e["error"]!.ToString(Formatting.None)}",
                var type => type,
            });
            File.AppendAllLines(Path.Combine(run, "events.log"), lines);
            return (200, new { });
        }
    }
    return (404, new { message = "no such call" });
}

string RunOf(string instanceId) => Directory.GetDirectories(runs)
    .FirstOrDefault(r => File.Exists(Path.Combine(r, "instance.txt")) && File.ReadAllText(Path.Combine(r, "instance.txt")) == instanceId);

JObject Manifest(string run)
{
    using var zip = ZipFile.OpenRead(Path.Combine(run, "package.zip"));
    using var reader = new StreamReader(zip.GetEntry("melrezo.manifest.json")!.Open());
    return JObject.Parse(reader.ReadToEnd());
}
