// Stand-in for SQL Server: reads the TDS values of sp_executesql parameters and writes the reply
// tokens (COLMETADATA, ROW, DONE, ENVCHANGE, ERROR) for the column types this project's schema has.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Galrodex.RecyclingGuide.SqlServer;

internal sealed class TokenReader
{
    private readonly byte[] _data;
    private int _position;

    public TokenReader(byte[] data, int position)
    {
        _data = data;
        _position = position;
    }

    public bool AtEnd => _position >= _data.Length;

    public byte Byte() => _data[_position++];

    public void Skip(int count) => _position += count;

    public ushort UInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

    public string BVarChar() => Encoding.Unicode.GetString(Take(Byte() * 2));

    private ReadOnlySpan<byte> Take(int count)
    {
        var span = _data.AsSpan(_position, count);
        _position += count;
        return span;
    }

    /// <summary>
    /// A parameter's TYPE_INFO and value: INTN, BITN, FLTN, DATETIMN, DATETIME2N, GUID and the
    /// character types (also as PLP for max).
    /// </summary>
    public object? Value()
    {
        var type = Byte();
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6D: // FLTN
            case 0x6F: // DATETIMN
            case 0x24: // GUID
            {
                Byte();
                var value = Take(Byte());
                if (value.Length == 0) return null;
                return type switch
                {
                    0x68 => value[0] != 0,
                    0x24 => new Guid(value),
                    0x6D => value.Length == 8 ? BinaryPrimitives.ReadDoubleLittleEndian(value) : BinaryPrimitives.ReadSingleLittleEndian(value),
                    0x6F when value.Length == 8 => new DateTime(1900, 1, 1)
                        .AddDays(BinaryPrimitives.ReadInt32LittleEndian(value))
                        .AddTicks((long)Math.Round(BinaryPrimitives.ReadUInt32LittleEndian(value[4..]) * (TimeSpan.TicksPerSecond / 300.0))),
                    0x6F => new DateTime(1900, 1, 1)
                        .AddDays(BinaryPrimitives.ReadUInt16LittleEndian(value))
                        .AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(value[2..])),
                    _ => value.Length switch
                    {
                        1 => value[0],
                        2 => BinaryPrimitives.ReadInt16LittleEndian(value),
                        4 => BinaryPrimitives.ReadInt32LittleEndian(value),
                        _ => (object)BinaryPrimitives.ReadInt64LittleEndian(value)
                    }
                };
            }
            case 0x2A: // DATETIME2N
            {
                // The scale byte is skipped and the time part is always read as 100-nanosecond
                // ticks, whereas SQL Server reads it in units set by that scale.
                Byte();
                var value = Take(Byte());
                if (value.Length == 0) return null;
                var time = 0L;
                for (var i = value.Length - 4; i >= 0; i--) time = time << 8 | value[i];
                var days = value[^3] | value[^2] << 8 | value[^1] << 16;
                return new DateTime(days * TimeSpan.TicksPerDay).AddTicks(time);
            }
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
            case 0xA7: // VARCHAR
            case 0xAF: // CHAR
            {
                var maxLength = UInt16();
                Skip(5);
                // VARCHAR and CHAR values are decoded as Latin-1 whatever collation the five
                // skipped bytes carry, where SQL Server uses the code page of the parameter's
                // collation.
                var encoding = type is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1;
                if (maxLength != 0xFFFF)
                {
                    var length = UInt16();
                    return length == 0xFFFF ? null : encoding.GetString(Take(length));
                }
                var total = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
                if (total == ulong.MaxValue) return null;
                var bytes = new List<byte>();
                for (var chunk = BinaryPrimitives.ReadInt32LittleEndian(Take(4)); chunk > 0; chunk = BinaryPrimitives.ReadInt32LittleEndian(Take(4)))
                {
                    bytes.AddRange(Take(chunk).ToArray());
                }
                return encoding.GetString(bytes.ToArray());
            }
            default:
                throw new SqlStandInException($"TDS parameter type 0x{type:X2} is not served by the stand-in");
        }
    }
}

internal sealed class TokenWriter
{
    private enum Kind { Int, BigInt, Bit, Float, NVarChar, Guid, DateTime2 }

    /// <summary>
    /// Latin1_General (LCID 0x0409, sort id 52): the server's collation, which SqlClient needs
    /// before it sends strings.
    /// </summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private readonly MemoryStream _buffer = new();

    public byte[] ToArray() => _buffer.ToArray();

    public void Byte(byte value) => _buffer.WriteByte(value);

    public void Bytes(ReadOnlySpan<byte> value) => _buffer.Write(value);

    public void UInt16(ushort value)
    {
        Span<byte> bytes = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
        Bytes(bytes);
    }

    public void UInt16BigEndian(ushort value)
    {
        Span<byte> bytes = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
        Bytes(bytes);
    }

    public void Int32(int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        Bytes(bytes);
    }

    public void Int64(long value)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
        Bytes(bytes);
    }

    public void BVarChar(string value)
    {
        Byte((byte)value.Length);
        Bytes(Encoding.Unicode.GetBytes(value));
    }

    public void EnvChange(byte type, Action<TokenWriter> values)
    {
        var body = new TokenWriter();
        body.Byte(type);
        values(body);
        Byte(0xE3);
        UInt16((ushort)body._buffer.Length);
        Bytes(body.ToArray());
    }

    public void Done(byte token, ushort status, long rowCount)
    {
        Byte(token);
        UInt16(status);
        // The current-command field is the same 0xC1 for every statement, where SQL Server sends
        // each statement's own command code.
        UInt16(0xC1);
        Int64(rowCount);
    }

    /// <summary>
    /// An error of class 16, which SqlClient raises as a SqlException.
    /// </summary>
    public void Error(string message)
    {
        var body = new TokenWriter();
        body.Int32(50000);
        body.Byte(1);
        body.Byte(16);
        body.UInt16((ushort)message.Length);
        body.Bytes(Encoding.Unicode.GetBytes(message));
        body.BVarChar("SqlServerStandIn");
        body.BVarChar("");
        body.Int32(1);
        Byte(0xAA);
        UInt16((ushort)body._buffer.Length);
        Bytes(body.ToArray());
    }

    /// <summary>
    /// COLMETADATA and one ROW a row. A column's type comes from its declared type, else from its values.
    /// </summary>
    public void ResultSet(StatementResult result)
    {
        var kinds = Enumerable.Range(0, result.Columns.Count)
            .Select(i => KindOf(result.DeclaredTypes[i], result.Rows.Select(r => r[i]).ToList())).ToArray();
        Byte(0x81);
        UInt16((ushort)kinds.Length);
        for (var i = 0; i < kinds.Length; i++)
        {
            Int32(0);
            // Every column is flagged nullable with user type 0, and text is always described as
            // NVARCHAR(MAX); SQL Server describes each column by its real type, length and
            // nullability.
            UInt16(0x0001);
            switch (kinds[i])
            {
                case Kind.Int: Byte(0x26); Byte(4); break;
                case Kind.BigInt: Byte(0x26); Byte(8); break;
                case Kind.Bit: Byte(0x68); Byte(1); break;
                case Kind.Float: Byte(0x6D); Byte(8); break;
                case Kind.Guid: Byte(0x24); Byte(16); break;
                // DATETIME2 columns always get scale 7 here, rather than the scale the column was
                // declared with.
                case Kind.DateTime2: Byte(0x2A); Byte(7); break;
                default: Byte(0xE7); UInt16(0xFFFF); Bytes(Collation); break;
            }
            BVarChar(result.Columns[i]);
        }

        foreach (var row in result.Rows)
        {
            Byte(0xD1);
            for (var i = 0; i < kinds.Length; i++) RowValue(kinds[i], row[i]);
        }
    }

    private static Kind KindOf(string? declared, List<object?> values)
    {
        var type = declared?.ToLowerInvariant() ?? "";
        var first = values.FirstOrDefault(v => v != null);
        if (type.Contains("uniqueidentifier")) return Kind.Guid;
        if (type.Contains("date")) return Kind.DateTime2;
        if (type == "bit") return Kind.Bit;
        if (type.Contains("char") || type.Contains("text")) return Kind.NVarChar;
        if (type.Contains("int") || first is long)
        {
            return values.All(v => v is null || Convert.ToInt64(v, CultureInfo.InvariantCulture) is >= int.MinValue and <= int.MaxValue) ? Kind.Int : Kind.BigInt;
        }
        return first is double ? Kind.Float : Kind.NVarChar;
    }

    private void RowValue(Kind kind, object? value)
    {
        if (value is null)
        {
            if (kind == Kind.NVarChar) Int64(-1);
            else Byte(0);
            return;
        }
        switch (kind)
        {
            case Kind.Int: Byte(4); Int32(Convert.ToInt32(value, CultureInfo.InvariantCulture)); break;
            case Kind.BigInt: Byte(8); Int64(Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
            case Kind.Bit: Byte(1); Byte(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0 ? (byte)1 : (byte)0); break;
            case Kind.Float:
                Byte(8);
                Int64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                break;
            case Kind.Guid:
                Byte(16);
                Bytes(Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!).ToByteArray());
                break;
            case Kind.DateTime2:
            {
                var date = DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture);
                Byte(8);
                var time = date.TimeOfDay.Ticks;
                for (var i = 0; i < 5; i++) Byte((byte)(time >> (8 * i)));
                var days = (int)(date.Date.Ticks / TimeSpan.TicksPerDay);
                for (var i = 0; i < 3; i++) Byte((byte)(days >> (8 * i)));
                break;
            }
            default:
            {
                // PLP: the total length, one chunk, then the terminator
                var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!);
                Int64(bytes.Length);
                if (bytes.Length > 0)
                {
                    Int32(bytes.Length);
                    Bytes(bytes);
                }
                Int32(0);
                break;
            }
        }
    }
}
