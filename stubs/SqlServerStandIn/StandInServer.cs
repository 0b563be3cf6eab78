// Stand-in for SQL Server on this machine: the part of TDS 7.4 that SqlClient uses for this
// project's calls (PRELOGIN without TLS, LOGIN7, SQL batches, RPC sp_executesql, attention).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public sealed class StandInServer : IDisposable
{
    private const byte PacketSqlBatch = 0x01, PacketRpc = 0x03, PacketReply = 0x04, PacketAttention = 0x06,
        PacketLogin7 = 0x10, PacketPrelogin = 0x12;
    private const byte StatusEom = 0x01, StatusResetConnection = 0x08, StatusResetConnectionSkipTran = 0x10;

    private readonly TcpListener _listener;
    private readonly SqlEngine _engine = new();
    private readonly CancellationTokenSource _cts = new();

    private StandInServer(int port)
    {
        // Binds to the loopback address only, so clients on other machines cannot connect, unlike
        // SQL Server, which can listen on any network interface.
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoopAsync);
    }

    public int Port { get; }

    public string ConnectionString =>
        $"Server=127.0.0.1,{Port};Database=StandIn;User ID=sa;Password=x;Encrypt=false;TrustServerCertificate=true";

    /// <summary>Starts listening on 127.0.0.1 at the port (0: a free one).</summary>
    public static StandInServer Start(int port = 0) => new(port);

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            var session = new Session();
            int packetSize = 4096;
            try
            {
                while (true)
                {
                    (byte type, byte status, byte[] payload)? msg = await ReadMessageAsync(stream);
                    if (msg is null) return;
                    var (type, status, payload) = msg.Value;
                    if ((status & (StatusResetConnection | StatusResetConnectionSkipTran)) != 0) session.Reset();

                    var tokens = new TokenWriter();
                    switch (type)
                    {
                        case PacketPrelogin:
                            await SendAsync(stream, PreloginResponse(), packetSize);
                            continue;
                        case PacketLogin7:
                            packetSize = Login(payload, tokens);
                            break;
                        case PacketSqlBatch:
                            string sql = Encoding.Unicode.GetString(payload, HeadersLength(payload), payload.Length - HeadersLength(payload));
                            _engine.ExecuteBatch(sql, new Dictionary<string, object?>(), session, tokens, rpc: false);
                            break;
                        case PacketRpc:
                            ExecuteRpc(payload, session, tokens);
                            break;
                        case PacketAttention:
                            // An attention only produces a DONE token with the attention bit set,
                            // because each batch has already finished before the next message is
                            // read, whereas SQL Server stops the request that is running before it
                            // acknowledges.
                            tokens.Done(TokenWriter.DoneAttention, 0, 0);
                            break;
                        default:
                            tokens.Error(0, $"Unsupported TDS packet type 0x{type:X2}.");
                            tokens.Done(TokenWriter.DoneError, 0, 0);
                            break;
                    }
                    await SendAsync(stream, tokens.ToArray(), packetSize);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }

    private static async Task<(byte, byte, byte[])?> ReadMessageAsync(NetworkStream stream)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        byte type = 0, status;
        do
        {
            if (!await ReadExactAsync(stream, header)) return null;
            type = header[0];
            status = header[1];
            int length = (header[2] << 8) | header[3];
            var part = new byte[length - 8];
            if (!await ReadExactAsync(stream, part)) return null;
            body.Write(part);
        } while ((status & StatusEom) == 0);
        return (type, header[1], body.ToArray());
    }

    private static async Task<bool> ReadExactAsync(NetworkStream stream, byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(read));
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    private static async Task SendAsync(NetworkStream stream, byte[] data, int packetSize)
    {
        int chunk = packetSize - 8, offset = 0;
        byte packetId = 1;
        do
        {
            int len = Math.Min(chunk, data.Length - offset);
            bool last = offset + len >= data.Length;
            var packet = new byte[len + 8];
            packet[0] = PacketReply;
            packet[1] = last ? StatusEom : (byte)0;
            packet[2] = (byte)((len + 8) >> 8);
            packet[3] = (byte)(len + 8);
            // Bytes 4 and 5, the session id, stay zero in every reply, whereas SQL Server puts the
            // connection's SPID there.
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, len);
            await stream.WriteAsync(packet);
            offset += len;
        } while (offset < data.Length);
        await stream.FlushAsync();
    }

    /// <summary>PRELOGIN answer: version, encryption not supported, no instance, no MARS.</summary>
    private static byte[] PreloginResponse()
    {
        byte[][] data = { new byte[] { 16, 0, 0x0F, 0xA0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { 0 } };
        var result = new List<byte>();
        int offset = data.Length * 5 + 1;
        for (int i = 0; i < data.Length; i++)
        {
            result.AddRange(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)(data[i].Length >> 8), (byte)data[i].Length });
            offset += data[i].Length;
        }
        result.Add(0xFF);
        foreach (byte[] d in data) result.AddRange(d);
        return result.ToArray();
    }

    /// <summary>LOGIN7: any login is accepted. Returns the packet size both sides use.</summary>
    private static int Login(byte[] p, TokenWriter tokens)
    {
        int packetSize = BitConverter.ToInt32(p, 8);
        if (packetSize < 512 || packetSize > 32767) packetSize = 4096;
        int dbOffset = BitConverter.ToUInt16(p, 68), dbLength = BitConverter.ToUInt16(p, 70);
        // The requested database is echoed back whether or not it exists, whereas SQL Server
        // refuses a login for a database it cannot open.
        string database = dbLength > 0 ? Encoding.Unicode.GetString(p, dbOffset, dbLength * 2) : "StandIn";
        tokens.EnvChange(1, database, "master");
        tokens.EnvChangeCollation();
        tokens.EnvChange(4, packetSize.ToString(), "4096");
        tokens.LoginAck();
        tokens.Done(0, 0, 0);
        return packetSize;
    }

    private static int HeadersLength(byte[] p) => p.Length >= 4 ? BitConverter.ToInt32(p, 0) : 0;

    /// <summary>RPC: only sp_executesql (by id 10 or by name): @stmt, @params, then the parameters.</summary>
    private void ExecuteRpc(byte[] p, Session session, TokenWriter tokens)
    {
        var r = new PayloadReader(p, HeadersLength(p));
        int nameLength = r.UShort();
        string proc = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Unicode(nameLength);
        r.UShort(); // option flags
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            tokens.Error(2812, $"Could not find stored procedure '{proc}'.");
            tokens.DoneProc(TokenWriter.DoneError);
            return;
        }

        var values = new List<(string Name, object? Value)>();
        while (!r.AtEnd)
        {
            string name = r.Unicode(r.Byte());
            r.Byte(); // status flags
            values.Add((name, r.TypedValue()));
        }
        string stmt = values.Count > 0 ? values[0].Value as string ?? string.Empty : string.Empty;
        var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in values.Skip(2)) parameters[name] = value;
        _engine.ExecuteBatch(stmt, parameters, session, tokens, rpc: true);
    }
}

/// <summary>Per-connection state that SET options change; cleared by a connection reset.</summary>
public sealed class Session
{
    public bool ShowPlanXml { get; set; }
    /// <summary>
    /// Only the SHOWPLAN_XML flag is tracked and cleared here, whereas a connection reset in SQL
    /// Server also restores other session settings and drops temporary tables.
    /// </summary>
    public void Reset() => ShowPlanXml = false;
}

/// <summary>Reads an RPC payload: little-endian numbers, UCS-2 text and typed parameter values.</summary>
internal sealed class PayloadReader(byte[] data, int position)
{
    private int _pos = position;

    public bool AtEnd => _pos >= data.Length;
    public byte Byte() => data[_pos++];
    public int UShort() { int v = BitConverter.ToUInt16(data, _pos); _pos += 2; return v; }
    public string Unicode(int chars) { string s = Encoding.Unicode.GetString(data, _pos, chars * 2); _pos += chars * 2; return s; }
    private byte[] Bytes(int n) { var b = data.AsSpan(_pos, n).ToArray(); _pos += n; return b; }

    public object? TypedValue()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: // INTN, BITN, FLTN
            {
                Byte(); // max length
                int len = Byte();
                if (len == 0) return null;
                byte[] b = Bytes(len);
                return type switch
                {
                    0x68 => (long)b[0],
                    0x6D => len == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                    _ => len switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
                };
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: // NVARCHAR, NCHAR, VARCHAR, CHAR
            {
                int max = UShort();
                Bytes(5); // collation
                bool unicode = type is 0xE7 or 0xEF;
                byte[]? raw = max == 0xFFFF ? Plp() : ShortLengthBytes();
                if (raw == null) return null;
                return unicode ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw);
            }
            default:
                throw new NotSupportedException($"The stand-in does not read parameters of TDS type 0x{type:X2}.");
        }
    }

    private byte[]? ShortLengthBytes()
    {
        int len = UShort();
        return len == 0xFFFF ? null : Bytes(len);
    }

    private byte[]? Plp()
    {
        ulong total = BitConverter.ToUInt64(data, _pos);
        _pos += 8;
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        while (true)
        {
            int chunk = BitConverter.ToInt32(data, _pos);
            _pos += 4;
            if (chunk == 0) return ms.ToArray();
            ms.Write(Bytes(chunk));
        }
    }
}
