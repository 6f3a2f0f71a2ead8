// Stand-in for SQL Server: a TDS 7.4 server on 127.0.0.1 that System.Data.SqlClient connects to
// (Encrypt=false, no TLS, any login), running each session's requests through SqlEngine on SQLite.
// It speaks only what the project's client sends: SQL batches, sp_executesql calls and
// transaction manager requests.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Galrodex.RecyclingGuide.SqlServer;

public sealed class TdsServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly SqlEngine _engine;

    private TdsServer(TcpListener listener, SqlEngine engine)
    {
        _listener = listener;
        _engine = engine;
    }

    /// <summary>
    /// The port the server listens on; port 0 at the start asks for a free one.
    /// </summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// Loads the schema into the database file (when it has no tables yet) and starts listening.
    /// </summary>
    public static TdsServer Start(int port, string databasePath, string schemaPath)
    {
        var engine = new SqlEngine(databasePath, schemaPath);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var server = new TdsServer(listener, engine);
        new Thread(server.Accept) { IsBackground = true }.Start();
        return server;
    }

    private void Accept()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = _listener.AcceptTcpClient();
            }
            catch (SocketException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            new Thread(() => new TdsSession(client, _engine).Run()) { IsBackground = true }.Start();
        }
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>
/// One client connection and its own SQLite connection.
/// </summary>
internal sealed class TdsSession
{
    private const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, TransactionManager = 0x0E,
        Login7 = 0x10, PreLogin = 0x12;
    private const byte StatusEndOfMessage = 0x01, StatusResetConnection = 0x08;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    private const byte TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;

    private readonly TcpClient _client;
    private readonly SqlEngine _engine;
    private readonly Stream _stream;
    private SqliteConnection? _db;
    private int _packetSize = 4096;
    private byte _packetId;
    private long _transactionId;
    private bool _inTransaction;

    public TdsSession(TcpClient client, SqlEngine engine)
    {
        _client = client;
        _engine = engine;
        _client.NoDelay = true;
        _stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (ReadMessage(out var type, out var status, out var payload))
            {
                // On the reset-connection flag the stub only rolls back an open transaction,
                // whereas SQL Server resets the whole session state before it runs the request.
                if ((status & StatusResetConnection) != 0) EndTransaction("ROLLBACK");
                var reply = type switch
                {
                    PreLogin => PreLoginReply(),
                    Login7 => LoginReply(payload),
                    SqlBatch => BatchReply(Encoding.Unicode.GetString(payload.AsSpan(SkipHeaders(payload))), new(), false),
                    Rpc => RpcReply(payload),
                    TransactionManager => TransactionReply(payload),
                    Attention => AttentionReply(),
                    _ => throw new InvalidDataException($"TDS message type {type} is not served by the stand-in")
                };
                Send(reply);
            }
        }
        catch (IOException)
        {
            // The client went away.
        }
        finally
        {
            _db?.Dispose();
            _client.Dispose();
        }
    }

    private bool ReadMessage(out byte type, out byte status, out byte[] payload)
    {
        type = status = 0;
        using var message = new MemoryStream();
        var header = new byte[8];
        var first = true;
        while (true)
        {
            if (!ReadExactly(header)) break;
            if (first) (type, status) = (header[0], header[1]);
            first = false;
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadExactly(body)) break;
            message.Write(body);
            if ((header[1] & StatusEndOfMessage) != 0)
            {
                payload = message.ToArray();
                return true;
            }
        }
        payload = Array.Empty<byte>();
        return false;
    }

    private bool ReadExactly(byte[] buffer)
    {
        try
        {
            _stream.ReadExactly(buffer);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    /// <summary>
    /// Splits the reply into packets of the agreed size.
    /// </summary>
    private void Send(byte[] reply)
    {
        var chunk = _packetSize - 8;
        for (var offset = 0; offset == 0 || offset < reply.Length; offset += chunk)
        {
            var length = Math.Min(chunk, reply.Length - offset);
            var last = offset + length >= reply.Length;
            var header = new byte[8];
            header[0] = Reply;
            header[1] = last ? StatusEndOfMessage : (byte)0;
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(length + 8));
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), 51);
            header[6] = ++_packetId;
            _stream.Write(header);
            _stream.Write(reply, offset, length);
        }
        _stream.Flush();
    }

    private static int SkipHeaders(byte[] payload) => BinaryPrimitives.ReadInt32LittleEndian(payload);

    private static byte[] AttentionReply()
    {
        var writer = new TokenWriter();
        writer.Done(TokenDone, DoneAttention, 0);
        return writer.ToArray();
    }

    private static byte[] PreLoginReply()
    {
        // VERSION, ENCRYPTION (not supported, so nothing is encrypted), INSTOPT, THREADID, MARS
        var options = new (byte Token, byte[] Data)[]
        {
            (0, new byte[] { 16, 0, 0, 0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, Array.Empty<byte>()), (4, new byte[] { 0 })
        };
        var writer = new TokenWriter();
        var offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            writer.Byte(token);
            writer.UInt16BigEndian((ushort)offset);
            writer.UInt16BigEndian((ushort)data.Length);
            offset += data.Length;
        }
        writer.Byte(0xFF);
        foreach (var (_, data) in options) writer.Bytes(data);
        return writer.ToArray();
    }

    private byte[] LoginReply(byte[] login)
    {
        var requested = BinaryPrimitives.ReadInt32LittleEndian(login.AsSpan(8));
        _db = _engine.Open();
        var writer = new TokenWriter();
        // The database is always reported as changed from master to RecyclingGuide, whatever
        // database the login packet names; SQL Server switches to the database the login asks for.
        writer.EnvChange(1, w => { w.BVarChar("RecyclingGuide"); w.BVarChar("master"); });
        writer.EnvChange(7, w => { w.Byte((byte)TokenWriter.Collation.Length); w.Bytes(TokenWriter.Collation); w.Byte(0); });

        var programName = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        writer.Byte(0xAD);
        writer.UInt16((ushort)(1 + 4 + 1 + programName.Length + 4));
        writer.Byte(1);
        writer.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        writer.BVarChar("Microsoft SQL Server");
        writer.Bytes(new byte[] { 16, 0, 0, 0 });

        var old = _packetSize;
        // Any requested packet size above 512 is taken as it is, with no upper limit, while SQL
        // Server keeps packet sizes between 512 and 32767 bytes.
        _packetSize = requested > 512 ? requested : old;
        writer.EnvChange(4, w => { w.BVarChar(_packetSize.ToString(CultureInfo.InvariantCulture)); w.BVarChar(old.ToString(CultureInfo.InvariantCulture)); });
        writer.Done(TokenDone, 0, 0);
        return writer.ToArray();
    }

    /// <summary>
    /// sp_executesql: the statement, the parameter declarations, then the parameters' values.
    /// </summary>
    private byte[] RpcReply(byte[] payload)
    {
        var reader = new TokenReader(payload, SkipHeaders(payload));
        var nameLength = reader.UInt16();
        // The procedure name or ID is read past and never checked, so every RPC runs as
        // sp_executesql; SQL Server runs the procedure that the request names.
        if (nameLength == 0xFFFF) reader.UInt16();
        else reader.Skip(nameLength * 2);
        reader.UInt16();

        var values = new List<(string Name, object? Value)>();
        while (!reader.AtEnd)
        {
            var name = reader.BVarChar();
            // Each parameter's status flags are skipped, so output parameters never come back as
            // RETURNVALUE tokens, as they do from SQL Server.
            reader.Byte();
            values.Add((name, reader.Value()));
        }
        var parameters = values.Skip(2).ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase);
        return BatchReply((string)values[0].Value!, parameters, true);
    }

    private byte[] BatchReply(string sql, Dictionary<string, object?> parameters, bool rpc)
    {
        var writer = new TokenWriter();
        var done = rpc ? TokenDoneInProc : TokenDone;
        try
        {
            var results = _engine.Execute(_db!, sql, parameters);
            for (var i = 0; i < results.Count; i++)
            {
                var result = results[i];
                if (result.IsQuery) writer.ResultSet(result);
                var more = rpc || i < results.Count - 1 ? DoneMore : (ushort)0;
                var count = result.IsQuery ? result.Rows.Count : result.RecordsAffected;
                writer.Done(done, (ushort)(more | (count >= 0 ? DoneCount : 0)), Math.Max(count, 0));
            }
            if (results.Count == 0 && !rpc) writer.Done(TokenDone, 0, 0);
            if (rpc)
            {
                // The RETURNSTATUS is always 0 here, where SQL Server sends the procedure's own
                // return value.
                writer.Byte(0x79);
                writer.Int32(0);
                writer.Done(TokenDoneProc, 0, 0);
            }
        }
        catch (Exception e) when (e is SqliteException or SqlStandInException)
        {
            writer.Error(e.Message);
            writer.Done(rpc ? TokenDoneProc : TokenDone, DoneError, 0);
        }
        return writer.ToArray();
    }

    /// <summary>
    /// Begin, commit and rollback, each answered with the ENVCHANGE that SqlClient tracks the
    /// transaction by.
    /// </summary>
    private byte[] TransactionReply(byte[] payload)
    {
        var reader = new TokenReader(payload, SkipHeaders(payload));
        var request = reader.UInt16();
        var writer = new TokenWriter();
        try
        {
            if (request == 5)
            {
                // The isolation level in the begin request is not read, and SQLite's BEGIN
                // IMMEDIATE is used instead; SQL Server applies the level that was requested.
                Run("BEGIN IMMEDIATE");
                _inTransaction = true;
                _transactionId++;
                writer.EnvChange(8, w => { w.Byte(8); w.Int64(_transactionId); w.Byte(0); });
            }
            else if (request is 7 or 8)
            {
                EndTransaction(request == 7 ? "COMMIT" : "ROLLBACK");
                writer.EnvChange((byte)(request == 7 ? 9 : 10), w => { w.Byte(0); w.Byte(8); w.Int64(_transactionId); });
            }
            else
            {
                // Only begin, commit and rollback requests are answered; SQL Server also serves
                // the other transaction manager requests, such as save points.
                throw new SqlStandInException($"Transaction request {request} is not served by the stand-in");
            }
            writer.Done(TokenDone, 0, 0);
        }
        catch (Exception e) when (e is SqliteException or SqlStandInException)
        {
            writer.Error(e.Message);
            writer.Done(TokenDone, DoneError, 0);
        }
        return writer.ToArray();
    }

    /// <summary>
    /// Commits or rolls back the open transaction, if there is one.
    /// </summary>
    private void EndTransaction(string sql)
    {
        if (!_inTransaction) return;
        _inTransaction = false;
        Run(sql);
    }

    private void Run(string sql)
    {
        using var command = _db!.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
