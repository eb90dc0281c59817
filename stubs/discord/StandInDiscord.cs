// Stand-in for the local Discord client, not Discord itself: it serves Discord's IPC pipe
// (discord-ipc-0) well enough for the presence publisher to connect, and prints what it is sent.
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace GtaTrilogyRpc.Stubs.Discord;

public static class StandInDiscord
{
    public const int Handshake = 0, Frame = 1, Close = 2, Ping = 3, Pong = 4;

    // Usage: DiscordStandIn [USER NAME]
    public static async Task Main(string[] args)
    {
        var user = args.Length > 0 ? args[0] : "player";
        Console.WriteLine("Stand-in Discord: listening on discord-ipc-0 as " + user);
        await ServeAsync(user, Console.WriteLine, CancellationToken.None);
    }

    // Serves one client after another until cancelled.
    public static async Task ServeAsync(string user, Action<string> print, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await using var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(ct);
                await ServeClientAsync(pipe, user, print, ct);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException)
            {
            }
        }
    }

    private static async Task ServeClientAsync(Stream pipe, string user, Action<string> print, CancellationToken ct)
    {
        while (true)
        {
            var (op, body) = await ReadFrameAsync(pipe, ct);
            var request = JsonNode.Parse(body);
            var command = request?["cmd"]?.GetValue<string>();
            switch (op)
            {
                case Handshake:
                    // Any client_id is accepted and answered with a minimal READY holding only a
                    // version and username. Discord instead closes the connection on an invalid
                    // client_id and sends a fuller READY payload.
                    print("handshake: client_id " + request?["client_id"]);
                    var ready = new JsonObject
                    {
                        ["cmd"] = "DISPATCH",
                        ["evt"] = "READY",
                        ["data"] = new JsonObject { ["v"] = 1, ["user"] = new JsonObject { ["username"] = user } },
                    };
                    await WriteFrameAsync(pipe, Frame, ready.ToJsonString(), ct);
                    break;
                // Only SET_ACTIVITY gets a reply here; frames carrying any other command are read
                // and left unanswered, whereas Discord answers each command.
                case Frame when command == "SET_ACTIVITY":
                    var activity = request!["args"]?["activity"];
                    var assets = activity?["assets"];
                    print(activity is null
                        ? "cleared"
                        : string.Join(" | ", activity["details"], activity["state"], assets?["large_image"],
                            assets?["large_text"], activity["timestamps"]?["start"]));
                    var reply = new JsonObject
                    {
                        ["cmd"] = "SET_ACTIVITY",
                        ["data"] = activity?.DeepClone(),
                        ["evt"] = null,
                        ["nonce"] = request["nonce"]?.DeepClone(),
                    };
                    await WriteFrameAsync(pipe, Frame, reply.ToJsonString(), ct);
                    break;
                case Ping:
                    await WriteFrameAsync(pipe, Pong, body, ct);
                    break;
                case Close:
                    return;
            }
        }
    }

    // A frame is a little-endian opcode and body length, then the UTF-8 JSON body.
    public static async Task<(int Op, string Body)> ReadFrameAsync(Stream pipe, CancellationToken ct)
    {
        var header = new byte[8];
        await pipe.ReadExactlyAsync(header, ct);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await pipe.ReadExactlyAsync(body, ct);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), Encoding.UTF8.GetString(body));
    }

    public static async Task WriteFrameAsync(Stream pipe, int op, string json, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        await pipe.WriteAsync(frame, ct);
        await pipe.FlushAsync(ct);
    }
}
