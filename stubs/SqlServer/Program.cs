// Stand-in for SQL Server (a server that can't be had on these machines).
// A console program on 127.0.0.1 that speaks enough TDS 7.4 for Microsoft.Data.SqlClient with Encrypt=False
// (its PRELOGIN answers that it does not encrypt) and hands the SQL on to SQLite: one database file per database
// name in the data folder. It understands only what the ELVIREN batch sends: SQL batches, sp_executesql and stored
// procedures by name (a view of that name answers), SqlBulkCopy (its metadata query, INSERT BULK and the rows), and
// the T-SQL forms in that code, which Translate turns into SQLite's.
//
//   dotnet SqlServer.dll --port 14333 --data ./db [--script AutoRepairSMS=AutoRepairSMS.sql ...] [--log]
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

var port = 14333;
var data = "db";
var scripts = new List<(string Database, string Path)>();
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--data": data = args[++i]; break;
        case "--script": var s = args[++i].Split('=', 2); scripts.Add((s[0], s[1])); break;
        case "--log": Session.Log = true; break;
    }
}

Directory.CreateDirectory(data);
foreach (var (database, path) in scripts)
{
    Session.RunScript(data, database, File.ReadAllText(path));
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, data in {Path.GetFullPath(data)}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new Session(client, data).Run());
}
