// Stand-in for SQL Server, for this project's tests and example only. It speaks the part of TDS 7.4
// that SqlClient uses here (login, batches, sp_executesql, transactions, SqlBulkCopy) over 127.0.0.1
// and keeps the data in SQLite, translating the few T-SQL forms the project uses.
// Usage: SqlServer <port> <schema.sql>
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using Ti = (byte T, int L, int S);

class Program
{
    public static string Cs;

    static bool Alive(int pid)
    {
        try { return !System.Diagnostics.Process.GetProcessById(pid).HasExited; } catch { return false; }
    }

    static void Main(string[] a)
    {
        string tmp = Path.GetTempPath(), file = Path.Combine(tmp, $"sqlserver-standin-{a[0]}-{Environment.ProcessId}.db");
        foreach (var f in Directory.GetFiles(tmp, "sqlserver-standin-*")) // left by stand-ins no longer running
            if (!int.TryParse(Regex.Match(f, @"-(\d+)\.db").Groups[1].Value, out var pid) || !Alive(pid)) File.Delete(f);
        Cs = new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString();
        using (var s = new Session())
        {
            s.Exec("PRAGMA journal_mode=WAL");
            s.Run(Session.Tsql(File.ReadAllText(a[1])), new());
        }
        var l = new TcpListener(IPAddress.Loopback, int.Parse(a[0]));
        l.Start();
        Console.WriteLine($"SqlServer stand-in listening on 127.0.0.1:{a[0]}");
        Console.Out.Flush();
        while (true)
        {
            var c = l.AcceptTcpClient();
            new Thread(() => new Session().Serve(c)) { IsBackground = true }.Start();
        }
    }
}

// One TDS connection with its own SQLite connection.
class Session : IDisposable
{
    const int Pkt = 4096;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly DateTime Epoch = new(1900, 1, 1);
    static readonly byte[] Coll = { 9, 4, 0xD0, 0, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    static readonly Dictionary<char, byte[]> TypeInfo = new()
    {
        ['L'] = new byte[] { 0x26, 8 }, ['I'] = new byte[] { 0x26, 4 }, ['B'] = new byte[] { 0x68, 1 },
        ['F'] = new byte[] { 0x6D, 8 }, ['D'] = new byte[] { 0x6F, 8 }, ['S'] = new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 },
    };
    SqliteConnection con;
    Stream net;
    readonly MemoryStream ms = new();
    readonly BinaryWriter w;
    int lastDone = -1;
    byte pid;
    long tx;
    string bulkTable;

    public Session() { w = new BinaryWriter(ms); Open(); }
    sqlite3 Db => con.Handle;
    public void Dispose() => con.Dispose();

    void Open()
    {
        con?.Dispose();
        con = new SqliteConnection(Program.Cs);
        con.Open();
        raw.sqlite3_busy_timeout(Db, 60000);
    }

    public void Serve(TcpClient c)
    {
        c.NoDelay = true;
        net = c.GetStream();
        try
        {
            while (true)
            {
                var (type, status, msg) = Receive();
                if ((status & 8) != 0) Open(); // RESETCONNECTION: drops temp tables, rolls back
                var r = new BinaryReader(new MemoryStream(msg));
                ms.SetLength(0);
                lastDone = -1;
                try
                {
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: Login(msg); break;
                        case 1: Batch(r); break;
                        case 3: Rpc(r); break;
                        case 7: BulkLoad(r); break;
                        case 14: Tm(r); break;
                        case 6: Done(0x20, 0); break;
                        default: throw new NotSupportedException($"TDS message type {type} not supported");
                    }
                }
                catch (Exception e) { Error(e.Message); }
                Send();
            }
        }
        catch (Exception e) when (e is IOException or EndOfStreamException) { }
        finally { c.Dispose(); Dispose(); }
    }

    (int, int, byte[]) Receive()
    {
        var h = new byte[8];
        var m = new MemoryStream();
        int type = 0, first = -1;
        do
        {
            net.ReadExactly(h);
            type = h[0];
            if (first < 0) first = h[1];
            var b = new byte[(h[2] << 8 | h[3]) - 8];
            net.ReadExactly(b);
            m.Write(b);
        } while ((h[1] & 1) == 0);
        return (type, first, m.ToArray());
    }

    // Sends the reply in packets no larger than Pkt; the last DONE loses its MORE flag.
    void Send()
    {
        var d = ms.ToArray();
        if (lastDone >= 0) d[lastDone] &= 0xFE;
        int o = 0;
        do
        {
            int n = Math.Min(Pkt - 8, d.Length - o);
            net.Write(new byte[] { 4, (byte)(o + n == d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, ++pid, 0 });
            net.Write(d, o, n);
            o += n;
        } while (o < d.Length);
    }

    void PreLogin()
    {
        // Encryption is answered as not supported, so the whole session stays unencrypted; SQL
        // Server normally offers TLS at this step.
        byte[][] v = { new byte[] { 12, 0, 0x0F, 0xA0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, BitConverter.GetBytes(Environment.CurrentManagedThreadId), new byte[] { 0 } };
        int off = v.Length * 5 + 1;
        for (int i = 0; i < v.Length; i++)
        {
            w.Write(new byte[] { (byte)i, (byte)(off >> 8), (byte)off, 0, (byte)v[i].Length });
            off += v[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var x in v) w.Write(x);
    }

    /// <summary>
    /// Only the database name is read from the login; user name and password are never checked,
    /// whereas SQL Server refuses a bad login with an error.
    /// </summary>
    void Login(byte[] m)
    {
        var db = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
        // The database name is only echoed back: every session opens the same SQLite file,
        // whatever database the client asks for.
        Env(1, U(db == "" ? "master" : db), U("master"));
        Env(7, Coll, Array.Empty<byte>());
        Env(4, U(Pkt.ToString()), U(Pkt.ToString()));
        const string prog = "Microsoft SQL Server";
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + prog.Length * 2));
        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
        BVar(prog);
        w.Write(new byte[] { 12, 0, 0x0F, 0xA0 });
        Done(0, 0);
    }

    // Transaction manager request: begin, commit or rollback on this connection's SQLite.
    void Tm(BinaryReader r)
    {
        SkipHeaders(r);
        var none = Array.Empty<byte>();
        switch (r.ReadUInt16())
        {
            // The isolation level in the request is not read; BEGIN IMMEDIATE takes SQLite's write
            // lock at once, whereas SQL Server applies the requested isolation level.
            case 5: Exec("BEGIN IMMEDIATE"); Env(8, BitConverter.GetBytes(++tx), none); break;
            case 7: Exec("COMMIT"); Env(9, none, BitConverter.GetBytes(tx)); break;
            case 8: if (InTx) Exec("ROLLBACK"); Env(10, none, BitConverter.GetBytes(tx)); break;
            default: throw new NotSupportedException("Transaction request not supported");
        }
        Done(0, 0);
    }

    bool InTx => raw.sqlite3_get_autocommit(Db) == 0;

    void Batch(BinaryReader r)
    {
        SkipHeaders(r);
        var sql = Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));
        Match m;
        if ((m = Regex.Match(sql, @"^select @@trancount; SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF")).Success)
        {
            // SqlBulkCopy asks for @@trancount, the target's columns and their collations
            Result(new[] { "" }, new[] { "int" }, new() { new object[] { InTx ? 1L : 0L } });
            Ck(raw.sqlite3_prepare_v2(Db, "SELECT * FROM " + Tsql(m.Groups[1].Value), out sqlite3_stmt st));
            using (st)
            {
                var (names, decl) = Columns(st);
                Result(names, decl, new());
                // Every column's collation is sent as null, whereas SQL Server reports each
                // character column's own collation.
                Result(new[] { "colid", "name", "tds_collation", "collation_name" }, new[] { "int", "nvarchar", "nvarchar", "nvarchar" },
                    names.Select((n, i) => new object[] { i + 1L, n, null, null }).ToList());
            }
        }
        else if ((m = Regex.Match(sql, @"^insert bulk (.+?) \(")).Success)
        {
            bulkTable = m.Groups[1].Value;
            Done(0, 0);
        }
        else Run(Tsql(sql), new());
    }

    void Rpc(BinaryReader r)
    {
        SkipHeaders(r);
        int n = r.ReadUInt16();
        bool exec = n == 0xFFFF ? r.ReadUInt16() == 10 : Str(r, n).EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase);
        // Any procedure other than sp_executesql fails here, whereas SQL Server would run any
        // stored procedure named in the request.
        if (!exec) throw new NotSupportedException("Only sp_executesql RPC is supported");
        r.ReadUInt16();
        var ps = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        string sql = null;
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            var name = Str(r, r.ReadByte());
            r.ReadByte();
            var v = Value(r, ReadTypeInfo(r));
            sql ??= (string)v;
            ps[name] = v;
        }
        var m = Regex.Match(sql, @"^\s*EXEC\w*\s+(\[?dbo\]?\.)?\[?SP_BulkInsertToTables\]?\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (m.Success) Merge(Regex.Matches(m.Groups[2].Value, @"N?'(?:[^']|'')*'|[^,\s]+")
            .Select(a => a.Value[0] == '@' ? ps.GetValueOrDefault(a.Value) : Regex.Replace(a.Value, @"^N?'|'$", "").Replace("''", "'")).ToArray());
        else Run(Tsql(sql), ps);
    }

    // SP_BulkInsertToTables(@DataBase, @TableTemp, @Book, @Fields, @FieldsKey, @Overwrite):
    // merges the staging table into the book by key, then drops the staging table.
    void Merge(object[] a)
    {
        string stg = Tsql($"{a[1]}"), book = Tsql($"{a[2]}"), err = "";
        Func<object, IEnumerable<string>> cols = v => $"{v}".Split(',').Select(c => c.Trim()).Where(c => c != "").Select(c => c[0] == '[' ? c : $"[{c}]");
        var fields = string.Join(", ", cols(a[3]));
        var on = string.Join(" AND ", cols(a[4]).Select(k => $"{book}.{k} IS s.{k}"));
        try
        {
            Exec("SAVEPOINT merge");
            try
            {
                if ($"{a[5]}" is "1" or "True" or "true") Exec($"DELETE FROM {book} WHERE EXISTS (SELECT 1 FROM {stg} s WHERE {on})");
                Exec($"INSERT INTO {book} ({fields}) SELECT {fields} FROM {stg} s WHERE NOT EXISTS (SELECT 1 FROM {book} WHERE {on})");
                Exec("RELEASE merge");
            }
            catch { Exec("ROLLBACK TO merge"); Exec("RELEASE merge"); throw; }
        }
        catch (Exception e) { err = e.Message; }
        try { Exec($"DROP TABLE IF EXISTS {stg}"); }
        catch (Exception e) { if (err == "") err = e.Message; }
        Result(new[] { "Error" }, new[] { "nvarchar" }, new() { new object[] { err } });
    }

    // BulkLoad message: COLMETADATA, ROWs, DONE; inserted into the table named by "insert bulk".
    void BulkLoad(BinaryReader r)
    {
        if (r.ReadByte() != 0x81) throw new InvalidDataException("COLMETADATA expected");
        var ti = new Ti[r.ReadUInt16()];
        var names = new string[ti.Length];
        for (int i = 0; i < ti.Length; i++)
        {
            r.ReadBytes(6);
            ti[i] = ReadTypeInfo(r);
            names[i] = Str(r, r.ReadByte());
        }
        bool own = !InTx;
        if (own) Exec("BEGIN");
        int count = 0;
        try
        {
            Ck(raw.sqlite3_prepare_v2(Db, $"INSERT INTO {Tsql(bulkTable)} ([{string.Join("], [", names)}]) VALUES ({string.Join(", ", names.Select(_ => "?"))})", out sqlite3_stmt st));
            using (st)
                for (; r.ReadByte() == 0xD1; count++)
                {
                    for (int i = 0; i < ti.Length; i++) Bind(st, i + 1, Value(r, ti[i]));
                    Ck(raw.sqlite3_step(st));
                    raw.sqlite3_reset(st);
                }
            if (own) Exec("COMMIT");
        }
        catch { if (own) Exec("ROLLBACK"); throw; }
        Done(0x10, count);
    }

    // Runs each statement of a batch in order: a result set for those with columns, else a DONE with the count.
    public void Run(string sql, Dictionary<string, object> ps)
    {
        int done = lastDone;
        while (sql.Trim() != "")
        {
            Ck(raw.sqlite3_prepare_v2(Db, sql, out sqlite3_stmt st, out sql));
            if (st == null || st.IsInvalid) break;
            using (st)
            {
                for (int i = 1; i <= raw.sqlite3_bind_parameter_count(st); i++)
                    if (ps.TryGetValue(raw.sqlite3_bind_parameter_name(st, i).utf8_to_string() ?? "", out var v)) Bind(st, i, v);
                int nc = raw.sqlite3_column_count(st), before = raw.sqlite3_total_changes(Db), rc;
                var rows = new List<object[]>();
                while ((rc = raw.sqlite3_step(st)) == 100)
                {
                    var row = new object[nc];
                    for (int i = 0; i < nc; i++)
                        row[i] = raw.sqlite3_column_type(st, i) switch
                        {
                            1 => raw.sqlite3_column_int64(st, i),
                            2 => raw.sqlite3_column_double(st, i),
                            5 => null,
                            _ => raw.sqlite3_column_text(st, i).utf8_to_string(),
                        };
                    rows.Add(row);
                }
                Ck(rc);
                if (nc > 0)
                {
                    var (names, decl) = Columns(st);
                    Result(names, decl, rows);
                }
                else Done(Regex.IsMatch(raw.sqlite3_sql(st).utf8_to_string(), @"^\s*(insert|update|delete|replace)\b", RegexOptions.IgnoreCase) ? 0x11 : 1,
                    raw.sqlite3_total_changes(Db) - before);
            }
        }
        if (lastDone == done) Done(0, 0);
    }

    public void Exec(string sql) => Ck(raw.sqlite3_exec(Db, sql));

    void Ck(int rc)
    {
        if (rc != 0 && rc != 100 && rc != 101) throw new Exception(raw.sqlite3_errmsg(Db).utf8_to_string());
    }

    static (string[], string[]) Columns(sqlite3_stmt st)
    {
        var n = raw.sqlite3_column_count(st);
        return (Enumerable.Range(0, n).Select(i => raw.sqlite3_column_name(st, i).utf8_to_string()).ToArray(),
                Enumerable.Range(0, n).Select(i => raw.sqlite3_column_decltype(st, i).utf8_to_string()).ToArray());
    }

    static void Bind(sqlite3_stmt st, int i, object v) => _ = v switch
    {
        null => raw.sqlite3_bind_null(st, i),
        long l => raw.sqlite3_bind_int64(st, i, l),
        double d => raw.sqlite3_bind_double(st, i, d),
        _ => raw.sqlite3_bind_text(st, i, (string)v),
    };

    // TDS type of a column: from its declared type, else from the storage class of its first value.
    static char Kind(string decl, object v)
    {
        var d = decl?.ToLowerInvariant();
        if (d == null) return v is long ? 'L' : v is double ? 'F' : 'S';
        // Column types fold into five TDS types: decimal, numeric and money go out as float and
        // every date or time as datetime, where SQL Server keeps each column's declared type.
        return d.Contains("bigint") ? 'L' : d.Contains("int") ? 'I' : d.Contains("bit") ? 'B'
            : Regex.IsMatch(d, "float|real|double|decimal|numeric|money") ? 'F' : Regex.IsMatch(d, "date|time") ? 'D' : 'S';
    }

    void Result(string[] names, string[] decl, List<object[]> rows)
    {
        var k = names.Select((_, i) => Kind(decl[i], rows.Select(r => r[i]).FirstOrDefault(v => v != null))).ToArray();
        w.Write((byte)0x81);
        w.Write((ushort)names.Length);
        for (int i = 0; i < names.Length; i++)
        {
            w.Write(0);
            w.Write((ushort)9); // nullable, updatable
            w.Write(TypeInfo[k[i]]);
            BVar(names[i]);
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < k.Length; i++) Put(k[i], row[i]);
        }
        Done(0x11, rows.Count, 0xC1);
    }

    void Put(char k, object v)
    {
        if (v == null) { w.Write(k == 'S' ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 }); return; }
        switch (k)
        {
            case 'L': w.Write((byte)8); w.Write(Convert.ToInt64(v, Inv)); break;
            case 'I': w.Write((byte)4); w.Write((int)Convert.ToInt64(v, Inv)); break;
            case 'B': w.Write((byte)1); w.Write((byte)(Convert.ToDouble(v, Inv) != 0 ? 1 : 0)); break;
            case 'F': w.Write((byte)8); w.Write(Convert.ToDouble(v, Inv)); break;
            case 'D':
                var t = DateTime.Parse(Convert.ToString(v, Inv), Inv);
                w.Write((byte)8);
                w.Write((t.Date - Epoch).Days);
                w.Write((int)Math.Min(25919999, Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3)));
                break;
            default:
                var b = Encoding.Unicode.GetBytes(Convert.ToString(v, Inv));
                w.Write((ushort)b.Length);
                w.Write(b);
                break;
        }
    }

    static Ti ReadTypeInfo(BinaryReader r)
    {
        byte t = r.ReadByte();
        int l, s = 0;
        if (t >= 0xA5) { l = r.ReadUInt16(); if (t is not (0xA5 or 0xAD)) r.ReadBytes(5); }
        else if (t is 0x63 or 0x23) { l = r.ReadInt32(); r.ReadBytes(5); }
        else if (t is 0x26 or 0x68 or 0x6D or 0x6E or 0x6F) l = r.ReadByte();
        else if (t is 0x6A or 0x6C) { l = r.ReadByte(); r.ReadByte(); s = r.ReadByte(); }
        else throw new NotSupportedException($"TDS type 0x{t:X2} not supported");
        return (t, l, s);
    }

    // Reads a value and gives it as SQLite wants it: long, double, string or null.
    static object Value(BinaryReader r, Ti ti)
    {
        byte[] b;
        if (ti.T >= 0xA5 && ti.L == 0xFFFF)
        {
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var m = new MemoryStream();
            for (int c; (c = r.ReadInt32()) > 0;) m.Write(r.ReadBytes(c));
            b = m.ToArray();
        }
        else
        {
            int n = ti.T >= 0xA5 ? r.ReadUInt16() : ti.T is 0x63 or 0x23 ? r.ReadInt32() : r.ReadByte();
            if (ti.T >= 0xA5 ? n == 0xFFFF : ti.T is 0x63 or 0x23 ? n == -1 : n == 0) return null;
            b = r.ReadBytes(n);
        }
        switch (ti.T)
        {
            case 0x26: return b.Length switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
            case 0x68: return b[0] != 0 ? 1L : 0L;
            case 0x6D: return b.Length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
            case 0x6E: return (b.Length == 4 ? BitConverter.ToInt32(b) : (long)BitConverter.ToInt32(b) << 32 | BitConverter.ToUInt32(b, 4)) / 10000.0;
            case 0x6F:
                var t = b.Length == 4 ? Epoch.AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
                    : Epoch.AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
                return t.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
            case 0x6A or 0x6C:
                int I(int o) => b.Length > o + 3 ? BitConverter.ToInt32(b, o) : 0;
                return (double)new decimal(I(1), I(5), I(9), b[0] == 0, (byte)ti.S);
            case 0xA7 or 0xAF or 0x23: return Encoding.Latin1.GetString(b);
            case 0xE7 or 0xEF or 0x63: return Encoding.Unicode.GetString(b);
            default: throw new NotSupportedException($"TDS type 0x{ti.T:X2} not supported");
        }
    }

    // T-SQL -> SQLite, outside string literals: dbo prefixes, #temp tables, (MAX), N'', ISNULL.
    public static string Tsql(string s) => Regex.Replace(s, @"'(?:[^']|'')*'|[^']+", m => m.Value[0] == '\'' ? m.Value : Fix(m.Value));

    static string Fix(string s)
    {
        const RegexOptions I = RegexOptions.IgnoreCase;
        s = Regex.Replace(s, @"\[dbo\]\.|\bdbo\.", "", I);
        s = Regex.Replace(s, @"(CREATE\s+TABLE\s+)?\[?(#\w+)\]?", m => (m.Groups[1].Success ? "CREATE TEMP TABLE " : "") + $"\"{m.Groups[2].Value}\"", I);
        s = Regex.Replace(s, @"(n?varchar)\s*\(\s*max\s*\)", "$1", I);
        s = Regex.Replace(s, @"\bISNULL\s*\(", "IFNULL(", I);
        return Regex.Replace(s, @"\bN$", "");
    }

    static void SkipHeaders(BinaryReader r) => r.BaseStream.Position = r.ReadUInt32();
    static string Str(BinaryReader r, int chars) => Encoding.Unicode.GetString(r.ReadBytes(chars * 2));
    static byte[] U(string s) => Encoding.Unicode.GetBytes(s);

    void BVar(string s) { w.Write((byte)s.Length); w.Write(U(s)); }

    // ENVCHANGE; string values are counted in characters, binary ones in bytes.
    void Env(byte type, byte[] nv, byte[] ov)
    {
        int div = type is 7 or 8 or 9 or 10 ? 1 : 2;
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + nv.Length + ov.Length));
        w.Write(type);
        w.Write((byte)(nv.Length / div));
        w.Write(nv);
        w.Write((byte)(ov.Length / div));
        w.Write(ov);
    }

    // DONE with MORE set; Send clears it on the last one.
    void Done(int status, long count, int cmd = 0)
    {
        w.Write((byte)0xFD);
        lastDone = (int)ms.Position;
        w.Write((ushort)(status | 1));
        w.Write((ushort)cmd);
        w.Write(count);
    }

    void Error(string msg)
    {
        msg = msg.Length > 4000 ? msg[..4000] : msg;
        w.Write((byte)0xAA);
        w.Write((ushort)(14 + msg.Length * 2));
        // Every error goes out as number 50000, state 1, class 16, whatever SQLite reported,
        // whereas SQL Server sends each error's own number and severity.
        w.Write(50000);
        w.Write(new byte[] { 1, 16 });
        w.Write((ushort)msg.Length);
        w.Write(U(msg));
        w.Write((short)0); // server and procedure names: empty
        w.Write(1);
        Done(2, 0);
    }
}
