// A stand-in for SQL Server, used because SQL Server can't be had on these machines.
// This file holds the TDS 7.4 building blocks: reading the client's bytes, writing the
// server's tokens, and the mapping between PostgreSQL types and TDS types.
using System.Globalization;
using System.Text;
using NpgsqlTypes;

namespace SqlServerStandIn;

static class Tds
{
    // Packet types
    public const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, BulkLoad = 7,
        TransactionManager = 14, Login7 = 16, PreLogin = 18;

    // Tokens
    public const byte ColMetadata = 0x81, Row = 0xD1, Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF,
        ReturnStatus = 0x79, Error = 0xAA, EnvChange = 0xE3, LoginAck = 0xAD;

    // DONE status bits and the current-command values the client looks at
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdExecute = 0xE0;

    // Data types
    public const byte TinyInt = 0x30, Bit = 0x32, SmallInt = 0x34, Int = 0x38, DateTime = 0x3D, Float = 0x3E,
        BigInt = 0x7F, IntN = 0x26, BitN = 0x68, FloatN = 0x6D, DateTimeN = 0x6F,
        BigVarChar = 0xA7, BigChar = 0xAF, NVarChar = 0xE7, NChar = 0xEF;

    // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, case-insensitive, sort id 52 (code page 1252).
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    public static Encoding Ansi => Encoding.GetEncoding(1252); // needs CodePagesEncodingProvider

    public static bool IsChar(byte type) => type is BigVarChar or BigChar or NVarChar or NChar;
    public static bool IsUnicode(byte type) => type is NVarChar or NChar;

    public static int FixedLength(byte type) => type switch
    {
        TinyInt or Bit => 1,
        SmallInt => 2,
        Int => 4,
        DateTime or Float or BigInt => 8,
        _ => -1
    };
}

// A column or parameter type as TDS describes it.
sealed class TypeInfo
{
    public byte Type;
    public int Length;           // the length byte / ushort of TYPE_INFO; 0xFFFF marks PLP (max)

    public bool Plp => Tds.IsChar(Type) && Length == 0xFFFF;

    // The NpgsqlDbType that PostgreSQL should see for a value of this type.
    public NpgsqlDbType PgType => Type switch
    {
        Tds.TinyInt or Tds.SmallInt => NpgsqlDbType.Smallint,
        Tds.Int => NpgsqlDbType.Integer,
        Tds.BigInt => NpgsqlDbType.Bigint,
        Tds.IntN => Length <= 2 ? NpgsqlDbType.Smallint : Length == 4 ? NpgsqlDbType.Integer : NpgsqlDbType.Bigint,
        Tds.Bit or Tds.BitN => NpgsqlDbType.Boolean,
        Tds.Float or Tds.FloatN => NpgsqlDbType.Double,
        Tds.DateTime or Tds.DateTimeN => NpgsqlDbType.Timestamp,
        _ => NpgsqlDbType.Text
    };
}

// A result column going to the client.
sealed class OutColumn
{
    public string Name;
    public TypeInfo Info;
    public bool Nullable = true;
    public bool Identity;

    // Maps a PostgreSQL type name (as format_type or Npgsql names it) to the TDS type sent.
    // charLength is the declared varchar/char length, or -1 when unbounded or unknown.
    public static OutColumn For(string name, string pgType, int charLength)
    {
        int paren = pgType.IndexOf('(');
        if (paren >= 0) pgType = pgType.Substring(0, paren);
        var info = new TypeInfo();
        switch (pgType.Trim())
        {
            case "smallint": info.Type = Tds.IntN; info.Length = 2; break;
            case "integer": info.Type = Tds.IntN; info.Length = 4; break;
            case "bigint": info.Type = Tds.IntN; info.Length = 8; break;
            case "boolean": info.Type = Tds.BitN; info.Length = 1; break;
            case "real":
            case "double precision":
            // numeric columns go out as FLOAT and date columns as DATETIME, so the client reads
            // double and DateTime values where SQL Server would send decimal and date types.
            case "numeric": info.Type = Tds.FloatN; info.Length = 8; break;
            case "timestamp without time zone":
            case "timestamp with time zone":
            case "date": info.Type = Tds.DateTimeN; info.Length = 8; break;
            default:
                info.Type = Tds.NVarChar;
                info.Length = charLength > 0 && charLength <= 4000 ? charLength * 2 : 0xFFFF;
                break;
        }
        return new OutColumn { Name = name, Info = info };
    }
}

// Builds the server's token stream.
sealed class TdsWriter
{
    readonly MemoryStream ms = new MemoryStream();

    public byte[] ToArray() => ms.ToArray();
    public long Length => ms.Length;

    public void U8(byte v) => ms.WriteByte(v);
    public void U16(int v) { ms.WriteByte((byte)v); ms.WriteByte((byte)(v >> 8)); }
    public void U32(uint v) => Bytes(BitConverter.GetBytes(v));
    public void I32(int v) => Bytes(BitConverter.GetBytes(v));
    public void U64(ulong v) => Bytes(BitConverter.GetBytes(v));
    public void Bytes(byte[] b) => ms.Write(b, 0, b.Length);
    public void BVarChar(string s) { U8((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void Done(byte token, ushort status, ushort command, long count)
    {
        U8(token); U16(status); U16(command); U64((ulong)count);
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        U8(Tds.EnvChange); U16(3 + newValue.Length + oldValue.Length);
        U8(type); U8((byte)newValue.Length); Bytes(newValue); U8((byte)oldValue.Length); Bytes(oldValue);
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        U8(Tds.EnvChange); U16(3 + 2 * (newValue.Length + oldValue.Length));
        U8(type); BVarChar(newValue); BVarChar(oldValue);
    }

    public void ReturnStatus(int value) { U8(Tds.ReturnStatus); I32(value); }

    public void Error(int number, string message, string procedure)
    {
        if (message.Length > 4000) message = message.Substring(0, 4000);
        U8(Tds.Error);
        U16(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 1 + 2 * procedure.Length + 4);
        // Every error goes out with state 1, severity class 16, an empty server name and line
        // number 1, whatever the failure was; SQL Server sends the real state, class and line of
        // the error.
        I32(number); U8(1); U8(16);
        UsVarChar(message); BVarChar(""); BVarChar(procedure); I32(1);
    }

    public void ColMetadata(IList<OutColumn> columns)
    {
        U8(Tds.ColMetadata); U16(columns.Count);
        foreach (var c in columns)
        {
            U32(0);
            U16((c.Nullable ? 0x01 : 0) | (c.Identity ? 0x10 : 0x08));
            U8(c.Info.Type);
            if (Tds.IsChar(c.Info.Type)) { U16(c.Info.Length); Bytes(Tds.Collation); }
            else U8((byte)c.Info.Length);
            BVarChar(c.Name);
        }
    }

    public void Row(IList<OutColumn> columns, object[] values)
    {
        U8(Tds.Row);
        for (int i = 0; i < columns.Count; i++) Value(columns[i].Info, values[i]);
    }

    void Value(TypeInfo t, object v)
    {
        bool isNull = v == null || v is DBNull;
        switch (t.Type)
        {
            case Tds.IntN:
                if (isNull) { U8(0); break; }
                U8((byte)t.Length);
                long n = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                for (int i = 0; i < t.Length; i++) U8((byte)(n >> (8 * i)));
                break;
            case Tds.BitN:
                if (isNull) { U8(0); break; }
                U8(1); U8(Convert.ToBoolean(v) ? (byte)1 : (byte)0);
                break;
            case Tds.FloatN:
                if (isNull) { U8(0); break; }
                U8(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture)));
                break;
            case Tds.DateTimeN:
                if (isNull) { U8(0); break; }
                var d = (System.DateTime)v;
                int days = (d.Date - new System.DateTime(1900, 1, 1)).Days;
                long ticks = (long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                if (ticks >= 300L * 86400) { days++; ticks = 0; }
                U8(8); I32(days); U32((uint)ticks);
                break;
            default: // NVARCHAR, bounded or PLP
                string s = isNull ? null : v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
                byte[] b = s == null ? null : Encoding.Unicode.GetBytes(s);
                if (!t.Plp) { if (b == null) U16(0xFFFF); else { U16(b.Length); Bytes(b); } break; }
                if (b == null) { U64(ulong.MaxValue); break; }
                U64((ulong)b.Length);
                if (b.Length > 0) { U32((uint)b.Length); Bytes(b); }
                U32(0);
                break;
        }
    }
}

// Reads the client's message.
sealed class TdsReader
{
    readonly byte[] buf;
    int pos;

    public TdsReader(byte[] data) { buf = data; }

    public bool More => pos < buf.Length;
    public byte Peek() => buf[pos];
    public byte U8() => buf[pos++];
    public ushort U16() { ushort v = BitConverter.ToUInt16(buf, pos); pos += 2; return v; }
    public uint U32() { uint v = BitConverter.ToUInt32(buf, pos); pos += 4; return v; }
    public int I32() { int v = BitConverter.ToInt32(buf, pos); pos += 4; return v; }
    public ulong U64() { ulong v = BitConverter.ToUInt64(buf, pos); pos += 8; return v; }
    public void Skip(int n) => pos += n;
    public byte[] Bytes(int n) { var b = new byte[n]; Array.Copy(buf, pos, b, 0, n); pos += n; return b; }
    public string Chars(int count) { string s = Encoding.Unicode.GetString(buf, pos, 2 * count); pos += 2 * count; return s; }
    public string BVarChar() => Chars(U8());
    public string Rest() => Chars((buf.Length - pos) / 2);

    // ALL_HEADERS (transaction descriptor, outstanding requests) precede batches, RPCs and
    // transaction manager requests; nothing in them matters here.
    public void SkipAllHeaders() => Skip((int)U32() - 4);

    /// <summary>
    /// Only the integer, bit, float, datetime and character types are read here; any other
    /// parameter type that SQL Server accepts, such as decimal or varbinary, makes this stub throw
    /// NotSupportedException.
    /// </summary>
    public TypeInfo ReadTypeInfo()
    {
        var t = new TypeInfo { Type = U8() };
        int fixedLength = Tds.FixedLength(t.Type);
        if (fixedLength > 0) t.Length = fixedLength;
        else if (t.Type is Tds.IntN or Tds.BitN or Tds.FloatN or Tds.DateTimeN) t.Length = U8();
        else if (Tds.IsChar(t.Type)) { t.Length = U16(); Skip(5); }
        else throw new NotSupportedException($"TDS type 0x{t.Type:X2} is not supported by the stand-in");
        return t;
    }

    public object ReadValue(TypeInfo t)
    {
        if (Tds.IsChar(t.Type))
        {
            byte[] b = t.Plp ? ReadPlp() : ReadUsBytes();
            if (b == null) return DBNull.Value;
            // Non-Unicode values are always decoded as code page 1252, because ReadTypeInfo skips
            // the five collation bytes the client sent; SQL Server decodes them with the code page
            // of that collation.
            return Tds.IsUnicode(t.Type) ? Encoding.Unicode.GetString(b) : Tds.Ansi.GetString(b);
        }
        int length = Tds.FixedLength(t.Type) > 0 ? t.Length : U8();
        if (length == 0) return DBNull.Value;
        switch (t.Type)
        {
            case Tds.Bit:
            case Tds.BitN:
                return U8() != 0;
            case Tds.Float:
            case Tds.FloatN:
                return length == 4 ? (double)BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0);
            case Tds.DateTime:
            case Tds.DateTimeN:
                if (length == 4) { int d4 = U16(); int minutes = U16(); return new System.DateTime(1900, 1, 1).AddDays(d4).AddMinutes(minutes); }
                int days = I32(); uint ticks = U32();
                return new System.DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * (double)TimeSpan.TicksPerSecond / 300));
            default: // integers; TINYINT goes to PostgreSQL as smallint
                return length switch
                {
                    1 => (object)(short)U8(),
                    2 => (short)U16(),
                    4 => I32(),
                    _ => (long)U64()
                };
        }
    }

    byte[] ReadUsBytes()
    {
        int n = U16();
        return n == 0xFFFF ? null : Bytes(n);
    }

    byte[] ReadPlp()
    {
        ulong total = U64();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (uint chunk = U32(); chunk != 0; chunk = U32()) ms.Write(Bytes((int)chunk), 0, (int)chunk);
        return ms.ToArray();
    }
}
