using System.Diagnostics;
using System.Text.Json;
using Xunit;
using Ipc = DiscordIpc.Server;

namespace NG.Launcher.Tests;

[CollectionDefinition("discord", DisableParallelization = true)]
public class DiscordCollection;

/// <summary>Sets NG_DISCORD_APP and TMPDIR for the whole process, so it runs alone.</summary>
[Collection("discord")]
public class DiscordPresenceTests
{
    [Fact]
    public async Task Running_game_shows_the_portals_presence_in_discord_and_clears_it_when_it_ends()
    {
        var (user, hash) = await PortalClientTests.Account("dc");
        Directory.CreateDirectory(Path.Combine(Portal.Root, "presence"));
        File.WriteAllText(Path.Combine(Portal.Root, "presence", user + ".json"),
            """{"ok":true,"active":true,"activity":"dungeon","name":"Aria","level":55,"zone":"Solis","place":"Burnt Castle"}""");
        // Connect looks for \\.\pipe\discord-ipc-0 first, as Windows lists its pipes; on Linux that name is a file of the working folder
        File.WriteAllText(@"\\.\pipe\discord-ipc-0", "");
        // .NET on Linux makes the pipe a socket in the temp folder: one of this run's own, so no other listener takes the client
        var tmp = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateTempSubdirectory("ng-ipc-").FullName);
        Environment.SetEnvironmentVariable("NG_DISCORD_APP", "1234567890");
        using var stop = new CancellationTokenSource();
        var listening = Ipc.Listen(stop.Token);
        using var game = Process.Start("sleep", "30");
        List<JsonElement> Sent() => [.. Ipc.Received.Where(f => f.Opcode == 1).Select(f => f.Json.GetProperty("args"))
            .Where(a => a.GetProperty("pid").GetInt32() == game.Id).Select(a => a.GetProperty("activity"))];
        try
        {
            // as the window joins it: Start with the game's pid, the portal's presence through SetDetail, Stop when the game exits
            DiscordPresence.Start(game.Id, DateTime.UnixEpoch.AddSeconds(1_700_000_000));
            GameProcess.WatchExit(game, DiscordPresence.Stop);
            DiscordPresence.SetDetail(PresenceFormat.Format(await Api.PresenceMineAsync(user, hash, Loc.I.Language))!);

            var details = Loc.F("rpc_char", "Aria", 55);
            Assert.True(SpinWait.SpinUntil(() => Sent().Any(a => a.ValueKind == JsonValueKind.Object && a.GetProperty("details").GetString() == details), 15_000));
            Assert.Contains(Ipc.Received, f => f.Opcode == 0 && f.Json.GetProperty("client_id").GetString() == "1234567890");
            var shown = Sent().Last();
            Assert.Equal((details, Loc.F("rpc_dungeon", "Burnt Castle"), 1_700_000_000L), (shown.GetProperty("details").GetString(),
                shown.GetProperty("state").GetString(), shown.GetProperty("timestamps").GetProperty("start").GetInt64()));

            game.Kill();
            Assert.True(SpinWait.SpinUntil(() => Sent().Last().ValueKind == JsonValueKind.Null, 15_000));
        }
        finally
        {
            game.Kill();
            stop.Cancel();
            await listening;
            Environment.SetEnvironmentVariable("NG_DISCORD_APP", null);
            Environment.SetEnvironmentVariable("TMPDIR", tmp);
        }
    }
}
