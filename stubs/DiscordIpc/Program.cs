// DiscordIpc: a plain stand-in of the Discord desktop client's local IPC endpoint (the pipe discord-ipc-0), which
// the launcher's two DiscordPresence classes talk to — not Discord. Written from what they send: frames of opcode
// (int32), length (int32) and JSON; the handshake (opcode 0, { v, client_id }) gets a READY frame (opcode 1), each
// command (opcode 1, { cmd, args, nonce }) a reply with the same cmd and nonce. Each activity it receives (or its
// clearing) is printed as one console line. On Linux .NET's named pipe is a Unix socket in the temp folder.
//   dotnet run --project stubs/DiscordIpc
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DiscordIpc;

public static class Server
{
    public const string Pipe = "discord-ipc-0";

    /// <summary>Test hook: every frame received, in order: its opcode and JSON.</summary>
    public static readonly ConcurrentQueue<(int Opcode, JsonElement Json)> Received = new();

    static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Listens on the pipe (it exists when this returns) until <paramref name="stop"/>; each client is served on its own.</summary>
    public static async Task Listen(CancellationToken stop)
    {
        while (true)
        {
            var pipe = new NamedPipeServerStream(Pipe, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await pipe.WaitForConnectionAsync(stop); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); return; }
            _ = Serve(pipe);
        }
    }

    static async Task Serve(NamedPipeServerStream pipe)
    {
        await using var _ = pipe;
        try
        {
            var head = new byte[8];
            while (true)
            {
                await pipe.ReadExactlyAsync(head);
                var body = new byte[BitConverter.ToInt32(head, 4)];
                await pipe.ReadExactlyAsync(body);
                var op = BitConverter.ToInt32(head, 0);
                var json = JsonSerializer.Deserialize<JsonElement>(body);
                Received.Enqueue((op, json));
                if (op == 0)
                {
                    Console.WriteLine($"handshake: client_id {json.GetProperty("client_id")} → READY");
                    await Send(pipe, 1, new { cmd = "DISPATCH", evt = "READY", data = new { v = 1, user = new { id = "0", username = "stand-in" } } });
                }
                else if (op == 1)
                {
                    var cmd = json.GetProperty("cmd").GetString();
                    var args = json.GetProperty("args");
                    var activity = args.TryGetProperty("activity", out var a) ? a : default;
                    if (cmd == "SET_ACTIVITY")
                        Console.WriteLine($"SET_ACTIVITY pid {args.GetProperty("pid")}: " +
                            (activity.ValueKind == JsonValueKind.Object ? JsonSerializer.Serialize(activity, Readable) : "cleared"));
                    await Send(pipe, 1, new { cmd, nonce = json.GetProperty("nonce").GetString(), evt = (string?)null, data = activity.ValueKind == JsonValueKind.Object ? activity : (JsonElement?)null });
                }
                else return;   // CLOSE (2) or what the launcher never sends
            }
        }
        catch (EndOfStreamException) { }   // the client went away
        catch (IOException) { }
    }

    static async Task Send(Stream pipe, int opcode, object reply)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(reply);
        await pipe.WriteAsync(BitConverter.GetBytes(opcode).Concat(BitConverter.GetBytes(json.Length)).Concat(json).ToArray());
        await pipe.FlushAsync();
    }

    public static void Main()
    {
        Console.OutputEncoding = Encoding.UTF8;
        Console.WriteLine("Discord IPC stand-in listening on " + Pipe);
        Listen(CancellationToken.None).GetAwaiter().GetResult();
    }
}
