// A stand-in for SQL Server, used because SQL Server can't be had on these machines.
// It listens on 127.0.0.1, speaks the part of TDS 7.4 that the program's SqlClient sends, and
// hands every request to PostgreSQL on one PostgreSQL connection per client session.
// Usage: SqlServerStandIn [port (1433)] [PostgreSQL connection string (or env PG_CONNECTION)]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn;

static class Program
{
    const string DefaultPg = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=seldenix";

    static void Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        string pg = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("PG_CONNECTION") ?? DefaultPg;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Log($"listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client, pg).Run()) { IsBackground = true }.Start();
        }
    }

    public static void Log(string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {text}");
}

sealed class Session
{
    // What SqlBulkCopy sends first: the transaction count, the table's columns and their collations.
    static readonly Regex BulkQuery = new Regex(
        @"^\s*select @@trancount;\s*SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF\s*exec .*sp_tablecollations_\d+ N'.*'\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex InsertBulk = new Regex(@"^\s*insert bulk (.+?) \(", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    readonly TcpClient client;
    readonly NetworkStream net;
    readonly string pgConnectionString;
    NpgsqlConnection pg;
    NpgsqlTransaction tx;
    int spid;
    byte[] txDescriptor = new byte[8];
    int packetSize = 4096;
    string bulkTable;
    string procedure = "";

    public Session(TcpClient client, string pgConnectionString)
    {
        this.client = client;
        net = client.GetStream();
        this.pgConnectionString = pgConnectionString;
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, data) = ReadMessage();
                if (data == null) break;
                Handle(type, status, data);
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        catch (Exception e) { Program.Log("session ended: " + e); }
        finally
        {
            tx?.Dispose();
            pg?.Dispose();
            client.Dispose();
        }
    }

    // Reads one message: packets up to the one marked end-of-message. Returns the first
    // packet's type and status (the status carries the reset-connection flags).
    (byte, byte, byte[]) ReadMessage()
    {
        var header = new byte[8];
        var body = new MemoryStream();
        byte type = 0, status = 0;
        for (bool first = true; ; first = false)
        {
            if (!Fill(header)) return (0, 0, null);
            var chunk = new byte[(header[2] << 8 | header[3]) - 8];
            if (!Fill(chunk)) return (0, 0, null);
            if (header[0] == Tds.Attention) return (Tds.Attention, header[1], chunk); // cancels a half-sent message
            if (first) { type = header[0]; status = header[1]; }
            body.Write(chunk, 0, chunk.Length);
            if ((header[1] & 0x01) != 0) return (type, status, body.ToArray());
        }
    }

    bool Fill(byte[] buffer)
    {
        for (int read = 0; read < buffer.Length;)
        {
            int n = net.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    void Send(byte type, byte[] data)
    {
        int offset = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(packetSize - 8, data.Length - offset);
            bool last = offset + n == data.Length;
            var p = new byte[n + 8];
            p[0] = type; p[1] = (byte)(last ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
            p[4] = (byte)(spid >> 8); p[5] = (byte)spid; p[6] = id++;
            Array.Copy(data, offset, p, 8, n);
            net.Write(p, 0, p.Length);
            offset += n;
        } while (offset < data.Length);
    }

    void Handle(byte type, byte status, byte[] data)
    {
        if ((status & 0x02) != 0) return; // the client told us to ignore this message
        var w = new TdsWriter();
        var r = new TdsReader(data);
        procedure = "";
        try
        {
            if ((status & 0x08) != 0) ResetConnection(w);
            switch (type)
            {
                case Tds.PreLogin: PreLogin(w); break;
                case Tds.Login7: Login(r, w); break;
                case Tds.SqlBatch: Batch(r, w); break;
                case Tds.Rpc: Rpc(r, w); break;
                case Tds.BulkLoad: BulkLoad(r, w); break;
                case Tds.TransactionManager: TransactionRequest(r, w); break;
                case Tds.Attention: bulkTable = null; w.Done(Tds.Done, Tds.DoneAttention, 0, 0); break;
                default: throw new NotSupportedException($"TDS packet type {type} is not supported by the stand-in");
            }
        }
        catch (Exception e) when (e is not IOException)
        {
            string message = e is PostgresException pe ? pe.MessageText + (pe.Detail != null ? " " + pe.Detail : "") : e.Message;
            Program.Log($"error ({(e is PostgresException p2 ? p2.SqlState : e.GetType().Name)}): {message}");
            w = new TdsWriter();
            // Every failure goes back as error number 50000 with PostgreSQL's text, whereas SQL
            // Server gives each kind of error its own number, so client code that branches on
            // SqlException.Number sees only 50000 here.
            w.Error(50000, message, procedure);
            w.Done(type == Tds.Rpc ? Tds.DoneProc : Tds.Done, Tds.DoneError, 0, 0);
        }
        Send(Tds.Reply, w.ToArray());
    }

    // A pooled connection's first request after reuse: the client expects a fresh session.
    void ResetConnection(TdsWriter w)
    {
        // Only the open transaction and a pending bulk target are dropped; SQL Server's reset also
        // clears session settings and temporary tables, which this leaves in place on the
        // PostgreSQL connection.
        if (tx != null) { tx.Rollback(); tx.Dispose(); tx = null; }
        bulkTable = null;
        w.EnvChange(18, Array.Empty<byte>(), Array.Empty<byte>());
    }

    void OpenPg()
    {
        if (pg != null) return;
        // Error details (the key of a duplicate, say) belong in the message the client sees.
        var c = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(pgConnectionString) { IncludeErrorDetail = true }.ConnectionString);
        c.Open();
        pg = c;
        spid = c.ProcessID;
    }

    // PRELOGIN: version, encryption not supported, no instance, no MARS.
    void PreLogin(TdsWriter w)
    {
        try { OpenPg(); } catch (Exception) { } // a failure is reported by LOGIN7
        var v = pg?.PostgreSqlVersion ?? new Version(0, 0);
        byte[][] options =
        {
            new byte[] { (byte)v.Major, (byte)Math.Max(v.Minor, 0), 0, 0, 0, 0 }, // VERSION
            new byte[] { 2 },                                                    // ENCRYPTION: ENCRYPT_NOT_SUP
            new byte[] { 0 },                                                    // INSTOPT
            new byte[] { 0 },                                                    // MARS off
        };
        byte[] tokens = { 0, 1, 2, 4 };
        int offset = tokens.Length * 5 + 1;
        for (int i = 0; i < tokens.Length; i++)
        {
            w.U8(tokens[i]);
            w.U8((byte)(offset >> 8)); w.U8((byte)offset);
            w.U8(0); w.U8((byte)options[i].Length);
            offset += options[i].Length;
        }
        w.U8(0xFF);
        foreach (var o in options) w.Bytes(o);
    }

    // LOGIN7: any user is accepted; the session gets its PostgreSQL connection.
    void Login(TdsReader r, TdsWriter w)
    {
        r.Skip(8);
        int requested = (int)r.U32();
        OpenPg();
        string database;
        using (var cmd = new NpgsqlCommand("select current_database()", pg))
            database = (string)cmd.ExecuteScalar();
        w.EnvChange(1, database, "");
        w.EnvChange(7, Tds.Collation, Array.Empty<byte>());
        string name = "PostgreSQL";
        var v = pg.PostgreSqlVersion;
        w.U8(Tds.LoginAck); w.U16(1 + 4 + 1 + 2 * name.Length + 4);
        w.U8(1); w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.BVarChar(name);
        // The login acknowledgement carries PostgreSQL's name and version instead of SQL Server's,
        // so a client reading the server version gets PostgreSQL's numbers.
        w.U8((byte)v.Major); w.U8((byte)Math.Max(v.Minor, 0)); w.U8(0); w.U8(0);
        if (requested >= 512 && requested <= 32767) packetSize = requested;
        w.EnvChange(4, packetSize.ToString(), packetSize.ToString());
        w.Done(Tds.Done, 0, 0, 0);
    }

    void Batch(TdsReader r, TdsWriter w)
    {
        r.SkipAllHeaders();
        string sql = r.Rest();
        Program.Log("batch: " + sql);
        var m = BulkQuery.Match(sql);
        if (m.Success) { DescribeBulkTarget(TableName(m.Groups[1].Value), w); return; }
        m = InsertBulk.Match(sql);
        if (m.Success)
        {
            bulkTable = TableName(m.Groups[1].Value);
            w.Done(Tds.Done, 0, 0, 0);
            return;
        }
        using var cmd = new NpgsqlCommand(sql, pg);
        using var rd = cmd.ExecuteReader();
        do
        {
            if (rd.FieldCount > 0) SendResult(rd, w, Tds.Done);
        } while (rd.NextResult());
        int affected = rd.RecordsAffected;
        w.Done(Tds.Done, affected >= 0 ? Tds.DoneCount : (ushort)0, Tds.CmdInsert, Math.Max(affected, 0));
    }

    // An RPC by name: USP_X with @A, @B becomes select * from usp_x(a => $1, b => $2).
    void Rpc(TdsReader r, TdsWriter w)
    {
        r.SkipAllHeaders();
        int nameLength = r.U16();
        if (nameLength == 0xFFFF) throw new NotSupportedException($"RPC by procedure id {r.U16()} is not supported by the stand-in");
        procedure = r.Chars(nameLength);
        r.U16(); // option flags
        using var cmd = new NpgsqlCommand { Connection = pg };
        var arguments = new List<string>();
        while (r.More && r.Peek() != 0x80 && r.Peek() != 0xFF)
        {
            string name = r.BVarChar().TrimStart('@').ToLowerInvariant();
            r.U8(); // status flags (output parameters are not used)
            var type = r.ReadTypeInfo();
            object value = r.ReadValue(type);
            arguments.Add($"{name} => ${arguments.Count + 1}");
            cmd.Parameters.Add(value is DBNull ? new NpgsqlParameter { Value = DBNull.Value, NpgsqlDbType = type.PgType } : new NpgsqlParameter { Value = value });
        }
        cmd.CommandText = $"select * from {TableName(procedure)}({string.Join(", ", arguments)})";
        Program.Log("rpc: " + cmd.CommandText);
        using var rd = cmd.ExecuteReader();
        if (rd.FieldCount > 0 && !(rd.FieldCount == 1 && rd.GetDataTypeName(0) == "void"))
        {
            long n = SendResult(rd, w, Tds.DoneInProc);
            // The return status is always 0 here, whereas SQL Server sends the value of the
            // procedure's RETURN statement.
            w.ReturnStatus(0);
            w.Done(Tds.DoneProc, Tds.DoneCount, Tds.CmdSelect, n);
        }
        else
        {
            long n = 0;
            while (rd.Read()) n++;
            w.ReturnStatus(0);
            w.Done(Tds.DoneProc, Tds.DoneCount, Tds.CmdExecute, n);
        }
    }

    // One result set: COLMETADATA, ROWs, and a DONE-type token with the row count.
    long SendResult(NpgsqlDataReader rd, TdsWriter w, byte doneToken)
    {
        var columns = new List<OutColumn>();
        for (int i = 0; i < rd.FieldCount; i++) columns.Add(OutColumn.For(rd.GetName(i), rd.GetDataTypeName(i), -1));
        w.ColMetadata(columns);
        long n = 0;
        var values = new object[rd.FieldCount];
        while (rd.Read())
        {
            rd.GetValues(values);
            w.Row(columns, values);
            n++;
        }
        w.Done(doneToken, Tds.DoneMore | Tds.DoneCount, Tds.CmdSelect, n);
        return n;
    }

    // [dbo].[DEDUCTEE] -> deductee: PostgreSQL's tables and functions are unquoted, so lower case.
    static string TableName(string name)
    {
        var parts = name.Replace("[", "").Replace("]", "").Replace("\"", "").Split('.')
            .Select(p => p.Trim().ToLowerInvariant()).Where(p => p.Length > 0 && p != "dbo");
        return string.Join(".", parts);
    }

    // The table's columns in ordinal order, from PostgreSQL's catalogue.
    List<(OutColumn column, int number)> TableColumns(string table)
    {
        const string sql = @"
            select a.attname, format_type(a.atttypid, null),
                   case when a.atttypid in (1042, 1043) and a.atttypmod > 4 then a.atttypmod - 4 else -1 end,
                   not a.attnotnull,
                   a.attidentity <> '' or a.attgenerated <> '' or coalesce(pg_get_expr(d.adbin, d.adrelid) like 'nextval(%', false),
                   a.attnum
            from pg_attribute a left join pg_attrdef d on d.adrelid = a.attrelid and d.adnum = a.attnum
            where a.attrelid = to_regclass($1) and a.attnum > 0 and not a.attisdropped
            order by a.attnum";
        using var cmd = new NpgsqlCommand(sql, pg);
        cmd.Parameters.Add(new NpgsqlParameter { Value = table });
        using var rd = cmd.ExecuteReader();
        var columns = new List<(OutColumn, int)>();
        while (rd.Read())
        {
            var c = OutColumn.For(rd.GetString(0), rd.GetString(1), rd.GetInt32(2));
            c.Nullable = rd.GetBoolean(3);
            c.Identity = rd.GetBoolean(4);
            columns.Add((c, rd.GetInt16(5)));
        }
        if (columns.Count == 0) throw new InvalidOperationException($"Invalid object name '{table}'.");
        return columns;
    }

    // Answers SqlBulkCopy's first batch: the transaction count of this session, the table's
    // columns (as SET FMTONLY would: metadata, no rows), and one collation row per column.
    void DescribeBulkTarget(string table, TdsWriter w)
    {
        var columns = TableColumns(table);
        var count = new List<OutColumn> { OutColumn.For("", "integer", -1) };
        w.ColMetadata(count);
        w.Row(count, new object[] { tx != null ? 1 : 0 });
        w.Done(Tds.Done, Tds.DoneMore | Tds.DoneCount, Tds.CmdSelect, 1);

        w.ColMetadata(columns.Select(c => c.column).ToList());
        w.Done(Tds.Done, Tds.DoneMore | Tds.DoneCount, Tds.CmdSelect, 0);

        var collations = new List<OutColumn>
        {
            OutColumn.For("colid", "integer", -1),
            OutColumn.For("name", "character varying", 128),
            OutColumn.For("tds_collation_100", "character varying", 10),
            OutColumn.For("collation_name", "character varying", 128),
        };
        w.ColMetadata(collations);
        // The collation columns are sent as nulls for every column, where SQL Server fills them
        // for character columns.
        foreach (var c in columns) w.Row(collations, new object[] { c.number, c.column.Name, null, null });
        w.Done(Tds.DoneInProc, Tds.DoneMore | Tds.DoneCount, Tds.CmdSelect, columns.Count);
        w.ReturnStatus(0);
        w.Done(Tds.DoneProc, Tds.DoneCount, Tds.CmdSelect, columns.Count);
    }

    // BULK LOAD after "insert bulk T (...)": the client's COLMETADATA names the columns it
    // sends; the rows go into T in one transaction (the session's own when it has one).
    void BulkLoad(TdsReader r, TdsWriter w)
    {
        string table = bulkTable ?? throw new InvalidOperationException("BULK LOAD without a preceding insert bulk");
        bulkTable = null;
        var columns = new List<(string name, TypeInfo type)>();
        var rows = new List<object[]>();
        while (r.More)
        {
            byte token = r.U8();
            if (token == Tds.ColMetadata)
            {
                int count = r.U16();
                for (int i = 0; i < count; i++)
                {
                    r.U32(); r.U16(); // user type, flags
                    var type = r.ReadTypeInfo();
                    columns.Add((r.BVarChar(), type));
                }
            }
            else if (token == Tds.Row) rows.Add(columns.Select(c => r.ReadValue(c.type)).ToArray());
            else if (token == Tds.Done) break;
            else throw new NotSupportedException($"token 0x{token:X2} in BULK LOAD is not supported by the stand-in");
        }
        string names = string.Join(", ", columns.Select(c => "\"" + c.name.Replace("\"", "\"\"") + "\""));
        string places = string.Join(", ", columns.Select((c, i) => "$" + (i + 1)));
        using var own = tx == null ? pg.BeginTransaction() : null;
        using var cmd = new NpgsqlCommand($"insert into {table} ({names}) values ({places})", pg);
        Program.Log($"bulk: {cmd.CommandText} x {rows.Count}");
        foreach (var c in columns) cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = c.type.PgType });
        long inserted = 0;
        foreach (var row in rows)
        {
            for (int i = 0; i < row.Length; i++) cmd.Parameters[i].Value = row[i];
            inserted += cmd.ExecuteNonQuery();
        }
        own?.Commit();
        w.Done(Tds.Done, Tds.DoneCount, Tds.CmdInsert, inserted);
    }

    // Transaction manager requests: begin, commit and rollback on the session's connection.
    void TransactionRequest(TdsReader r, TdsWriter w)
    {
        r.SkipAllHeaders();
        int request = r.U16();
        switch (request)
        {
            case 5: // begin
                if (tx != null) throw new InvalidOperationException("The session already has a transaction.");
                tx = pg.BeginTransaction();
                using (var cmd = new NpgsqlCommand("select txid_current()", pg))
                    txDescriptor = BitConverter.GetBytes((long)cmd.ExecuteScalar());
                w.EnvChange(8, txDescriptor, Array.Empty<byte>());
                break;
            case 7: // commit
            case 8: // rollback
                if (tx == null) throw new InvalidOperationException($"The {(request == 7 ? "COMMIT" : "ROLLBACK")} TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                try { if (request == 7) tx.Commit(); else tx.Rollback(); }
                finally { tx.Dispose(); tx = null; }
                w.EnvChange((byte)(request == 7 ? 9 : 10), Array.Empty<byte>(), txDescriptor);
                break;
            default:
                throw new NotSupportedException($"transaction manager request {request} is not supported by the stand-in");
        }
        w.Done(Tds.Done, 0, 0, 0);
    }
}
