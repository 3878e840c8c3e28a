using System.Diagnostics;
using Newtonsoft.Json;

namespace ELVIREN.Tests;

/// <summary>The batch as its user runs it: `dotnet ELVIREN.Scrapers.Batch.dll run config.json -s`, in a working folder of its own.</summary>
public class BatchRun
{
    /// <summary>
    /// Every BatchRun gets a fresh temporary folder, which this code never deletes.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("batch").FullName;
    public Dictionary<string, string> Environment { get; } = [];

    /// <param name="proxy">the stand-in that the renderers reach through proxies.txt, whose CA the batch trusts</param>
    public BatchRun(WebStandIn proxy = null)
    {
        if (proxy == null) return;
        File.WriteAllText(Path.Combine(Folder, "proxies.txt"), proxy.Url + "\n");
        Environment["SSL_CERT_FILE"] = proxy.CaFile;
        Environment["HTTPS_PROXY"] = proxy.Url;
    }

    public static Dictionary<string, object> Config(SqlStandIn sql, string jobType, object job) => new()
    {
        ["JobType"] = jobType,
        ["ConnectionStrings"] = sql.ConnectionStrings,
        ["FolderPath"] = new { RootPath = Path.Combine(Path.GetTempPath(), "elviren-files", Guid.NewGuid().ToString()) },
        ["Job"] = job,
    };

    public (int ExitCode, string Output, string Error) Run(params string[] arguments)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ELVIREN.Scrapers.Batch.dll"));
        foreach (var a in arguments) info.ArgumentList.Add(a);
        foreach (var (k, v) in Environment) info.Environment[k] = v;
        using var process = Process.Start(info)!;
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // and stall the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    /// <summary>Writes the config (the job's settings flattened beside the rest) and runs it.</summary>
    public (int ExitCode, string Output, string Error) Run(Dictionary<string, object> config, string mode = "ALL")
    {
        // Example: {"JobType":"TableSync","Job":{"SourceConnection":"x"}} becomes
        // {"JobType":"TableSync","SourceConnection":"x","Mode":"ALL"}. A job key with the same
        // name as a top-level key replaces it.
        var flat = Newtonsoft.Json.Linq.JObject.FromObject(config);
        var job = (Newtonsoft.Json.Linq.JObject)flat["Job"]!;
        flat.Remove("Job");
        flat.Merge(job);
        flat["Mode"] = mode;
        var path = Path.Combine(Folder, "config.json");
        File.WriteAllText(path, flat.ToString(Formatting.None));
        var result = Run("run", path, "-s");
        // On failure, the assertion message carries both outputs.
        Assert.True(result.ExitCode == 0, result.Output + result.Error);
        return result;
    }
}
