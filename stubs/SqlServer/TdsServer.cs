// Part of the SQL Server stand-in (stubs/SqlServer, see README.md): the TDS listener and one client
// connection: PRELOGIN with the TLS handshake carried inside PRELOGIN packets, LOGIN7 with SQL logins,
// then SQL batches, RPC calls (sp_executesql and stored procedures), transaction-manager requests,
// attention and connection reset.
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Sydara.Stubs.SqlServer;

public sealed class TdsServer : IDisposable
{
    readonly TcpListener _listener;
    readonly X509Certificate2 _certificate;
    int _nextSpid = 51;
    public Engine Engine { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public TdsServer(ServerSettings settings)
    {
        Engine = new Engine(settings);
        _certificate = CreateCertificate();
        // The listener binds to the loopback address only, so clients on other hosts cannot reach
        // this stub, whereas SQL Server can listen on every network interface.
        _listener = new TcpListener(IPAddress.Loopback, settings.Port);
    }

    /// <summary>Starts listening; with port 0 the system picks a free port (see <see cref="Port"/>).</summary>
    public void Start()
    {
        _listener.Start();
        new Thread(AcceptLoop) { IsBackground = true, Name = "tds-accept" }.Start();
    }

    void AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            client.NoDelay = true;
            int spid = Interlocked.Increment(ref _nextSpid);
            new Thread(() => new TdsConnection(this, client, spid, _certificate).Run()) { IsBackground = true, Name = "tds-" + spid }.Start();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        Engine.Dispose();
    }

    static X509Certificate2 CreateCertificate()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}

/// <summary>One client connection, served on its own thread.</summary>
sealed class TdsConnection
{
    readonly TdsServer _server;
    readonly TcpClient _client;
    readonly int _spid;
    readonly X509Certificate2 _certificate;
    Stream _stream;
    TdsWriter _writer;
    Session? _session;
    int _packetSize = 4096;

    public TdsConnection(TdsServer server, TcpClient client, int spid, X509Certificate2 certificate)
    {
        _server = server;
        _client = client;
        _spid = spid;
        _certificate = certificate;
        _stream = client.GetStream();
        _writer = new TdsWriter(_stream);
    }

    public void Run()
    {
        try
        {
            if (!PreLogin()) return;
            if (!Login()) return;
            // A reader thread takes requests off the wire so that an ATTENTION arriving while a
            // request runs can stop it between statements; the request then ends, and the queued
            // ATTENTION is acknowledged in order.
            var queue = new System.Collections.Concurrent.BlockingCollection<(byte Type, byte Status, byte[] Payload)?>();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var m = ReadMessage();
                        if (m?.Type == 6) _session!.CancelRequested = true;
                        queue.Add(m);
                        if (m == null) return;
                    }
                }
                catch (Exception) { queue.Add(null); }
            }) { IsBackground = true, Name = "tds-read-" + _spid }.Start();
            while (true)
            {
                var msg = queue.Take();
                if (msg == null) return;
                Dispatch(msg.Value.Type, msg.Value.Status, msg.Value.Payload);
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (AuthenticationException) { }
        catch (Exception e)
        {
            Console.Error.WriteLine($"[sqlserver] spid {_spid}: {e}");
        }
        finally
        {
            _session?.Dispose();
            _client.Dispose();
        }
    }

    // ---- packets
    (byte Type, byte Status, byte[] Payload)? ReadMessage()
    {
        var header = new byte[8];
        var payload = new MemoryStream();
        byte type = 0, status = 0;
        bool first = true;
        while (true)
        {
            if (!ReadExactly(_stream, header)) return null;
            int len = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var body = new byte[len - 8];
            if (!ReadExactly(_stream, body)) return null;
            if (first) { type = header[0]; status = header[1]; first = false; }
            payload.Write(body);
            if ((header[1] & 0x01) != 0) return (type, status, payload.ToArray());
        }
    }

    static bool ReadExactly(Stream s, byte[] buf)
    {
        int off = 0;
        while (off < buf.Length)
        {
            int n = s.Read(buf, off, buf.Length - off);
            if (n <= 0) return false;
            off += n;
        }
        return true;
    }

    // ---- PRELOGIN and TLS
    bool PreLogin()
    {
        var msg = ReadMessage();
        if (msg == null || msg.Value.Type != 0x12) return false;
        var p = msg.Value.Payload;
        byte clientEncrypt = 2;
        bool fedAuth = false;
        for (int i = 0; i < p.Length && p[i] != 0xFF; i += 5)
        {
            int off = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(i + 1)), len = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(i + 3));
            if (p[i] == 1 && len > 0) clientEncrypt = p[off];
            if (p[i] == 6) fedAuth = true;
        }
        // Encrypt=true (the default) asks ENCRYPT_ON and gets a TLS connection; a client that asks
        // OFF or NOT_SUP is told encryption is not supported and runs in clear.
        bool encrypt = (clientEncrypt & 0x7F) is 1 or 3;
        // A client that offers ENCRYPT_OFF gets ENCRYPT_NOT_SUP here, so even its LOGIN7 packet
        // travels in clear. SQL Server would answer ENCRYPT_OFF and still encrypt the login
        // packet.
        var opts = new List<(byte Token, byte[] Data)>
        {
            (0, new byte[] { 16, 0, 0x11, 0x94, 0, 0 }),
            (1, new[] { encrypt ? (byte)1 : (byte)2 }),
            (2, new byte[] { 0 }),
            (3, Array.Empty<byte>()),
            (4, new byte[] { 0 }),
        };
        if (fedAuth) opts.Add((6, new byte[] { 0 }));
        int dataOff = opts.Count * 5 + 1;
        foreach (var (token, data) in opts)
        {
            _writer.U8(token);
            _writer.U16BE(dataOff);
            _writer.U16BE(data.Length);
            dataOff += data.Length;
        }
        _writer.U8(0xFF);
        foreach (var (_, data) in opts) _writer.Bytes(data);
        _writer.EndMessage();
        if (!encrypt) return true;

        var wrapper = new PreloginTlsStream(_stream);
        var ssl = new SslStream(wrapper, false);
        ssl.AuthenticateAsServer(new SslServerAuthenticationOptions
        {
            ServerCertificate = _certificate,
            EnabledSslProtocols = SslProtocols.Tls12,
            ClientCertificateRequired = false,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
        });
        wrapper.HandshakeDone = true;
        _stream = ssl;
        _writer = new TdsWriter(_stream);
        return true;
    }

    // ---- LOGIN7
    bool Login()
    {
        var msg = ReadMessage();
        if (msg == null || msg.Value.Type != 0x10) return false;
        var p = msg.Value.Payload;
        _packetSize = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(8)), 512, 32767);
        bool integrated = (p[25] & 0x80) != 0;
        string Str(int at, bool password = false)
        {
            int off = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at)), cch = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at + 2));
            var bytes = p.AsSpan(off, cch * 2).ToArray();
            if (password)
                for (int i = 0; i < bytes.Length; i++) { byte b = (byte)(bytes[i] ^ 0xA5); bytes[i] = (byte)((b << 4) | (b >> 4)); }
            return Encoding.Unicode.GetString(bytes);
        }
        string user = Str(40), password = Str(44, true), database = Str(68);
        _writer.PacketSize = _packetSize;

        SqlError? failure = null;
        // An integrated-security login is always refused with error 18452, so only SQL logins
        // accepted by the engine get in. SQL Server can accept Windows logins.
        if (integrated)
            failure = new SqlError(18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.", 1, 14);
        else if (!_server.Engine.CheckLogin(user, password))
            failure = new SqlError(18456, $"Login failed for user '{user}'.", 1, 14);
        else
        {
            // When LOGIN7 names no database, this stub falls back to master. SQL Server would use
            // the login's default database.
            try { _session = new Session(_server.Engine, user, string.IsNullOrEmpty(database) ? "master" : database, _spid); }
            catch (SqlError e)
            {
                _writer.Error(e);
                failure = new SqlError(18456, $"Login failed for user '{user}'.", 1, 14);
            }
        }
        if (failure != null)
        {
            _writer.Error(failure);
            _writer.Done(0x02, 0, 0);
            _writer.EndMessage();
            return false;
        }
        _writer.EnvChange(1, _session!.Database, "master");
        _writer.Info($"Changed database context to '{_session.Database}'.", 5701);
        _writer.EnvChange(7, TdsWriter.Collation, Array.Empty<byte>());
        _writer.EnvChange(2, "us_english", "");
        _writer.Info("Changed language setting to us_english.", 5703);
        _writer.LoginAck("Microsoft SQL Server");
        _writer.EnvChange(4, _packetSize.ToString(), "4096");
        _writer.Done(0, 0, 0);
        _writer.EndMessage();
        return true;
    }

    // ---- requests
    void Dispatch(byte type, byte status, byte[] p)
    {
        var session = _session!;
        if (type == 6)
        {
            session.CancelRequested = false;
            _writer.Done(0x20, 0, 0);
            _writer.EndMessage();
            return;
        }
        if ((status & 0x18) != 0)
        {
            session.Reset(skipTransaction: (status & 0x10) != 0, _writer);
            _writer.EnvChange(18, Array.Empty<byte>(), Array.Empty<byte>());
        }
        int pos = 0;
        if (type is 1 or 3 or 14 && p.Length >= 4)
        {
            int total = BinaryPrimitives.ReadInt32LittleEndian(p);
            if (total >= 4 && total <= p.Length) pos = total;
        }
        switch (type)
        {
            case 1:
                _writer.InProc = false;
                session.ExecuteBatch(Encoding.Unicode.GetString(p, pos, p.Length - pos), _writer);
                _writer.Done(0, 0, 0);
                break;
            case 3:
                RunRpc(p, pos, session);
                break;
            case 14:
                _writer.InProc = false;
                TransactionRequest(p, pos, session);
                break;
            // Every other message type, bulk load among them, is answered with error 40017 in this
            // stub, whereas SQL Server accepts bulk load.
            default:
                _writer.Error(new SqlError(40017, $"The TDS message type {type} is not supported by this server."));
                _writer.Done(0x02, 0, 0);
                break;
        }
        _writer.EndMessage();
    }

    void TransactionRequest(byte[] p, int pos, Session session)
    {
        var r = new ByteReader(p, pos);
        int request = r.U16();
        try
        {
            switch (request)
            {
                case 5: session.BeginTransaction(_writer); break;
                case 7:
                case 8:
                {
                    r.BVarChar();
                    byte flags = r.Remaining > 0 ? r.U8() : (byte)0;
                    if (request == 7) session.CommitTransaction(_writer);
                    else session.RollbackTransaction(_writer);
                    if ((flags & 1) != 0) session.BeginTransaction(_writer);
                    break;
                }
                case 9: session.SaveTransaction(r.BVarChar()); break;
                // Only begin, commit, rollback and save requests are served. The
                // distributed-transaction requests that SQL Server also handles are refused here
                // with error 40017.
                default: throw new SqlError(40017, $"Transaction manager request {request} is not supported by this server.");
            }
            _writer.Done(0, CurCmd.None, 0);
        }
        catch (SqlError e)
        {
            _writer.Error(e);
            _writer.Done(0x02, 0, 0);
        }
    }

    void RunRpc(byte[] p, int pos, Session session)
    {
        var r = new ByteReader(p, pos);
        while (r.Remaining > 0)
        {
            int nameLen = r.U16();
            string name;
            if (nameLen == 0xFFFF)
            {
                int id = r.U16();
                name = id switch { 10 => "sp_executesql", 13 => "sp_prepexec", 11 => "sp_prepare", 12 => "sp_execute", 15 => "sp_unprepare", _ => "#" + id };
            }
            else name = r.Chars(nameLen);
            r.U16(); // option flags
            var parameters = new List<RpcParam>();
            SqlError? bad = null;
            while (r.Remaining > 0 && r.Peek() is not (0xFF or 0x80 or 0xFE))
            {
                try { parameters.Add(ReadParam(r)); }
                catch (SqlError e) { bad = e; break; }
            }
            _writer.InProc = true;
            int status = 0;
            if (bad != null) { _writer.Error(bad); status = -6; }
            else status = session.ExecuteRpc(name, parameters, _writer);
            _writer.ReturnStatus(status);
            bool more = r.Remaining > 0;
            _writer.Done((ushort)(more ? 0x01 : 0x00), 0, 0, 0xFE);
            if (bad != null) return;
            if (more) r.U8();
        }
    }

    static RpcParam ReadParam(ByteReader r)
    {
        string name = r.BVarChar();
        byte status = r.U8();
        byte tt = r.U8();
        SqlType type;
        object? value;
        switch (tt)
        {
            case 0x1F: return new RpcParam(name, SqlType.Unknown, null, (status & 1) != 0);
            case 0x30: type = SqlType.TinyInt; value = (long)r.U8(); break;
            case 0x32: type = SqlType.Bit; value = r.U8() != 0; break;
            case 0x34: type = SqlType.SmallInt; value = (long)(short)r.U16(); break;
            case 0x38: type = SqlType.Int; value = (long)r.I32(); break;
            case 0x7F: type = SqlType.BigInt; value = r.I64(); break;
            case 0x3B: type = SqlType.Real; value = (double)BitConverter.Int32BitsToSingle(r.I32()); break;
            case 0x3E: type = SqlType.Float; value = BitConverter.Int64BitsToDouble(r.I64()); break;
            case 0x3C: type = SqlType.Money; value = Money(r, 8); break;
            case 0x7A: type = new SqlType(TypeKind.SmallMoney); value = Money(r, 4); break;
            case 0x3D: type = SqlType.DateTime; value = DateTimeValue(r, 8); break;
            case 0x3A: type = new SqlType(TypeKind.SmallDateTime); value = DateTimeValue(r, 4); break;
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
            {
                int max = r.U8();
                type = (tt, max) switch
                {
                    (0x26, 1) => SqlType.TinyInt, (0x26, 2) => SqlType.SmallInt, (0x26, 4) => SqlType.Int, (0x26, _) => SqlType.BigInt,
                    (0x68, _) => SqlType.Bit, (0x6D, 4) => SqlType.Real, (0x6D, _) => SqlType.Float,
                    (0x6E, 4) => new SqlType(TypeKind.SmallMoney), (0x6E, _) => SqlType.Money,
                    (0x6F, 4) => new SqlType(TypeKind.SmallDateTime), (0x6F, _) => SqlType.DateTime, _ => SqlType.Guid,
                };
                int len = r.U8();
                if (len == 0) { value = null; break; }
                value = (tt, len) switch
                {
                    (0x26, 1) => (long)r.U8(), (0x26, 2) => (long)(short)r.U16(), (0x26, 4) => (long)r.I32(), (0x26, _) => r.I64(),
                    (0x68, _) => r.U8() != 0,
                    (0x6D, 4) => (double)BitConverter.Int32BitsToSingle(r.I32()), (0x6D, _) => BitConverter.Int64BitsToDouble(r.I64()),
                    (0x6E, _) => Money(r, len), (0x6F, _) => DateTimeValue(r, len),
                    _ => new Guid(r.Bytes(16)),
                };
                break;
            }
            case 0x6A: case 0x6C: case 0x37: case 0x3F:
            {
                r.U8();
                byte prec = r.U8(), scale = r.U8();
                type = SqlType.Decimal(prec, scale);
                int len = r.U8();
                if (len == 0) { value = null; break; }
                bool positive = r.U8() == 1;
                var mag = new BigInteger(r.Bytes(len - 1), isUnsigned: true, isBigEndian: false);
                if (!positive) mag = -mag;
                value = DecimalValue(mag, scale);
                break;
            }
            case 0x28:
                type = SqlType.Date;
                value = r.U8() == 0 ? null : DateTime.MinValue.AddDays(r.U24());
                break;
            case 0x29: case 0x2A: case 0x2B:
            {
                byte scale = r.U8();
                type = tt == 0x29 ? new SqlType(TypeKind.Time, Scale: scale) : tt == 0x2A ? new SqlType(TypeKind.DateTime2, Scale: scale) : new SqlType(TypeKind.DateTimeOffset, Scale: scale);
                int len = r.U8();
                if (len == 0) { value = null; break; }
                int timeLen = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                long units = 0;
                var tb = r.Bytes(timeLen);
                for (int i = timeLen - 1; i >= 0; i--) units = (units << 8) | tb[i];
                long ticks = units * (long)Math.Pow(10, 7 - scale);
                if (tt == 0x29) { value = new TimeSpan(ticks); break; }
                var date = DateTime.MinValue.AddDays(r.U24()).AddTicks(ticks);
                if (tt == 0x2A) { value = date; break; }
                var offset = TimeSpan.FromMinutes((short)r.U16());
                value = new DateTimeOffset(DateTime.SpecifyKind(date + offset, DateTimeKind.Unspecified), offset);
                break;
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
            {
                int max = r.U16();
                bool isChar = tt is 0xE7 or 0xEF or 0xA7 or 0xAF, unicode = tt is 0xE7 or 0xEF;
                if (isChar) r.Bytes(5);
                int length = max == 0xFFFF ? -1 : unicode ? max / 2 : max;
                type = isChar ? new SqlType(TypeKind.String, length, Unicode: unicode, Fixed: tt is 0xEF or 0xAF) : new SqlType(TypeKind.Binary, length, Fixed: tt == 0xAD);
                byte[]? data;
                if (max == 0xFFFF) data = r.Plp();
                else { int len = r.U16(); data = len == 0xFFFF ? null : r.Bytes(len); }
                // Non-Unicode text is decoded as Latin-1 whatever collation the five skipped bytes
                // named, here and for varchar(max) below. SQL Server uses the code page of that
                // collation.
                value = data == null ? null : !isChar ? data : unicode ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                break;
            }
            case 0x63: case 0x23: case 0x22:
            {
                r.I32();
                if (tt != 0x22) r.Bytes(5);
                int len = r.I32();
                var data = len < 0 ? null : r.Bytes(len);
                type = tt == 0x22 ? SqlType.VarBinaryMax : tt == 0x63 ? SqlType.NVarCharMax : SqlType.VarCharMax;
                value = data == null ? null : tt == 0x22 ? data : tt == 0x63 ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                break;
            }
            case 0xF1:
            {
                if (r.U8() != 0) { r.BVarChar(); r.BVarChar(); r.Chars(r.U16()); }
                type = new SqlType(TypeKind.Xml);
                var data = r.Plp();
                value = data == null ? null : Encoding.Unicode.GetString(data);
                break;
            }
            // Any type code not listed above, such as a table-valued parameter, is refused with
            // error 8016. SQL Server accepts table-valued parameters.
            default:
                throw new SqlError(8016, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter \"{name}\": data type 0x{tt:X2} is unknown.");
        }
        return new RpcParam(name, type, Values.ToStorage(value, type), (status & 1) != 0);
    }

    static object DecimalValue(BigInteger mag, int scale)
    {
        try
        {
            decimal d = (decimal)mag;
            for (int i = 0; i < scale; i++) d /= 10;
            return d;
        }
        catch (OverflowException) { return (double)mag / Math.Pow(10, scale); }
    }

    static decimal Money(ByteReader r, int len)
    {
        if (len == 4) return r.I32() / 10000m;
        long hi = r.I32();
        long lo = (uint)r.I32();
        return ((hi << 32) | lo) / 10000m;
    }

    static DateTime DateTimeValue(ByteReader r, int len)
    {
        if (len == 4) return new DateTime(1900, 1, 1).AddDays(r.U16()).AddMinutes(r.U16());
        int days = r.I32();
        long t300 = (uint)r.I32();
        return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(t300 * (decimal)TimeSpan.TicksPerSecond / 300m));
    }
}

public sealed record RpcParam(string Name, SqlType Type, object? Value, bool Output);

/// <summary>Little-endian cursor over a request payload.</summary>
sealed class ByteReader
{
    readonly byte[] _p;
    int _pos;
    public ByteReader(byte[] p, int pos) { _p = p; _pos = pos; }
    public int Remaining => _p.Length - _pos;
    public byte Peek() => _p[_pos];
    public byte U8() => _p[_pos++];
    public int U16() { int v = BinaryPrimitives.ReadUInt16LittleEndian(_p.AsSpan(_pos)); _pos += 2; return v; }
    public int U24() { int v = _p[_pos] | _p[_pos + 1] << 8 | _p[_pos + 2] << 16; _pos += 3; return v; }
    public int I32() { int v = BinaryPrimitives.ReadInt32LittleEndian(_p.AsSpan(_pos)); _pos += 4; return v; }
    public long I64() { long v = BinaryPrimitives.ReadInt64LittleEndian(_p.AsSpan(_pos)); _pos += 8; return v; }
    public byte[] Bytes(int n) { var b = _p.AsSpan(_pos, n).ToArray(); _pos += n; return b; }
    public string Chars(int n) { var s = Encoding.Unicode.GetString(_p, _pos, n * 2); _pos += n * 2; return s; }
    public string BVarChar() => Chars(U8());
    public byte[]? Plp()
    {
        ulong total = (ulong)I64();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        while (true)
        {
            int chunk = I32();
            if (chunk == 0) break;
            ms.Write(_p, _pos, chunk);
            _pos += chunk;
        }
        return ms.ToArray();
    }
}

/// <summary>
/// During the TLS handshake, TLS records travel inside TDS PRELOGIN packets; afterwards the TLS stream
/// runs directly over TCP. SslStream reads and writes through this wrapper.
/// </summary>
sealed class PreloginTlsStream : Stream
{
    readonly Stream _inner;
    byte[] _packet = Array.Empty<byte>();
    int _pos;
    public bool HandshakeDone { get; set; }
    public PreloginTlsStream(Stream inner) => _inner = inner;

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (HandshakeDone && _pos >= _packet.Length) return _inner.Read(buffer, offset, count);
        if (_pos >= _packet.Length)
        {
            var header = new byte[8];
            if (!Fill(header)) return 0;
            _packet = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            _pos = 0;
            if (!Fill(_packet)) return 0;
        }
        int n = Math.Min(count, _packet.Length - _pos);
        Array.Copy(_packet, _pos, buffer, offset, n);
        _pos += n;
        return n;
    }

    bool Fill(byte[] b)
    {
        int off = 0;
        while (off < b.Length)
        {
            int n = _inner.Read(b, off, b.Length - off);
            if (n <= 0) return false;
            off += n;
        }
        return true;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (HandshakeDone) { _inner.Write(buffer, offset, count); return; }
        var pkt = new byte[count + 8];
        pkt[0] = 0x12;
        pkt[1] = 0x01;
        BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(2), (ushort)(count + 8));
        pkt[6] = 1;
        Array.Copy(buffer, offset, pkt, 8, count);
        _inner.Write(pkt);
    }

    public override void Flush() => _inner.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
