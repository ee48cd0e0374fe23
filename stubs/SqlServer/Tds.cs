// Stand-in for SQL Server: a small TDS 7.4 endpoint that hands the work to PostgreSQL.
// This file: packet framing, reply tokens and request parsing.
using System;
using System.Globalization;
using System.IO;
using System.Text;

static class Tds
{
    // Reads one whole message (all packets up to the one with the EOM bit); null on end of stream.
    public static byte[] Read(Stream s, out int type)
    {
        var msg = new MemoryStream();
        var h = new byte[8];
        type = 0;
        while (true)
        {
            if (!Fill(s, h, 8)) return null;
            type = h[0];
            var body = new byte[(h[2] << 8 | h[3]) - 8];
            if (!Fill(s, body, body.Length)) return null;
            msg.Write(body);
            if ((h[1] & 1) != 0) return msg.ToArray();
        }
    }

    static bool Fill(Stream s, byte[] b, int n)
    {
        for (int got = 0, k; got < n; got += k)
            if ((k = s.Read(b, got, n - got)) == 0) return false;
        return true;
    }

    // Sends a message split into packets no larger than size, in one write.
    public static void Send(Stream s, int type, byte[] data, int size)
    {
        var o = new MemoryStream();
        int id = 1, max = size - 8, p = 0;
        do
        {
            int n = Math.Min(max, data.Length - p);
            bool last = p + n == data.Length;
            o.Write(new byte[] { (byte)type, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 });
            o.Write(data, p, n);
            p += n;
        } while (p < data.Length);
        s.Write(o.ToArray());
        s.Flush();
    }
}

// Builds the token stream of a reply.
class TdsWriter
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    public readonly MemoryStream Buf = new MemoryStream();

    public void B(int b) => Buf.WriteByte((byte)b);
    public void U16(int v) { B(v); B(v >> 8); }
    public void U32(long v) { U16((int)v); U16((int)(v >> 16)); }
    public void U64(long v) { U32(v); U32(v >> 32); }
    public void Bytes(byte[] b) => Buf.Write(b);
    public void BVar(string s) { B(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void USVar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    // A token whose body is preceded by its USHORT length.
    void Sized(int token, Action<TdsWriter> body)
    {
        var w = new TdsWriter();
        body(w);
        B(token);
        U16((int)w.Buf.Length);
        Bytes(w.Buf.ToArray());
    }

    public void EnvChange(int type, string now, string old) => Sized(0xE3, w => { w.B(type); w.BVar(now); w.BVar(old); });
    public void CollationChange() => Sized(0xE3, w => { w.B(7); w.B(5); w.Bytes(Collation); w.B(0); });

    public void LoginAck() => Sized(0xAD, w =>
    {
        w.B(1);
        w.Bytes(new byte[] { 0x74, 0, 0, 4 });
        w.BVar("Microsoft SQL Server");
        w.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
    });

    public void Error(int number, int cls, string msg) => Sized(0xAA, w =>
    {
        w.U32(number);
        w.B(1);
        w.B(cls);
        w.USVar(msg.Length > 4000 ? msg.Substring(0, 4000) : msg);
        w.BVar("pg");
        w.BVar("");
        w.U32(1);
    });

    // DONE 0xFD, DONEPROC 0xFE, DONEINPROC 0xFF; status 0x01 more, 0x02 error, 0x10 count, 0x20 attention.
    public void Done(int token, int status, long count) { B(token); U16(status); U16(0); U64(count); }
    public void ReturnStatus(int v) { B(0x79); U32(v); }

    // Every column as a nullable nvarchar(max).
    public void ColMetadata(string[] names)
    {
        B(0x81);
        U16(names.Length);
        foreach (var n in names)
        {
            U32(0);
            U16(1);
            B(0xE7);
            U16(0xFFFF);
            Bytes(Collation);
            BVar(n.Length > 128 ? n.Substring(0, 128) : n);
        }
    }

    public void Row(string[] values)
    {
        B(0xD1);
        foreach (var v in values)
        {
            if (v == null) { U64(-1); continue; }
            var b = Encoding.Unicode.GetBytes(v);
            U64(b.Length);
            if (b.Length > 0) { U32(b.Length); Bytes(b); }
            U32(0);
        }
    }

    public static string Text(object v) => v switch
    {
        null or DBNull => null,
        Guid g => g.ToString("D"),
        DateTime d => d.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture),
        byte[] b => "\\x" + Convert.ToHexString(b).ToLowerInvariant(),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture),
    };
}

// Reads request payloads (LOGIN7 fields, RPC parameters).
class TdsReader
{
    readonly byte[] d;
    public int P;
    public TdsReader(byte[] data, int pos) { d = data; P = pos; }
    public bool More => P < d.Length;

    public int U8() => d[P++];
    public int U16() { P += 2; return d[P - 2] | d[P - 1] << 8; }
    public int I32() { P += 4; return BitConverter.ToInt32(d, P - 4); }
    public long I64() { P += 8; return BitConverter.ToInt64(d, P - 8); }
    public byte[] Bytes(int n) { P += n; return d.AsSpan(P - n, n).ToArray(); }
    public string Chars(int n) => Encoding.Unicode.GetString(Bytes(n * 2));

    // Reads TYPE_INFO plus value of one RPC parameter, as the text PostgreSQL gets (null for NULL).
    public string Value()
    {
        int t = U8();
        switch (t)
        {
            case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6F:
                U8();
                int n = U8();
                if (n == 0) return null;
                var b = Bytes(n);
                var inv = CultureInfo.InvariantCulture;
                return t switch
                {
                    0x24 => new Guid(b).ToString("D"),
                    0x26 => (n == 1 ? b[0] : n == 2 ? BitConverter.ToInt16(b) : n == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b)).ToString(inv),
                    0x68 => b[0] != 0 ? "true" : "false",
                    0x6D => n == 4 ? BitConverter.ToSingle(b).ToString(inv) : BitConverter.ToDouble(b).ToString(inv),
                    _ => (n == 4
                        ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0)))
                        .ToString("yyyy-MM-ddTHH:mm:ss.fff", inv),
                };
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                bool binary = t == 0xA5 || t == 0xAD;
                int max = U16();
                if (!binary) Bytes(5);
                byte[] v;
                if (max == 0xFFFF)
                {
                    if (I64() == -1) return null;
                    var ms = new MemoryStream();
                    for (int c; (c = I32()) != 0;) ms.Write(Bytes(c));
                    v = ms.ToArray();
                }
                else
                {
                    int len = U16();
                    if (len == 0xFFFF) return null;
                    v = Bytes(len);
                }
                return binary ? "\\x" + Convert.ToHexString(v).ToLowerInvariant()
                    : t == 0xE7 || t == 0xEF ? Encoding.Unicode.GetString(v) : Encoding.Latin1.GetString(v);
            default:
                throw new NotSupportedException($"parameter type 0x{t:X2} is not supported by this stand-in");
        }
    }
}
