// Stand-in for SQL Server, for the library's tests and example on machines that have none: it
// listens on 127.0.0.1, answers the TDS that System.Data.SqlClient sends (prelogin, login, SQL
// batches, sp_executesql calls), turns the T-SQL that reaches it into PostgreSQL and runs each
// statement there, so every row, count and error comes from PostgreSQL.
// Settings: STANDIN_PORT (default 1433) and STANDIN_POSTGRES (an Npgsql connection string).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

var port = int.Parse(Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "1433");
var postgres = Environment.GetEnvironmentVariable("STANDIN_POSTGRES")
    ?? "Host=localhost;Username=postgres;Password=standin;Database=standin";
using var dataSource = NpgsqlDataSource.Create(postgres);

// SQL Server's database triggers are PostgreSQL's event triggers.
using (var cmd = dataSource.CreateCommand(
    "CREATE SCHEMA IF NOT EXISTS sys; CREATE OR REPLACE VIEW sys.triggers AS " +
    "SELECT evtname::text AS name, evtenabled = 'D' AS is_disabled FROM pg_event_trigger"))
{
    cmd.ExecuteNonQuery();
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new TdsSession(client, dataSource).Run()) { IsBackground = true }.Start();
}

class TdsSession
{
    const int PacketSize = 4096;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly TcpClient _client;
    readonly NetworkStream _stream;
    readonly NpgsqlDataSource _dataSource;
    NpgsqlConnection _db;

    public TdsSession(TcpClient client, NpgsqlDataSource dataSource)
    {
        _client = client;
        _stream = client.GetStream();
        _dataSource = dataSource;
    }

    public void Run()
    {
        try
        {
            byte[] msg;
            int type;
            while ((msg = ReadMessage(out type)) != null)
            {
                var reply = new MemoryStream();
                var w = new BinaryWriter(reply, Encoding.Unicode);
                if (type == 0x12) PreLogin(w);
                else if (type == 0x10) Login(w);
                else if (type == 0x01) Execute(w, Encoding.Unicode.GetString(msg, BitConverter.ToInt32(msg, 0), msg.Length - BitConverter.ToInt32(msg, 0)), new List<(string, object)>());
                else if (type == 0x03) Rpc(w, msg);
                else Done(w, 0x20, 0, 0);
                Send(reply.ToArray());
            }
        }
        catch (Exception) { }
        finally
        {
            _db?.Dispose();
            _client.Dispose();
        }
    }

    byte[] ReadMessage(out int type)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        type = 0;
        while (true)
        {
            if (!ReadExactly(header)) return null;
            type = header[0];
            var part = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(part)) return null;
            body.Write(part);
            if ((header[1] & 0x01) != 0) return body.ToArray();
        }
    }

    bool ReadExactly(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
        {
            if ((n = _stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
        }
        return true;
    }

    void Send(byte[] data)
    {
        byte id = 1;
        for (int offset = 0; offset < data.Length || offset == 0; offset += PacketSize - 8)
        {
            int length = Math.Min(PacketSize - 8, data.Length - offset);
            bool last = offset + length >= data.Length;
            _stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
            _stream.Write(data, offset, length);
            if (last) break;
        }
    }

    static void PreLogin(BinaryWriter w)
    {
        // Options VERSION, ENCRYPTION (0x02: not supported), INSTOPT, THREADID and MARS.
        byte[][] data = { new byte[] { 10, 50, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int offset = data.Length * 5 + 1;
        for (int i = 0; i < data.Length; i++)
        {
            w.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)data[i].Length });
            offset += data[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var d in data) w.Write(d);
    }

    void Login(BinaryWriter w)
    {
        // The login packet is never read. Any user name and password are accepted, and the session
        // always uses the database named in the PostgreSQL connection string. SQL Server, by
        // contrast, checks the credentials and honours the database the client asks for.
        _db ??= _dataSource.OpenConnection();
        EnvChange(w, 1, BVarChar(_db.Database), BVarChar(""));
        EnvChange(w, 7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
        EnvChange(w, 4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
        var name = BVarChar("SQL Server stand-in");
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + name.Length + 4));
        w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
        w.Write(name);
        w.Write(new byte[] { 10, 50, 0, 0 });
        Done(w, 0, 0, 0);
    }

    static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write(newValue);
        w.Write(oldValue);
    }

    static byte[] BVarChar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

    static void Done(BinaryWriter w, ushort status, ushort command, long count)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    /// <summary>
    /// An sp_executesql call: the statement, its declarations, then the parameter values.
    /// </summary>
    void Rpc(BinaryWriter w, byte[] msg)
    {
        int p = BitConverter.ToInt32(msg, 0);
        int nameLength = BitConverter.ToUInt16(msg, p);
        p += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
        var values = new List<(string, object)>();
        while (p < msg.Length)
        {
            string name = Encoding.Unicode.GetString(msg, p + 1, msg[p] * 2);
            p += 1 + msg[p] * 2 + 1;
            values.Add((name, ReadValue(msg, ref p)));
        }
        // The procedure name was skipped above, so every RPC runs as though it were sp_executesql.
        // The first value is taken as the statement, and values from the third on become
        // parameters. SQL Server would instead run the procedure the call names.
        Execute(w, (string)values[0].Item2, values.Skip(2).ToList());
    }

    static object ReadValue(byte[] msg, ref int p)
    {
        byte type = msg[p++];
        if (type == 0xE7)
        {
            int max = BitConverter.ToUInt16(msg, p);
            p += 2 + Collation.Length;
            var text = new MemoryStream();
            if (max != 0xFFFF)
            {
                int length = BitConverter.ToUInt16(msg, p);
                p += 2;
                if (length == 0xFFFF) return DBNull.Value;
                text.Write(msg, p, length);
                p += length;
            }
            else
            {
                if (BitConverter.ToUInt64(msg, p) == ulong.MaxValue) { p += 8; return DBNull.Value; }
                for (p += 8; BitConverter.ToInt32(msg, p) > 0; p += 4 + BitConverter.ToInt32(msg, p))
                {
                    text.Write(msg, p + 4, BitConverter.ToInt32(msg, p));
                }
                p += 4;
            }
            return Encoding.Unicode.GetString(text.ToArray());
        }
        int size = msg[p + 1];
        int at = p + 2;
        p = at + size;
        if (size == 0) return DBNull.Value;
        switch (type)
        {
            case 0x26:
                return size == 8 ? BitConverter.ToInt64(msg, at) : size == 4 ? BitConverter.ToInt32(msg, at) : size == 2 ? BitConverter.ToInt16(msg, at) : msg[at];
            case 0x68:
                return msg[at] != 0;
            case 0x6F:
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(msg, at))
                    .AddTicks((long)Math.Round(BitConverter.ToUInt32(msg, at + 4) * 100000.0 / 3));
            default:
                throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
        }
    }

    void Execute(BinaryWriter w, string sql, List<(string, object)> values)
    {
        try
        {
            using var cmd = new NpgsqlCommand(Translate(sql), _db);
            foreach (var (name, value) in values) cmd.Parameters.AddWithValue(name.TrimStart('@'), value);
            using var reader = cmd.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0) continue;
                WriteColumns(w, reader);
                long rows = 0;
                for (; reader.Read(); rows++) WriteRow(w, reader);
                Done(w, 0x11, 0xC1, rows);
            }
            while (reader.NextResult());
            int affected = reader.RecordsAffected;
            // A count under the SELECT command is ignored by the client, so changed rows go out
            // under INSERT's.
            Done(w, (ushort)(affected >= 0 ? 0x10 : 0), 0xC3, Math.Max(affected, 0));
        }
        catch (Exception e)
        {
            var message = Encoding.Unicode.GetBytes(e.Message);
            var server = BVarChar("standin");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length + server.Length + 1 + 4));
            // Every failure goes out under error number 50000, carrying PostgreSQL's message text.
            // SQL Server reports each error under its own number.
            w.Write(50000);
            w.Write(new byte[] { 1, 16 });
            w.Write((ushort)e.Message.Length);
            w.Write(message);
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
            Done(w, 0x02, 0, 0);
        }
    }

    static void WriteColumns(BinaryWriter w, NpgsqlDataReader reader)
    {
        w.Write((byte)0x81);
        w.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            w.Write(0u);
            w.Write((ushort)0x0001);
            var type = reader.GetFieldType(i);
            // Short columns are described as four-byte integers. A column of any type besides int,
            // short, long, bool and DateTime is described as nvarchar(max) text, where SQL Server
            // would report the column's own type.
            if (type == typeof(int) || type == typeof(short)) w.Write(new byte[] { 0x26, 4 });
            else if (type == typeof(long)) w.Write(new byte[] { 0x26, 8 });
            else if (type == typeof(bool)) w.Write(new byte[] { 0x68, 1 });
            else if (type == typeof(DateTime)) w.Write(new byte[] { 0x6F, 8 });
            else
            {
                w.Write((byte)0xE7);
                w.Write((ushort)0xFFFF);
                w.Write(Collation);
            }
            w.Write(BVarChar(reader.GetName(i)));
        }
    }

    static void WriteRow(BinaryWriter w, NpgsqlDataReader reader)
    {
        w.Write((byte)0xD1);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            var value = reader.GetValue(i);
            var type = reader.GetFieldType(i);
            bool isText = type != typeof(int) && type != typeof(short) && type != typeof(long) && type != typeof(bool) && type != typeof(DateTime);
            if (value is DBNull)
            {
                if (isText) w.Write(ulong.MaxValue);
                else w.Write((byte)0);
            }
            else if (value is int || value is short) { w.Write((byte)4); w.Write(Convert.ToInt32(value)); }
            else if (value is long l) { w.Write((byte)8); w.Write(l); }
            else if (value is bool b) { w.Write((byte)1); w.Write(b); }
            else if (value is DateTime d)
            {
                w.Write((byte)8);
                w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)Math.Round((d - d.Date).Ticks * 3 / 100000.0));
            }
            else
            {
                var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value));
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                w.Write(0);
            }
        }
    }

    /// <summary>
    /// Turns the T-SQL that reaches the stand-in into PostgreSQL: [names] into "names", the
    /// versioning tables' column types, and SELECT TOP (n) into LIMIT n at the end of its query.
    /// </summary>
    static string Translate(string sql)
    {
        var s = new StringBuilder();
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];
            if (c == '\'')
            {
                int end = sql.IndexOf('\'', i + 1);
                end = end < 0 ? sql.Length - 1 : end;
                s.Append(sql, i, end - i + 1);
                i = end;
            }
            else s.Append(c == '[' || c == ']' ? '"' : c);
        }
        sql = Regex.Replace(s.ToString(), @"\bIDENTITY\s*\(\s*1\s*,\s*1\s*\)", "GENERATED BY DEFAULT AS IDENTITY", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bNVARCHAR\s*\(\s*MAX\s*\)", "TEXT", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bNVARCHAR\b", "VARCHAR", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bDATETIME\b", "TIMESTAMP", RegexOptions.IgnoreCase);
        Match top;
        while ((top = Regex.Match(sql, @"\bTOP\s*\(([^()]*)\)", RegexOptions.IgnoreCase)).Success)
        {
            int end = top.Index + top.Length, depth = 0;
            for (; end < sql.Length; end++)
            {
                if (sql[end] == '\'') end = Math.Max(sql.IndexOf('\'', end + 1), end);
                else if (sql[end] == '(') depth++;
                else if (sql[end] == ')' && depth-- == 0) break;
                else if (sql[end] == ';' && depth == 0) break;
            }
            sql = sql.Substring(0, top.Index) + sql.Substring(top.Index + top.Length, end - top.Index - top.Length)
                + " LIMIT " + top.Groups[1].Value + sql.Substring(end);
        }
        // T-SQL outside the rewrites above reaches PostgreSQL unchanged, so a statement SQL Server
        // accepts can still fail here with PostgreSQL's error.
        return sql;
    }
}
