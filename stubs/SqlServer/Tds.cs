// TDS reading and writing for the SQL Server stand-in: the message framing, the tokens it answers with, and the
// TYPE_INFO forms that SqlClient sends for parameters and bulk rows.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

public enum Kind { Int, BigInt, Bit, Float, Decimal, DateTime, NVarChar, Binary }

public record Column(string Name, Kind Kind, byte Scale = 0);

/// <summary>Reads values from a TDS message.</summary>
public class TdsReader(byte[] data, int position = 0)
{
    public int Position = position;
    public bool End => Position >= data.Length;
    public byte Byte() => data[Position++];
    public ushort UShort() { var v = BitConverter.ToUInt16(data, Position); Position += 2; return v; }
    public int Int() { var v = BitConverter.ToInt32(data, Position); Position += 4; return v; }
    public ulong ULong() { var v = BitConverter.ToUInt64(data, Position); Position += 8; return v; }
    public byte[] Bytes(int n) { var v = data[Position..(Position + n)]; Position += n; return v; }
    public string Chars(int n) => Encoding.Unicode.GetString(Bytes(n * 2));
    public string BVarChar() => Chars(Byte());

    /// <summary>A TYPE_INFO, as a reader of the value that follows it.</summary>
    public Func<object> TypeInfo()
    {
        var type = Byte();
        switch (type)
        {
            case 0x30: return () => (long)Byte();
            case 0x32: return () => Byte() != 0;
            case 0x34: return () => (long)(short)UShort();
            case 0x38: return () => (long)Int();
            case 0x7F: return () => (long)ULong();
            case 0x3E: return () => BitConverter.Int64BitsToDouble((long)ULong());
            case 0x3B: return () => (double)BitConverter.Int32BitsToSingle(Int());
            case 0x3D: return () => DateTimeValue(8);
            case 0x28: return () => Nullable(n => DateTime.MinValue.AddDays(Int24()));
            case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6F:
                Byte();
                return () => Nullable(n => type switch
                {
                    0x24 => new Guid(Bytes(16)).ToString(),
                    0x26 => n switch { 1 => Byte(), 2 => (short)UShort(), 4 => Int(), _ => (long)ULong() },
                    0x68 => Byte() != 0,
                    0x6D => n == 4 ? BitConverter.Int32BitsToSingle(Int()) : BitConverter.Int64BitsToDouble((long)ULong()),
                    _ => DateTimeValue(n),
                });
            case 0x6A: case 0x6C:
                Byte(); Byte();
                var scale = Byte();
                return () => Nullable(n =>
                {
                    var positive = Byte() == 1;
                    var magnitude = new BigInteger(Bytes(n - 1), isUnsigned: true);
                    var value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                    return positive ? value : -value;
                });
            case 0x2A: case 0x29: case 0x2B:
                var timeScale = Byte();
                return () => Nullable(n =>
                {
                    var bytes = Bytes(n);
                    var timeLength = n - (type == 0x29 ? 0 : 3) - (type == 0x2B ? 2 : 0);
                    var ticks = (long)new BigInteger(bytes[..timeLength], isUnsigned: true) * (long)Math.Pow(10, 7 - timeScale);
                    if (type == 0x29) return new DateTime(ticks).ToString("HH:mm:ss.fffffff");
                    var days = bytes[timeLength] | bytes[timeLength + 1] << 8 | bytes[timeLength + 2] << 16;
                    return DateTime.MinValue.AddDays(days).AddTicks(ticks);
                });
            case 0xA5: case 0xA7: case 0xAD: case 0xAF: case 0xE7: case 0xEF:
                var max = UShort();
                if (type is 0xA7 or 0xAF or 0xE7 or 0xEF) Bytes(5);
                Func<byte[], object> convert = type switch
                {
                    0xE7 or 0xEF => b => Encoding.Unicode.GetString(b),
                    0xA7 or 0xAF => b => Encoding.Latin1.GetString(b),
                    _ => b => b,
                };
                if (max != 0xFFFF) return () => { var n = UShort(); return n == 0xFFFF ? DBNull.Value : convert(Bytes(n)); };
                return () =>
                {
                    if (ULong() == ulong.MaxValue) return DBNull.Value;
                    var buffer = new List<byte>();
                    for (var n = Int(); n > 0; n = Int()) buffer.AddRange(Bytes(n));
                    return convert([.. buffer]);
                };
            default:
                // TYPE_INFO forms not handled above, such as xml, sql_variant or table-valued
                // parameters, throw here, where SQL Server accepts them.
                throw new NotSupportedException($"TDS type 0x{type:X2}");
        }
    }

    private int Int24() { var b = Bytes(3); return b[0] | b[1] << 8 | b[2] << 16; }

    private object Nullable(Func<int, object> read)
    {
        var n = Byte();
        return n == 0 ? DBNull.Value : read(n);
    }

    private DateTime DateTimeValue(int n) => n == 4
        ? new DateTime(1900, 1, 1).AddDays(UShort()).AddMinutes(UShort())
        : new DateTime(1900, 1, 1).AddDays(Int()).AddMilliseconds(Math.Round((uint)Int() * 10 / 3.0));
}

/// <summary>Writes the tokens of a server's answer.</summary>
public class TdsWriter
{
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private readonly MemoryStream buffer = new();
    private readonly BinaryWriter w;

    public TdsWriter() => w = new BinaryWriter(buffer, Encoding.Unicode);

    public byte[] ToArray() => buffer.ToArray();
    public void Byte(byte v) => w.Write(v);
    public void UShort(ushort v) => w.Write(v);
    public void Int(int v) => w.Write(v);
    public void Bytes(byte[] v) => w.Write(v);
    public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { UShort((ushort)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    private void Token(byte token, Action<TdsWriter> body)
    {
        var inner = new TdsWriter();
        body(inner);
        var bytes = inner.ToArray();
        Byte(token);
        UShort((ushort)bytes.Length);
        Bytes(bytes);
    }

    public void EnvChange(byte type, string value, string old) => Token(0xE3, t => { t.Byte(type); t.BVarChar(value); t.BVarChar(old); });

    public void CollationChange() => Token(0xE3, t => { t.Byte(7); t.Byte(5); t.Bytes(Collation); t.Byte(0); });

    public void LoginAck() => Token(0xAD, t =>
    {
        t.Byte(1);
        t.Bytes([0x74, 0x00, 0x00, 0x04]);
        t.BVarChar("Microsoft SQL Server");
        t.Bytes([16, 0, 0, 0]);
    });

    public void Error(string message, int number = 50000) => Token(0xAA, t =>
    {
        t.Int(number);
        t.Byte(1);
        t.Byte(16);
        t.UsVarChar(message);
        t.BVarChar("stand-in");
        t.BVarChar("");
        t.Int(1);
    });

    public const ushort More = 0x01, Failed = 0x02, Count = 0x10;

    /// <summary>A DONE token; its command is SELECT (0xC1), or an update (0xC5) where its count is of rows changed.</summary>
    public void Done(ushort status, long rows, byte token = 0xFD, ushort command = 0xC1)
    {
        Byte(token);
        UShort(status);
        UShort(command);
        w.Write(rows);
    }

    public void ReturnStatus(int status) { Byte(0x79); Int(status); }

    public void ColumnMetadata(IReadOnlyList<Column> columns)
    {
        Byte(0x81);
        UShort((ushort)columns.Count);
        foreach (var c in columns)
        {
            Int(0);
            // Every column is sent as nullable, whatever the table declares.
            UShort(0x0009);
            // Types are coarsened: all text goes out as nvarchar(max) with one fixed collation,
            // all decimals as decimal(38) with the column's scale, all binary as varbinary(8000)
            // and all dates as 8-byte datetime, so the lengths, precisions and exact types a SQL
            // Server table declares are not kept.
            switch (c.Kind)
            {
                case Kind.Int: Byte(0x26); Byte(4); break;
                case Kind.BigInt: Byte(0x26); Byte(8); break;
                case Kind.Bit: Byte(0x68); Byte(1); break;
                case Kind.Float: Byte(0x6D); Byte(8); break;
                case Kind.DateTime: Byte(0x6F); Byte(8); break;
                case Kind.Decimal: Byte(0x6A); Byte(17); Byte(38); Byte(c.Scale); break;
                case Kind.Binary: Byte(0xA5); UShort(8000); break;
                default: Byte(0xE7); UShort(0xFFFF); Bytes(Collation); break;
            }
            BVarChar(c.Name);
        }
    }

    public void Row(IReadOnlyList<Column> columns, object[] values)
    {
        Byte(0xD1);
        for (var i = 0; i < columns.Count; i++)
        {
            var v = values[i];
            var isNull = v is null or DBNull;
            switch (columns[i].Kind)
            {
                case Kind.Int: if (isNull) Byte(0); else { Byte(4); Int(Convert.ToInt32(v, CultureInfo.InvariantCulture)); } break;
                case Kind.BigInt: if (isNull) Byte(0); else { Byte(8); w.Write(Convert.ToInt64(v, CultureInfo.InvariantCulture)); } break;
                case Kind.Bit: if (isNull) Byte(0); else { Byte(1); Byte((byte)(Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0 ? 1 : 0)); } break;
                case Kind.Float: if (isNull) Byte(0); else { Byte(8); w.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture)); } break;
                case Kind.DateTime:
                    if (isNull) { Byte(0); break; }
                    var date = (DateTime)v;
                    Byte(8);
                    Int((date.Date - new DateTime(1900, 1, 1)).Days);
                    Int((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 3 / 10));
                    break;
                case Kind.Decimal:
                    if (isNull) { Byte(0); break; }
                    var scaled = new BigInteger(Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture) * (decimal)Math.Pow(10, columns[i].Scale)));
                    var magnitude = BigInteger.Abs(scaled).ToByteArray(isUnsigned: true);
                    Byte(17);
                    Byte((byte)(scaled.Sign < 0 ? 0 : 1));
                    Bytes(magnitude);
                    Bytes(new byte[16 - magnitude.Length]);
                    break;
                case Kind.Binary:
                    if (isNull) { UShort(0xFFFF); break; }
                    UShort((ushort)((byte[])v).Length);
                    Bytes((byte[])v);
                    break;
                default:
                    if (isNull) { w.Write(ulong.MaxValue); break; }
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)!);
                    w.Write((ulong)text.Length);
                    if (text.Length > 0) { Int(text.Length); Bytes(text); }
                    Int(0);
                    break;
            }
        }
    }
}
