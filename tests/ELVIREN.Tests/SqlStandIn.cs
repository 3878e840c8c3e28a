using System.Diagnostics;
using ELVIREN.Scrapers.Batch.Core.Models;
using Microsoft.Data.SqlClient;

namespace ELVIREN.Tests;

/// <summary>stubs/SqlServer as a process, with the batch's schema scripts run into a fresh data folder.</summary>
public sealed class SqlStandIn : IDisposable
{
    private readonly Process process;
    public int Port { get; }
    public string Folder { get; } = Directory.CreateTempSubdirectory("sql").FullName;

    public SqlStandIn()
    {
        Port = StandIn.FreePort();
        // Each database name becomes " --script name=path" pointing at Schema/name.sql beside the
        // test binaries, for example " --script CSI03=…/Schema/CSI03.sql".
        var scripts = string.Concat(new[] { "AutoRepairSMS", "V2Reports", "CSI03" }.Select(db => $" --script {db}={Path.Combine(AppContext.BaseDirectory, "Schema", db + ".sql")}"));
        process = StandIn.Start("SqlServer.dll", $"--port {Port} --data {Folder}{scripts}");
    }

    public string ConnectionString(string database) => $"Server=127.0.0.1,{Port};Database={database};User ID=sa;Password=sa;Encrypt=False";

    public ConnectionStrings ConnectionStrings => new()
    {
        AutoRepairSMSConnectionString = ConnectionString("AutoRepairSMS"),
        V2ReportsConnectionString = ConnectionString("V2Reports"),
        CSI03ConnectionString = ConnectionString("CSI03"),
    };

    public int Execute(string database, string sql)
    {
        using var connection = new SqlConnection(ConnectionString(database));
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        return command.ExecuteNonQuery();
    }

    public DataTable Query(string database, string sql)
    {
        using var adapter = new SqlDataAdapter(sql, ConnectionString(database));
        var table = new DataTable();
        // Fill opens and closes the connection itself, so no explicit Open is needed here.
        adapter.Fill(table);
        return table;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, including any children of the dotnet host.
        process.Kill(true);
        process.Dispose();
    }
}
