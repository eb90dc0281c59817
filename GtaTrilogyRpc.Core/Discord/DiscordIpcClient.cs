/*
 * Speaks Discord's local IPC protocol over a named pipe. Every message is an 8-byte header,
 * holding the opcode and the payload length as little-endian int32 values, followed by a UTF-8
 * JSON body. ConnectAsync finds a pipe, sends the handshake and requires a READY event before it
 * records UserName and ApplicationId. SetActivityAsync then sends SET_ACTIVITY frames tagged with
 * a fresh nonce and keeps reading until the reply carrying that nonce arrives. ReadFrameAsync
 * answers Ping frames itself and enforces a 5-second timeout, so callers see only the other
 * frames.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GtaTrilogyRpc.Core.Discord;

// A minimal implementation of the Discord RPC IPC transport: connect to the local Discord client's named pipe,
// handshake with our Application ID and push SET_ACTIVITY commands.
// https://discord.com/developers/docs/topics/rpc and https://discord.com/developers/docs/rich-presence/using-with-the-rpc-api
public sealed class DiscordIpcClient : IAsyncDisposable
{
    /// <summary>
    /// The numeric values are the ones written into, and read from, the first header field.
    /// </summary>
    private enum Opcode
    {
        Handshake = 0,
        Frame = 1,
        Close = 2,
        Ping = 3,
        Pong = 4,
    }

    /// <summary>
    /// The timeout is applied to each ReadFrameAsync call separately, not to a whole command.
    /// </summary>
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Null properties of DiscordActivity are left out of the JSON rather than sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Null whenever no handshake pipe is held, so IsConnected is then false.
    /// </summary>
    private NamedPipeClientStream? _pipe;

    public string? ApplicationId { get; private set; }

    public bool IsConnected => _pipe is { IsConnected: true };

    public string? UserName { get; private set; }

    // Tries discord-ipc-0..9 and completes the IPC handshake; throws DiscordRpcException when Discord is not running.
    public async Task ConnectAsync(string applicationId, CancellationToken ct)
    {
        // Drops any earlier pipe and ApplicationId first, so a reconnect always starts from a
        // clean state.
        await DisposeAsync();

        Exception? last = null;
        // Pipes are tried in order, each with a 250 ms connect timeout, and the first that
        // connects is kept. When none connects, the scan takes about 2.5 seconds.
        for (int i = 0; i < 10; i++)
        {
            var pipe = new NamedPipeClientStream(".", $"discord-ipc-{i}", PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(250, ct);
                _pipe = pipe;
                break;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException)
            {
                last = ex;
                await pipe.DisposeAsync();
            }
        }

        if (_pipe is null)
            throw new DiscordRpcException("Discord is not running (no IPC pipe found: " + last?.Message + ")");

        // The handshake body is, for example, {"v":1,"client_id":"123456789012345678"}.
        await WriteFrameAsync(Opcode.Handshake,
            JsonSerializer.Serialize(new { v = 1, client_id = applicationId }), ct);
        var (reply, payload) = await ReadFrameAsync(ct);

        // A Close reply to the handshake means Discord refused it; the pipe is released before the
        // message is reported.
        if (reply == Opcode.Close)
        {
            await DisposeAsync();
            throw new DiscordRpcException("Discord rejected the handshake: " + Describe(payload));
        }

        var root = JsonNode.Parse(payload);
        if (root?["evt"]?.GetValue<string>() != "READY")
        {
            await DisposeAsync();
            throw new DiscordRpcException("Unexpected handshake response: " + Describe(payload));
        }

        // ApplicationId is set last, so it is non-null only after a READY reply has been received.
        UserName = root["data"]?["user"]?["username"]?.GetValue<string>();
        ApplicationId = applicationId;
    }

    // Sends a SET_ACTIVITY command and waits for Discord's reply with the matching nonce.
    public async Task SetActivityAsync(DiscordActivity? activity, CancellationToken ct)
    {
        var nonce = Guid.NewGuid().ToString();
        // A null activity is sent as a JSON null, which is how callers clear the presence.
        var request = new JsonObject
        {
            ["cmd"] = "SET_ACTIVITY",
            ["args"] = new JsonObject
            {
                ["pid"] = Environment.ProcessId,
                ["activity"] = activity is null ? null : JsonSerializer.SerializeToNode(activity, Json),
            },
            ["nonce"] = nonce,
        };

        await WriteFrameAsync(Opcode.Frame, request.ToJsonString(), ct);

        // Frames that are not the matching reply are skipped. Because each read has its own
        // 5-second timeout, a steady flow of unrelated frames can extend the wait.
        while (true)
        {
            var (reply, payload) = await ReadFrameAsync(ct);
            if (reply == Opcode.Close)
                throw new DiscordRpcException("Discord closed the connection: " + Describe(payload));
            if (reply != Opcode.Frame)
                continue;

            var response = JsonNode.Parse(payload);
            if (response?["nonce"]?.GetValue<string>() != nonce)
                continue; // a stray event or a reply to an older command
            // An ERROR event carrying our nonce is turned into an exception that holds Discord's
            // data.message.
            if (response["evt"]?.GetValue<string>() == "ERROR")
                throw new DiscordRpcException("SET_ACTIVITY failed: " + response["data"]?["message"]);
            return;
        }
    }

    private async Task WriteFrameAsync(Opcode op, string json, CancellationToken ct)
    {
        var pipe = _pipe ?? throw new DiscordRpcException("Not connected");
        byte[] body = Encoding.UTF8.GetBytes(json);
        // For the body "{}", the frame is 10 bytes: the opcode, then the length 2, then the two
        // body bytes.
        byte[] frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, (int)op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        await pipe.WriteAsync(frame, ct);
        await pipe.FlushAsync(ct);
    }

    private async Task<(Opcode Op, string Payload)> ReadFrameAsync(CancellationToken ct)
    {
        var pipe = _pipe ?? throw new DiscordRpcException("Not connected");
        // The linked token cancels on the caller's token or after 5 seconds, and either surfaces
        // as an OperationCanceledException.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ResponseTimeout);

        while (true)
        {
            byte[] header = new byte[8];
            await pipe.ReadExactlyAsync(header, timeout.Token);
            var op = (Opcode)BinaryPrimitives.ReadInt32LittleEndian(header);
            int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            // Lengths outside 0 to 1,048,576 bytes are rejected before any buffer is allocated.
            if (length < 0 || length > 1 << 20)
                throw new DiscordRpcException($"Invalid frame length {length}");

            byte[] body = new byte[length];
            await pipe.ReadExactlyAsync(body, timeout.Token);
            string payload = Encoding.UTF8.GetString(body);

            if (op == Opcode.Ping)
            {
                // The Pong echoes the Ping payload and is written with the caller's token, not the
                // read timeout.
                await WriteFrameAsync(Opcode.Pong, payload, ct);
                continue;
            }
            return (op, payload);
        }
    }

    /// <summary>
    /// Prefers a top-level "message", then "data.message", and falls back to the raw payload when
    /// neither exists or the text is not JSON.
    /// </summary>
    private static string Describe(string payload)
    {
        try
        {
            var node = JsonNode.Parse(payload);
            var message = node?["message"]?.ToString() ?? node?["data"]?["message"]?.ToString();
            return message ?? payload;
        }
        catch (JsonException)
        {
            return payload;
        }
    }

    /// <summary>
    /// Can be called repeatedly. It leaves IsConnected false and ApplicationId null, which
    /// PresencePublisher relies on to detect that it must reconnect.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_pipe is not null)
        {
            try
            {
                await _pipe.DisposeAsync();
            }
            catch (IOException)
            {
            }
            _pipe = null;
        }
        ApplicationId = null;
    }
}
