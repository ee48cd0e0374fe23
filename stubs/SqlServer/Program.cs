// Stand-in for SQL Server: a small TDS 7.4 endpoint that hands the work to PostgreSQL.
// Usage: SqlServer --port <tcp port> --pg "<Npgsql connection string without user/password>"
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;
using NpgsqlTypes;

static class Program
{
    static int Main(string[] args)
    {
        int port = 0;
        string pg = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--pg") pg = args[i + 1];
        if (port == 0 || pg == null)
        {
            Console.Error.WriteLine("usage: SqlServer --port <tcp port> --pg \"<Npgsql connection string>\"");
            return 2;
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client, pg).Run()) { IsBackground = true }.Start();
        }
    }
}

class Session
{
    static readonly Regex Exec = new Regex(@"^\s*EXEC(?:UTE)?\s+([^\s;(]+)\s*(.*?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    readonly TcpClient client;
    readonly string pg;
    Stream s;
    int size = 4096;
    NpgsqlConnection db;

    public Session(TcpClient c, string pgConnectionString) { client = c; pg = pgConnectionString; }

    public void Run()
    {
        try
        {
            client.NoDelay = true;
            s = client.GetStream();
            for (byte[] d; (d = Tds.Read(s, out int type)) != null;)
            {
                if (type == 0x12) Prelogin();
                else if (type == 0x10) { if (!Login(d)) break; }
                else if (type == 0x01) Batch(Encoding.Unicode.GetString(d, Headers(d), d.Length - Headers(d)));
                else if (type == 0x03) Rpc(d);
                else
                {
                    var w = new TdsWriter();
                    if (type == 0x06) w.Done(0xFD, 0x20, 0);
                    else { w.Error(40000, 16, $"request type 0x{type:X2} is not supported by this stand-in"); w.Done(0xFD, 2, 0); }
                    Send(w);
                }
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    static int Headers(byte[] d) => BitConverter.ToInt32(d, 0); // ALL_HEADERS total length

    void Send(TdsWriter w) => Tds.Send(s, 0x04, w.Buf.ToArray(), size);

    void Prelogin()
    {
        // Options: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty), MARS (off), terminator.
        var o = new MemoryStream();
        int at = 26;
        foreach (var (token, len) in new[] { (0, 6), (1, 1), (2, 1), (3, 0), (4, 1) })
        {
            o.Write(new byte[] { (byte)token, 0, (byte)at, 0, (byte)len });
            at += len;
        }
        o.Write(new byte[] { 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
        Tds.Send(s, 0x04, o.ToArray(), size);
    }

    bool Login(byte[] d)
    {
        var r = new TdsReader(d, 0);
        string Field(int at) { r.P = at; int off = r.U16(), len = r.U16(); r.P = off; return r.Chars(len); }
        string user = Field(40), catalog = Field(68);
        var pw = Encoding.Unicode.GetBytes(Field(44));
        for (int i = 0; i < pw.Length; i++)
        {
            int b = pw[i] ^ 0xA5;
            pw[i] = (byte)(b << 4 | b >> 4);
        }
        int wanted = BitConverter.ToInt32(d, 8);
        var w = new TdsWriter();
        try
        {
            var cs = new NpgsqlConnectionStringBuilder(pg) { Username = user, Password = Encoding.Unicode.GetString(pw) };
            db = new NpgsqlConnection(cs.ConnectionString);
            db.Open();
            if (catalog.Length > 0)
                using (var cmd = new NpgsqlCommand($"SET search_path TO {Quote(catalog)}", db)) cmd.ExecuteNonQuery();
        }
        catch (Exception e)
        {
            w.Error(18456, 14, $"Login failed for user '{user}'. {Message(e)}");
            w.Done(0xFD, 2, 0);
            Send(w);
            return false;
        }
        w.EnvChange(1, catalog, "master");
        w.CollationChange();
        w.LoginAck();
        int newSize = wanted >= 512 && wanted <= 32767 ? wanted : 4096;
        w.EnvChange(4, newSize.ToString(), size.ToString());
        w.Done(0xFD, 0, 0);
        Send(w);
        size = newSize;
        return true;
    }

    static string Quote(string name) => "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";

    static string Message(Exception e) => e is PostgresException p ? p.MessageText : e.Message;

    void Batch(string sql)
    {
        var m = Exec.Match(sql);
        Run(m.Success ? $"SELECT * FROM {m.Groups[1].Value}({m.Groups[2].Value})" : sql, null, false);
    }

    void Rpc(byte[] d)
    {
        var r = new TdsReader(d, Headers(d));
        var ps = new List<NpgsqlParameter>();
        string sql;
        try
        {
            int len = r.U16();
            if (len == 0xFFFF) throw new NotSupportedException("procedure IDs are not supported by this stand-in");
            var sb = new StringBuilder($"SELECT * FROM {Quote(r.Chars(len))}(");
            r.U16(); // option flags
            while (r.More)
            {
                string name = r.Chars(r.U8()).TrimStart('@');
                int status = r.U8();
                string value = r.Value();
                if ((status & 2) != 0) continue; // default value: leave it to the function's DEFAULT
                ps.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Unknown, Value = (object)value ?? DBNull.Value });
                sb.Append(ps.Count > 1 ? ", " : "").Append($"{Quote(name)} => ${ps.Count}");
            }
            sql = sb.Append(')').ToString();
        }
        catch (Exception e)
        {
            var w = new TdsWriter();
            w.Error(40000, 16, Message(e));
            w.Done(0xFE, 2, 0);
            Send(w);
            return;
        }
        Run(sql, ps, true);
    }

    // Runs the statement(s) on PostgreSQL; replies with every result set as nvarchar(max) columns.
    void Run(string sql, List<NpgsqlParameter> ps, bool rpc)
    {
        int done = rpc ? 0xFF : 0xFD;
        var w = new TdsWriter();
        try
        {
            using var cmd = new NpgsqlCommand(sql, db);
            if (ps != null) cmd.Parameters.AddRange(ps.ToArray());
            using var rd = cmd.ExecuteReader();
            long? rows = null;
            do
            {
                if (rd.FieldCount == 0) continue;
                if (rows != null) w.Done(done, 0x11, rows.Value);
                var names = new string[rd.FieldCount];
                for (int i = 0; i < names.Length; i++) names[i] = rd.GetName(i);
                w.ColMetadata(names);
                for (rows = 0; rd.Read(); rows++)
                {
                    var values = new string[names.Length];
                    for (int i = 0; i < values.Length; i++) values[i] = TdsWriter.Text(rd.GetValue(i));
                    w.Row(values);
                }
            } while (rd.NextResult());
            long count = rows ?? Math.Max(rd.RecordsAffected, 0);
            if (rpc)
            {
                w.Done(0xFF, 0x11, count);
                w.ReturnStatus(0);
                w.Done(0xFE, 0, 0);
            }
            else w.Done(0xFD, 0x10, count);
        }
        catch (Exception e) when (e is not IOException)
        {
            w = new TdsWriter();
            w.Error(e is PostgresException ? 50000 : 40000, 16, Message(e));
            w.Done(rpc ? 0xFE : 0xFD, 2, 0);
        }
        Send(w);
    }
}
