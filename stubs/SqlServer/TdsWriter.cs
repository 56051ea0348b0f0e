// Part of the SQL Server stand-in (stubs/SqlServer, see README.md): TDS 7.4 response encoding. Tokens
// are gathered in a buffer and leave as tabular-result packets of the negotiated size.
using System.Buffers.Binary;
using System.Text;

namespace Sydara.Stubs.SqlServer;

/// <summary>Where the engine sends what a request produces.</summary>
public interface IResultSink
{
    void Columns(IReadOnlyList<(string Name, SqlType Type)> columns);
    void Row(object?[] storageValues);
    /// <summary>End of one statement: DONE (batch) or DONEINPROC (RPC), with a row count when given.</summary>
    void StatementDone(ushort curCmd, long? count, bool error = false);
    void Error(SqlError e);
    void Info(string message, int number = 0);
    void EnvChange(byte type, byte[] newValue, byte[] oldValue);
    void EnvChange(byte type, string newValue, string oldValue);
}

public static class CurCmd
{
    public const ushort None = 0, Select = 0xC1, Insert = 0xC3, Delete = 0xC4, Update = 0xC5, Merge = 0x117;
}

public sealed class TdsWriter : IResultSink
{
    readonly Stream _stream;
    readonly List<byte> _buf = new(8192);
    IReadOnlyList<(string Name, SqlType Type)> _columns = Array.Empty<(string, SqlType)>();
    byte _packetId = 1;
    public int PacketSize { get; set; } = 4096;
    public bool InProc { get; set; }
    public string ServerName { get; set; } = "SYDARA";

    public TdsWriter(Stream stream) => _stream = stream;

    // ---- primitives
    public void U8(byte b) => _buf.Add(b);
    public void U16(int v) { _buf.Add((byte)v); _buf.Add((byte)(v >> 8)); }
    public void U16BE(int v) { _buf.Add((byte)(v >> 8)); _buf.Add((byte)v); }
    public void I32(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); Bytes(s); }
    public void I64(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); Bytes(s); }
    public void Bytes(ReadOnlySpan<byte> b) { foreach (var x in b) _buf.Add(x); }
    public void BVarChar(string s) { U8((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    /// <summary>A token whose body is prefixed by its 2-byte length.</summary>
    void LengthPrefixed(byte token, Action body)
    {
        U8(token);
        int at = _buf.Count;
        U16(0);
        body();
        int len = _buf.Count - at - 2;
        _buf[at] = (byte)len;
        _buf[at + 1] = (byte)(len >> 8);
    }

    // ---- packets
    void Send(byte type, bool final)
    {
        int max = PacketSize - 8;
        int off = 0;
        var all = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_buf);
        var pkt = new byte[PacketSize];
        while (true)
        {
            int remaining = all.Length - off;
            if (!final && remaining < max) break;
            int n = Math.Min(max, remaining);
            bool last = final && n == remaining;
            pkt[0] = type;
            pkt[1] = (byte)(last ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(2), (ushort)(n + 8));
            pkt[4] = 0; pkt[5] = 0;
            pkt[6] = _packetId++;
            pkt[7] = 0;
            all.Slice(off, n).CopyTo(pkt.AsSpan(8));
            _stream.Write(pkt, 0, n + 8);
            off += n;
            if (last) break;
        }
        _buf.RemoveRange(0, off);
        if (final) { _stream.Flush(); _packetId = 1; }
    }

    /// <summary>Sends full packets when enough has gathered, so big results stream out.</summary>
    void MaybeSend() { if (_buf.Count >= PacketSize * 4) Send(4, false); }

    public void EndMessage(byte type = 4) => Send(type, true);

    // ---- tokens
    public void Done(ushort status, ushort curCmd, long count, byte token = 0xFD)
    {
        U8(token);
        U16(status);
        U16(curCmd);
        I64(count);
    }

    public void StatementDone(ushort curCmd, long? count, bool error = false)
    {
        ushort status = (ushort)(0x01 | (count.HasValue ? 0x10 : 0) | (error ? 0x02 : 0));
        Done(status, curCmd, count ?? 0, InProc ? (byte)0xFF : (byte)0xFD);
        MaybeSend();
    }

    public void ReturnStatus(int value) { U8(0x79); I32(value); }

    public void Error(SqlError e) => Message(e.Class > 10 ? (byte)0xAA : (byte)0xAB, e.Number, e.State, e.Class, e.Message, e.Procedure ?? "", e.Line);

    public void Info(string message, int number = 0) => Message(0xAB, number, 1, 0, message, "", 1);

    void Message(byte token, int number, byte state, byte cls, string text, string proc, int line) =>
        LengthPrefixed(token, () =>
        {
            I32(number);
            U8(state);
            U8(cls);
            UsVarChar(text.Length > 4000 ? text[..4000] : text);
            BVarChar(ServerName);
            BVarChar(proc);
            I32(line);
        });

    public void EnvChange(byte type, string newValue, string oldValue) =>
        LengthPrefixed(0xE3, () => { U8(type); BVarChar(newValue); BVarChar(oldValue); });

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue) =>
        LengthPrefixed(0xE3, () => { U8(type); U8((byte)newValue.Length); Bytes(newValue); U8((byte)oldValue.Length); Bytes(oldValue); });

    public void LoginAck(string progName)
    {
        LengthPrefixed(0xAD, () =>
        {
            U8(1);
            Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(progName);
            Bytes(new byte[] { 16, 0, 0x11, 0x94 });
        });
    }

    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public void Columns(IReadOnlyList<(string Name, SqlType Type)> columns)
    {
        _columns = columns;
        U8(0x81);
        U16(columns.Count);
        foreach (var (name, type) in columns)
        {
            I32(0);
            // Every column is flagged nullable with user type 0, whatever its real nullability.
            // SQL Server reports the column's actual nullability.
            U16(0x0009); // nullable, read-write unknown
            TypeInfo(type);
            BVarChar(name.Length > 128 ? name[..128] : name);
        }
    }

    void TypeInfo(SqlType t)
    {
        switch (t.Kind)
        {
            case TypeKind.Bit: U8(0x68); U8(1); break;
            case TypeKind.TinyInt: U8(0x26); U8(1); break;
            case TypeKind.SmallInt: U8(0x26); U8(2); break;
            case TypeKind.Int: U8(0x26); U8(4); break;
            case TypeKind.BigInt: U8(0x26); U8(8); break;
            case TypeKind.Decimal: U8(0x6A); U8(17); U8(t.Precision == 0 ? (byte)38 : t.Precision); U8(t.Scale); break;
            case TypeKind.Money: U8(0x6E); U8(8); break;
            case TypeKind.SmallMoney: U8(0x6E); U8(4); break;
            case TypeKind.Float: U8(0x6D); U8(8); break;
            case TypeKind.Real: U8(0x6D); U8(4); break;
            case TypeKind.Date: U8(0x28); break;
            case TypeKind.Time: U8(0x29); U8(7); break;
            case TypeKind.SmallDateTime: U8(0x6F); U8(4); break;
            case TypeKind.DateTime: U8(0x6F); U8(8); break;
            case TypeKind.DateTime2: U8(0x2A); U8(7); break;
            case TypeKind.DateTimeOffset: U8(0x2B); U8(7); break;
            case TypeKind.Guid: U8(0x24); U8(16); break;
            case TypeKind.Binary: U8(0xA5); U16(0xFFFF); break;
            // Every string kind is described as nvarchar(max) and every binary as varbinary(max),
            // and time, datetime2 and datetimeoffset always carry scale 7. SQL Server reports each
            // column's declared type, length and scale.
            default: U8(0xE7); U16(0xFFFF); Bytes(Collation); break; // nvarchar(max)
        }
    }

    public void Row(object?[] storageValues)
    {
        var clr = new object?[storageValues.Length];
        for (int i = 0; i < clr.Length; i++) clr[i] = Values.ToClr(storageValues[i], _columns[i].Type);
        U8(0xD1);
        for (int i = 0; i < clr.Length; i++) Value(_columns[i].Type, clr[i]);
        MaybeSend();
    }

    void Value(SqlType t, object? v)
    {
        switch (t.Kind)
        {
            case TypeKind.Bit: if (v == null) U8(0); else { U8(1); U8((bool)v ? (byte)1 : (byte)0); } break;
            case TypeKind.TinyInt: if (v == null) U8(0); else { U8(1); U8((byte)(long)v); } break;
            case TypeKind.SmallInt: if (v == null) U8(0); else { U8(2); U16((short)(long)v); } break;
            case TypeKind.Int: if (v == null) U8(0); else { U8(4); I32((int)(long)v); } break;
            case TypeKind.BigInt: if (v == null) U8(0); else { U8(8); I64((long)v); } break;
            case TypeKind.Decimal:
                if (v == null) { U8(0); break; }
                {
                    var m = (decimal)v;
                    var scaled = Values.ScaledInteger(Math.Abs(m), t.Scale);
                    var bytes = scaled.ToByteArray(isUnsigned: true, isBigEndian: false);
                    if (bytes.Length > 16) throw new SqlError(8115, "Arithmetic overflow error converting expression to data type numeric.");
                    U8(17);
                    U8(m < 0 ? (byte)0 : (byte)1);
                    Bytes(bytes);
                    for (int i = bytes.Length; i < 16; i++) U8(0);
                }
                break;
            case TypeKind.Money:
                if (v == null) { U8(0); break; }
                {
                    long cents = (long)Math.Round((decimal)v * 10000m, MidpointRounding.AwayFromZero);
                    U8(8); I32((int)(cents >> 32)); I32((int)cents);
                }
                break;
            case TypeKind.SmallMoney:
                if (v == null) { U8(0); break; }
                U8(4); I32((int)Math.Round((decimal)v * 10000m)); break;
            case TypeKind.Float: if (v == null) U8(0); else { U8(8); I64(BitConverter.DoubleToInt64Bits((double)v)); } break;
            case TypeKind.Real: if (v == null) U8(0); else { U8(4); I32(BitConverter.SingleToInt32Bits((float)(double)v)); } break;
            case TypeKind.Date: if (v == null) U8(0); else { U8(3); Date3((DateTime)v); } break;
            case TypeKind.Time: if (v == null) U8(0); else { U8(5); Time5(((TimeSpan)v).Ticks); } break;
            case TypeKind.DateTime2: if (v == null) U8(0); else { var d = (DateTime)v; U8(8); Time5(d.TimeOfDay.Ticks); Date3(d); } break;
            case TypeKind.DateTimeOffset:
                if (v == null) { U8(0); break; }
                {
                    var o = (DateTimeOffset)v;
                    var u = o.UtcDateTime;
                    U8(10); Time5(u.TimeOfDay.Ticks); Date3(u); U16((short)o.Offset.TotalMinutes);
                }
                break;
            case TypeKind.SmallDateTime:
                if (v == null) { U8(0); break; }
                {
                    var d = (DateTime)v;
                    U8(4); U16((ushort)(d.Date - new DateTime(1900, 1, 1)).TotalDays); U16((ushort)d.TimeOfDay.TotalMinutes);
                }
                break;
            case TypeKind.DateTime:
                if (v == null) { U8(0); break; }
                {
                    var d = (DateTime)v;
                    int days = (int)(d.Date - new DateTime(1900, 1, 1)).TotalDays;
                    long t300 = (long)Math.Round(d.TimeOfDay.Ticks * 300m / TimeSpan.TicksPerSecond, MidpointRounding.AwayFromZero);
                    if (t300 >= 300L * 86400) { days++; t300 = 0; }
                    U8(8); I32(days); I32((int)t300);
                }
                break;
            case TypeKind.Guid: if (v == null) U8(0); else { U8(16); Bytes(((Guid)v).ToByteArray()); } break;
            case TypeKind.Binary: Plp(v == null ? null : (byte[])v); break;
            default: Plp(v == null ? null : Encoding.Unicode.GetBytes((string)v)); break;
        }
    }

    void Date3(DateTime d)
    {
        int days = (int)(d.Date - DateTime.MinValue).TotalDays;
        U8((byte)days); U8((byte)(days >> 8)); U8((byte)(days >> 16));
    }

    void Time5(long ticks)
    {
        for (int i = 0; i < 5; i++) U8((byte)(ticks >> (8 * i)));
    }

    void Plp(byte[]? data)
    {
        if (data == null) { I64(-1); return; }
        I64(data.Length);
        if (data.Length > 0) { I32(data.Length); Bytes(data); }
        I32(0);
    }
}
