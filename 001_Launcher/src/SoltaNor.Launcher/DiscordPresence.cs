using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace SoltaNor.Launcher;

/* Discord Rich Presence přes lokální IPC pipe: handshake, SET_ACTIVITY a při ukončení vyčištění stavu. */
public static class DiscordPresence {
    static readonly object Lock = new();
    static NamedPipeClientStream? _pipe;
    static DateTime _startedUtc;

    public static void Start() => Task.Run(StartCore);
    public static void Stop() => Task.Run(StopCore);

    static void StartCore() {
        if(string.IsNullOrWhiteSpace(Secrets.Local.DiscordAppId) || !Settings.Current.DiscordPresence) return;
        lock(Lock) {
            try {
                _startedUtc = DateTime.UtcNow;
                for(var i = 0; i < 10; i++) {
                    try {
                        if(!File.Exists(@$"\\.\pipe\discord-ipc-{i}")) continue;   // nevytvářet chybu když není
                        var pipe = new NamedPipeClientStream(".", $"discord-ipc-{i}", PipeDirection.InOut, PipeOptions.Asynchronous);
                        try { pipe.Connect(800); } catch { pipe.Dispose(); throw; }
                        _pipe = pipe;
                        break;
                    } catch { /* tento slot ne, zkusit další */ }
                }
                var p = _pipe;
                if(p is not {IsConnected: true}) return;   // Discord neběží
                Send(0, JsonSerializer.Serialize(new { v = 1, client_id = Secrets.Local.DiscordAppId }));   // handshake
                ReadDiscard();
                SetActivity();
            } catch { Cleanup(); }
        }
    }

    static void SetActivity() {
        try {
            var payload = new {
                cmd = "SET_ACTIVITY",
                args = new {
                    pid = Environment.ProcessId,
                    activity = new {
                        details = Loc.T("discord_details"),
                        state = "Harborview RP",
                        timestamps = new { start = new DateTimeOffset(_startedUtc).ToUnixTimeSeconds() },
                        assets = new { large_image = "logo", large_text = "Harborview RP" }
                    }
                },
                nonce = Guid.NewGuid().ToString("N")
            };
            Send(1, JsonSerializer.Serialize(payload));
            ReadDiscard();
        } catch { Cleanup(); }
    }

    static void StopCore() {
        lock(Lock) {
            try {
                var p = _pipe;
                if(p is {IsConnected: true})
                    Send(1, JsonSerializer.Serialize(new {cmd = "SET_ACTIVITY", args = new {pid = Environment.ProcessId, activity = (object?)null}, nonce = Guid.NewGuid().ToString("N")}));
            } catch { } finally { Cleanup(); }
        }
    }

    static void Send(int opcode, string json) {
        var p = _pipe;
        if(p is not {IsConnected: true}) return;
        var data = Encoding.UTF8.GetBytes(json);
        var frame = new byte[8 + data.Length];
        BitConverter.GetBytes(opcode).CopyTo(frame, 0);
        BitConverter.GetBytes(data.Length).CopyTo(frame, 4);
        data.CopyTo(frame, 8);
        _pipe!.Write(frame, 0, frame.Length);
        _pipe.Flush();
    }

    /* Discord odpovídá na každý požadavek; odpověď se přečte a zahodí. */
    static void ReadDiscard() {
        try {
            var p = _pipe;
            if(p is not {IsConnected: true}) return;
            var head = new byte[8];
            if(ReadWithTimeout(head, 0, 8) < 8) return;
            var len = BitConverter.ToInt32(head, 4);
            if(len <= 0 || len > 1 << 20) return;
            var body = new byte[len];
            var off = 0;
            while(off < len) {
                var n = ReadWithTimeout(body, off, len - off);
                if(n <= 0) break;
                off += n;
            }
        } catch { }
    }

    static int ReadWithTimeout(byte[] buf, int offset, int count) {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try { return _pipe!.ReadAsync(buf.AsMemory(offset, count), cts.Token).AsTask().GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { Cleanup(); return 0; }
    }

    static void Cleanup() {
        try { _pipe?.Dispose(); } catch { }
        _pipe = null;
    }
}
