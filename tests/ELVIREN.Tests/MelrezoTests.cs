/*
 * End-to-end tests of the Melrezo node. MelrezoNode starts the MelrezoApi process on a free port,
 * with its own folder and the key k1, and writes the node's settings.json under a private data
 * folder. AddRun places a run in the API folder, and Run launches Melrezo.Hosting.dll as a child
 * process, then stops it by creating a shutdown file. The tests judge what the node did from the
 * lines in each run's events.log: start, log, exit, abort and fail. One test uses PackageCache
 * directly instead of going through the node.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;

namespace ELVIREN.Tests;

/// <summary>The node (018) as a process against stubs/MelrezoApi, with settings and packages in a folder of its own.</summary>
public sealed class MelrezoNode : IDisposable
{
    private readonly Process api;
    /// <summary>
    /// Run points XDG_DATA_HOME at this folder, so the node reads the settings.json written under
    /// home/melrezo rather than a user's own data folder.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("node").FullName;
    private readonly StringBuilder output = new();
    public string Folder { get; } = Directory.CreateTempSubdirectory("melrezo").FullName;
    public string Url { get; }

    public MelrezoNode()
    {
        var port = StandIn.FreePort();
        Url = $"http://127.0.0.1:{port}/";
        api = StandIn.Start("MelrezoApi.dll", $"--port {port} --folder {Folder} --key k1");
        Directory.CreateDirectory(Path.Combine(home, "melrezo"));
        // ApiUrl sends the node to the API process started just above.
        File.WriteAllText(Path.Combine(home, "melrezo", "settings.json"), $"{{\"ApiUrl\":\"{Url}\",\"NodeName\":\"test\",\"PollDelay\":200}}");
    }

    public string Output { get { lock (output) return output.ToString(); } }

    /// <summary>A run for the API to hand out: the package's files (manifest included) and run.json.</summary>
    public string AddRun(string name, IDictionary<string, string> files, string runJson, string packageFolder = null)
    {
        var run = Directory.CreateDirectory(Path.Combine(Folder, "runs", name)).FullName;
        var zipPath = Path.Combine(run, "package.zip");
        // When packageFolder is given, the zip starts out holding that folder's contents.
        // Otherwise, opening in Update mode creates an empty archive. In both cases the given
        // files are added as entries after that.
        if (packageFolder != null) ZipFile.CreateFromDirectory(packageFolder, zipPath, CompressionLevel.Fastest, false);
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Update))
        {
            foreach (var (file, text) in files)
            {
                using var writer = new StreamWriter(zip.CreateEntry(file).Open());
                writer.Write(text);
            }
        }
        File.WriteAllText(Path.Combine(run, "run.json"), runJson);
        return run;
    }

    /// <summary>
    /// A missing events.log means the node has not touched the run yet. Returning an empty array
    /// keeps the polling predicates simple.
    /// </summary>
    public static string[] Events(string run) => File.Exists(Path.Combine(run, "events.log")) ? File.ReadAllLines(Path.Combine(run, "events.log")) : [];

    /// <summary>Runs `melrezo` with the arguments until it exits; with none, asks it to shut down once done() holds.</summary>
    public int Run(Func<bool> done, params string[] arguments)
    {
        // Removes the marker left by an earlier Run, which would otherwise ask the new process to
        // stop straight away.
        File.Delete(Path.Combine(Folder, "shutdown"));
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Melrezo.Hosting.dll"));
        foreach (var a in arguments) info.ArgumentList.Add(a);
        info.Environment["XDG_DATA_HOME"] = home;
        using var node = Process.Start(info)!;
        node.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        node.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        node.BeginOutputReadLine();
        node.BeginErrorReadLine();
        // Polls every 200 ms, up to 200 times (about 40 seconds), until the process exits or
        // done() holds.
        for (var i = 0; i < 200 && !node.HasExited && !done(); i++) Thread.Sleep(200);
        File.WriteAllText(Path.Combine(Folder, "shutdown"), "");
        // The shutdown file is written in every case. The process tree is killed if it has not
        // exited within 60 seconds. The untimed WaitForExit after that also waits for the
        // redirected output to be read to the end, so Output is complete.
        if (!node.WaitForExit(60_000)) node.Kill(true);
        node.WaitForExit();
        return node.ExitCode;
    }

    public void Dispose()
    {
        api.Kill(true);
        api.Dispose();
    }
}

public class MelrezoTests
{
    /// <summary>
    /// The manifest runs job.sh with bash. The scripts passed in answer the argument "list" with a
    /// JSON job list, which the node reads to learn the package's job types.
    /// </summary>
    private static Dictionary<string, string> Package(string name, string script) => new()
    {
        ["melrezo.manifest.json"] = $$"""{"name":"{{name}}","version":"1.0.0","type":"Executable","application":"job.sh","applicationPath":"job.sh","runner":"bash"}""",
        ["job.sh"] = script,
    };

    [Fact]
    public void Node_installs_and_runs_a_package_aborts_a_cancelled_run_and_reports_a_package_whose_job_list_fails()
    {
        using var node = new MelrezoNode();
        // set-apikey ends on its own, so done is simply true. The stored key k1 matches the --key
        // the API was started with.
        Assert.Equal(0, node.Run(() => true, "set-apikey", "k1"));
        // For a run, the script prints the config file given as its second argument with spaces
        // and newlines stripped, writes one line to stderr, sleeps 1.2 seconds and exits with 3.
        // This lets the test check the captured stdout, stderr, exit code and duration.
        var echo = Package("echo-job", """
            if [ "$1" = list ]; then echo '{"ClientVersion":"1.0","Jobs":[{"JobType":"Echo"}]}'; exit 0; fi
            echo "config $(tr -d ' \n' < "$2")"
            echo "to stderr" >&2
            sleep 1.2
            exit 3
            """);
        var ran = node.AddRun("ran", echo, """{"jobType":"Echo","config":{"greeting":"hello"}}""");
        var cancelled = node.AddRun("cancelled", echo, """{"jobType":"Echo","config":{},"cancelled":true}""");
        // This script fails on "list" as well, so the node cannot read the package's job list.
        var broken = node.AddRun("broken", Package("broken-job", "echo 'no jobs here' >&2; exit 1"), """{"jobType":"Echo","config":{}}""");

        var exit = node.Run(() => Events(ran).Any(e => e.StartsWith("exit")) && Events(cancelled).Length > 0 && Events(broken).Length > 0);

        Assert.True(exit == 0, node.Output);
        var events = Events(ran);
        Assert.StartsWith("start ", events[0]);
        // The config the job receives holds the run's own config plus a melrezoApi entry that
        // carries the key.
        Assert.Contains(events, e => e.StartsWith("log out 0 config {\"greeting\":\"hello\",\"melrezoApi\":{\"token\":\"k1\""));
        Assert.Contains("log err 0 to stderr", events);
        Assert.Matches("^exit 3 ", events[^1]);
        // The third field of the exit line is the duration. The 1.2-second sleep makes 1200 its
        // lower bound.
        Assert.InRange(long.Parse(events[^1].Split(' ')[2]), 1200, 60_000);
        // A run marked as cancelled produces a single abort event, with no start or log lines.
        Assert.Equal(["abort"], Events(cancelled));
        Assert.StartsWith("fail ", Assert.Single(Events(broken)));
        Assert.Contains("no jobs here", Events(broken)[0]);
    }

    private static string[] Events(string run) => MelrezoNode.Events(run);

    [Fact]
    public void Node_goes_on_polling_when_it_cannot_reconnect_after_timing_out()
    {
        using var node = new MelrezoNode();
        node.Run(() => true, "set-apikey", "k1");
        // The test creates this file in the API folder once the node has connected. It deletes the
        // file after the node reports that reconnecting failed, then adds a run, which has to
        // finish for the test to pass.
        var timeout = Path.Combine(node.Folder, "timeout");
        string run = null;

        var exit = node.Run(() =>
        {
            if (run == null && node.Output.Contains("Reconnecting to Melrezo API failed"))
            {
                File.Delete(timeout);
                run = node.AddRun("after", Package("late-job", "[ \"$1\" = list ] && echo '{\"Jobs\":[{\"JobType\":\"Late\"}]}'; exit 0"), """{"jobType":"Late","config":{}}""");
            }
            else if (run == null && node.Output.Contains("Connected to")) File.WriteAllText(timeout, "");
            return run != null && Events(run).Any(e => e.StartsWith("exit"));
        });

        Assert.True(exit == 0, node.Output);
        Assert.StartsWith("exit 0 ", Events(run)[^1]);
    }

    [Fact]
    public async Task Package_cache_keeps_one_entry_for_a_version_installed_again_and_forgets_what_it_clears()
    {
        var cache = new Melrezo.Hosting.Packages.PackageCache(Directory.CreateTempSubdirectory("packages").FullName, new Melrezo.Hosting.Packages.ZipPackageReader(),
            Microsoft.Extensions.Logging.Abstractions.NullLogger<Melrezo.Hosting.Packages.PackageCache>.Instance);
        // Zip builds a fresh stream for each Install. leaveOpen keeps the buffer usable after the
        // archive is disposed, and Position is rewound so that reading starts at the first byte.
        Stream Zip()
        {
            var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                foreach (var (file, text) in Package("twice", "echo '{\"Jobs\":[{\"JobType\":\"Twice\"}]}'"))
                    using (var writer = new StreamWriter(zip.CreateEntry(file).Open())) writer.Write(text);
            buffer.Position = 0;
            return buffer;
        }

        await cache.Install(Zip());
        await cache.Install(Zip());
        // Installing the same name and version twice leaves a single job.
        Assert.Equal("Twice", Assert.Single(await cache.GetJobs()).JobType);
        await cache.Clear();
        Assert.Empty(await cache.GetPackages());
    }

    [Fact]
    public void Node_with_a_refused_key_tells_how_to_set_one()
    {
        using var node = new MelrezoNode();
        node.Run(() => true, "set-apikey", "wrong");

        // With a refused key, done() never holds, so the loop waits for the node to exit by
        // itself, with code 1 and the hint shown below.
        Assert.Equal(1, node.Run(() => false));
        Assert.Contains("Use 'melrezo set-apikey <key>' to update the API key.", node.Output);
    }

    [Fact]
    public void Node_installs_the_batch_package_lists_its_jobs_and_runs_one()
    {
        using var node = new MelrezoNode();
        using var sql = new SqlStandIn();
        // The source Shops table has two rows and the destination is empty, so a successful sync
        // leaves two rows there.
        sql.Execute("V2Reports", "CREATE TABLE Shops (Id INT); INSERT INTO Shops VALUES (1), (2)");
        sql.Execute("CSI03", "CREATE TABLE Shops (Id INT)");
        node.Run(() => true, "set-apikey", "k1");
        var config = Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            ConnectionStrings = sql.ConnectionStrings,
            SourceConnection = "V2ReportsConnectionString",
            DestinationConnection = "CSI03ConnectionString",
            JobType = "TableSync",
            TableSyncDetails = new[] { new { SourceTable = "Shops", DestinationTable = "Shops", CompareKeys = "Id" } },
        });
        // the batch's build output (src/ELVIREN.Scrapers.Batch/bin/<configuration>/net10.0) without Playwright's driver, which this job does not use
        var tests = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        // Walks up five levels from the test output folder (framework, configuration, bin, test
        // project, tests) to the repository root. It then reuses the configuration and framework
        // folder names for the batch project's output.
        var output = Path.Combine(tests.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "src", "ELVIREN.Scrapers.Batch", "bin", tests.Parent.Name, tests.Name);
        var package = Directory.CreateTempSubdirectory("batch-package").FullName;
        foreach (var file in Directory.GetFiles(output, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/.playwright/")))
        {
            var target = Path.Combine(package, Path.GetRelativePath(output, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Copying each file to its relative path keeps the build output's folder layout inside
            // the package.
            File.Copy(file, target);
        }
        // No extra files are added, so the package consists of the copied build output, and the
        // config embeds the connection strings.
        var run = node.AddRun("batch", new Dictionary<string, string>(), $$"""{"jobType":"TableSync","config":{{config}}}""", package);

        Assert.Equal(0, node.Run(() => Events(run).Any(e => e.StartsWith("exit"))));
        Assert.StartsWith("start ", Events(run)[0]);
        Assert.True(Events(run)[^1].StartsWith("exit 0 "), string.Join("\n", Events(run)));
        Assert.Equal(2, sql.Query("CSI03", "SELECT * FROM Shops").Rows.Count);
    }
}
