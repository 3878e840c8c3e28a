// One client connection of the SQL Server stand-in: login, then SQL batches, RPCs and bulk loads, each run on SQLite.
using System.Data;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public class Session(TcpClient client, string dataFolder)
{
    public static bool Log;
    private const int PacketSize = 4096;
    private readonly NetworkStream stream = client.GetStream();
    private SqliteConnection db;
    private (string Table, List<string> Columns)? pendingBulk;

    public static SqliteConnection Open(string dataFolder, string database)
    {
        // A database name maps to a file of that name plus .db in the data folder, and SQLite
        // creates a missing file, where SQL Server refuses a login to a database that does not
        // exist.
        var connection = new SqliteConnection($"Data Source={Path.Combine(dataFolder, database + ".db")};Default Timeout=60");
        connection.Open();
        return connection;
    }

    /// <summary>Runs a T-SQL script (statements split by GO lines and semicolons) into the database.</summary>
    public static void RunScript(string dataFolder, string database, string script)
    {
        using var connection = Open(dataFolder, database);
        foreach (var statement in Sql.Split(Regex.Replace(script, @"^\s*GO\s*$", ";", RegexOptions.Multiline | RegexOptions.IgnoreCase)))
        {
            using var command = connection.CreateCommand();
            command.CommandText = Sql.Translate(statement);
            command.ExecuteNonQuery();
        }
    }

    public async Task Run()
    {
        try
        {
            while (true)
            {
                var (type, message) = await ReadMessage();
                if (message == null) break;
                var answer = new TdsWriter();
                try
                {
                    switch (type)
                    {
                        case 0x12: await Send(PreLogin()); continue;
                        case 0x10: Login(message, answer); break;
                        case 0x01: Batch(message, answer); break;
                        case 0x03: Rpc(message, answer); break;
                        case 0x07: BulkLoad(message, answer); break;
                        case 0x06: answer.Done(0x20, 0); break;
                        default: throw new NotSupportedException($"TDS message 0x{type:X2}");
                    }
                }
                catch (Exception ex) when (ex is SqliteException or NotSupportedException or FormatException or InvalidCastException)
                {
                    if (Log) Console.Error.WriteLine("error: " + ex.Message);
                    // Every failure is reported with error number 50000 and severity 16, not the
                    // number SQL Server would give for that error.
                    answer.Error(ex.Message);
                    answer.Done(TdsWriter.Failed, 0);
                }
                await Send(answer.ToArray());
            }
        }
        catch (IOException) { }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    private async Task<(byte, byte[])> ReadMessage()
    {
        var message = new MemoryStream();
        byte type = 0;
        var header = new byte[8];
        while (true)
        {
            if (!await ReadExactly(header)) return (0, null);
            type = header[0];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!await ReadExactly(body)) return (0, null);
            message.Write(body);
            if ((header[1] & 0x01) != 0) return (type, message.ToArray());
        }
    }

    private async Task<bool> ReadExactly(byte[] buffer)
    {
        try { await stream.ReadExactlyAsync(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    private async Task Send(byte[] data)
    {
        byte id = 1;
        for (var offset = 0; offset < data.Length || offset == 0; offset += PacketSize - 8)
        {
            var length = Math.Min(PacketSize - 8, data.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + length >= data.Length ? 1 : 0);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[6] = id++;
            Array.Copy(data, offset, packet, 8, length);
            await stream.WriteAsync(packet);
            if (length == 0) break;
        }
    }

    private static byte[] PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off), terminator
        byte[][] values = [[16, 0, 0, 0, 0, 0], [0x02], [0x00], [0x00]];
        byte[] tokens = [0x00, 0x01, 0x02, 0x04];
        var result = new List<byte>();
        var offset = tokens.Length * 5 + 1;
        for (var i = 0; i < tokens.Length; i++)
        {
            result.AddRange([tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length]);
            offset += values[i].Length;
        }
        result.Add(0xFF);
        foreach (var v in values) result.AddRange(v);
        return [.. result];
    }

    private void Login(byte[] message, TdsWriter answer)
    {
        // Only the database name is read from LOGIN7; user name and password are never checked,
        // unlike SQL Server, which authenticates the login.
        var r = new TdsReader(message, 68);
        int offset = r.UShort(), length = r.UShort();
        var database = Encoding.Unicode.GetString(message, offset, length * 2);
        if (string.IsNullOrEmpty(database)) database = "master";
        db = Open(dataFolder, database);
        answer.EnvChange(1, database, "master");
        answer.CollationChange();
        // The packet size is always announced as 4096, whatever the client asked for in its login,
        // where SQL Server takes the size the client requests.
        answer.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
        answer.LoginAck();
        answer.Done(0, 0);
    }

    private static int SkipHeaders(byte[] message) => BitConverter.ToInt32(message, 0);

    private void Batch(byte[] message, TdsWriter answer)
    {
        var start = SkipHeaders(message);
        var text = Encoding.Unicode.GetString(message, start, message.Length - start);
        if (Log) Console.Error.WriteLine("batch: " + text);
        Execute(text, [], answer, 0xFD);
        answer.Done(0, 0);
    }

    private void Rpc(byte[] message, TdsWriter answer)
    {
        var r = new TdsReader(message, SkipHeaders(message));
        var nameLength = r.UShort();
        // Of the procedure ids only 10, sp_executesql, is known; SQL Server also accepts others
        // such as sp_prepexec, which are named ? here.
        var procedure = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Chars(nameLength);
        r.UShort();
        var parameters = new List<(string Name, object Value)>();
        while (!r.End)
        {
            var name = r.BVarChar();
            r.Byte();
            parameters.Add((name, r.TypeInfo()()));
        }
        if (Log) Console.Error.WriteLine($"rpc {procedure}: " + string.Join(", ", parameters.Select(p => $"{p.Name}={p.Value}")));

        if (procedure.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            Execute((string)parameters[0].Value, parameters.Skip(2).ToList(), answer, 0xFF);
        }
        else
        {
            // a stored procedure: the view of that name answers it
            Execute($"SELECT * FROM [{procedure.Split('.').Last().Trim('[', ']')}]", parameters, answer, 0xFF);
        }
        answer.ReturnStatus(0);
        answer.Done(0, 0, 0xFE);
    }

    private void Execute(string text, List<(string Name, object Value)> parameters, TdsWriter answer, byte doneToken)
    {
        if (BulkMetadata(text, answer)) return;

        var insertBulk = Regex.Match(text, @"^\s*insert\s+bulk\s+(\S+)\s*\(", RegexOptions.IgnoreCase);
        if (insertBulk.Success)
        {
            pendingBulk = (Sql.Name(insertBulk.Groups[1].Value), []);
            answer.Done(TdsWriter.More, 0, doneToken);
            return;
        }

        foreach (var statement in Sql.Split(text))
        {
            // SET and USE statements are skipped, so session options and a change of database
            // never take effect here as they would on SQL Server.
            if (Regex.IsMatch(statement, @"^\s*(SET|USE)\s", RegexOptions.IgnoreCase)) continue;
            using var command = db.CreateCommand();
            command.CommandText = Sql.Translate(statement);
            foreach (var (name, value) in parameters)
            {
                if (command.CommandText.Contains(name, StringComparison.OrdinalIgnoreCase))
                    command.Parameters.AddWithValue(name, Sql.ToSqlite(value));
            }
            if (Log) Console.Error.WriteLine("sqlite: " + command.CommandText);
            using var reader = command.ExecuteReader();
            if (reader.FieldCount > 0)
            {
                WriteResult(reader, answer, doneToken);
            }
            else
            {
                reader.Close();
                var isChange = Regex.IsMatch(statement, @"^\s*(INSERT|UPDATE|DELETE)\s", RegexOptions.IgnoreCase);
                answer.Done((ushort)(TdsWriter.More | (isChange ? TdsWriter.Count : 0)), Math.Max(0, reader.RecordsAffected), doneToken, 0xC5);
            }
        }
    }

    private static void WriteResult(SqliteDataReader reader, TdsWriter answer, byte doneToken)
    {
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var values = new object[reader.FieldCount];
            reader.GetValues(values);
            rows.Add(values);
        }
        var columns = Enumerable.Range(0, reader.FieldCount)
            .Select(i => Sql.ColumnOf(reader.GetName(i), reader.GetDataTypeName(i), rows.Select(r => r[i])))
            .ToList();
        answer.ColumnMetadata(columns);
        foreach (var row in rows)
        {
            answer.Row(columns, row.Select((v, i) => Sql.FromSqlite(v, columns[i].Kind)).ToArray());
        }
        answer.Done(TdsWriter.More | TdsWriter.Count, rows.Count, doneToken);
    }

    /// <summary>SqlBulkCopy's first query: @@trancount, the table's columns (FMTONLY) and their collations.</summary>
    private bool BulkMetadata(string text, TdsWriter answer)
    {
        var match = Regex.Match(text, @"sp_tablecollations_\d+\s+N'([^']+)'", RegexOptions.IgnoreCase);
        if (!match.Success) return false;
        var table = Sql.Name(match.Groups[1].Value);

        // @@trancount is always answered 0, whatever transaction is open.
        Column[] trancount = [new("", Kind.Int)];
        answer.ColumnMetadata(trancount);
        answer.Row(trancount, [0]);
        answer.Done(TdsWriter.More | TdsWriter.Count, 1, 0xFD);

        using (var command = db.CreateCommand())
        {
            command.CommandText = $"SELECT * FROM [{table}] LIMIT 0";
            using var reader = command.ExecuteReader();
            WriteResult(reader, answer, 0xFD);
        }

        Column[] collations = [new("colid", Kind.Int), new("name", Kind.NVarChar), new("tds_collation", Kind.Binary), new("collation", Kind.NVarChar)];
        answer.ColumnMetadata(collations);
        var count = 0;
        using (var command = db.CreateCommand())
        {
            command.CommandText = $"PRAGMA table_info([{table}])";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var isText = Sql.ColumnOf("", reader.GetString(2), []).Kind == Kind.NVarChar;
                answer.Row(collations, [reader.GetInt32(0) + 1, reader.GetString(1), isText ? TdsWriter.Collation : null, isText ? "SQL_Latin1_General_CP1_CI_AS" : null]);
                count++;
            }
        }
        answer.Done(TdsWriter.More | TdsWriter.Count, count, 0xFD);
        return true;
    }

    /// <summary>The rows that follow INSERT BULK: their COLMETADATA, then ROW tokens, inserted into the table.</summary>
    private void BulkLoad(byte[] message, TdsWriter answer)
    {
        var (table, _) = pendingBulk ?? throw new NotSupportedException("bulk load without INSERT BULK");
        pendingBulk = null;
        var r = new TdsReader(message);
        var names = new List<string>();
        var readers = new List<Func<object>>();
        var inserted = 0;
        using var transaction = db.BeginTransaction();
        while (!r.End)
        {
            var token = r.Byte();
            if (token == 0x81)
            {
                var count = r.UShort();
                for (var i = 0; i < count; i++)
                {
                    r.Int();
                    r.UShort();
                    readers.Add(r.TypeInfo());
                    names.Add(r.BVarChar());
                }
            }
            else if (token == 0xD1)
            {
                using var command = db.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = $"INSERT INTO [{table}] ({string.Join(", ", names.Select(n => $"[{n}]"))}) VALUES ({string.Join(", ", names.Select((_, i) => "@p" + i))})";
                for (var i = 0; i < readers.Count; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, Sql.ToSqlite(readers[i]()));
                }
                inserted += command.ExecuteNonQuery();
            }
            else
            {
                break;
            }
        }
        transaction.Commit();
        if (Log) Console.Error.WriteLine($"bulk: {inserted} rows into {table}");
        answer.Done(TdsWriter.Count, inserted, 0xFD, 0xC5);
    }
}
