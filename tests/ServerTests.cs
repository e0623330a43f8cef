/*
 * Tests the UDP game server from its start to its stop. They cover where settings come from
 * (defaults, environment variables, server-config.json in the working folder and the command
 * line), the packet types a client can send, timeouts and bad input, the timed stats log and the
 * status object. Most tests use ServerRun in-process. One starts the built SkaffaCity executable
 * with arguments and stops it with SIGTERM. Several tests send PING after a packet and wait for
 * PONG, so they know the earlier packet has been handled before they assert.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

public class ServerTests
{
    [Fact]
    public void StartLogsTheSettingsAndTicksAtTheTickRate()
    {
        using var run = new ServerRun();
        int before = run.Server.GetServerStatus().tickCount;
        Thread.Sleep(1000);
        // At 30 Hz one second gives about 30 ticks, and the range 24 to 36 allows for timing
        // jitter.
        Assert.InRange(run.Server.GetServerStatus().tickCount - before, 24, 36);
        foreach (string line in new[] { "Server ID: server-", $"Port: {run.Port}", "Max Players: 50", "Tick Rate: 30 Hz",
                                        "Map: SkaffaCity_Default", $"UDP Server started on port {run.Port}" })
            Assert.Contains(line, run.Log);
    }

    [Fact]
    public void EnvironmentAndConfigFileSetTheServer()
    {
        Environment.SetEnvironmentVariable("SKAFFA_SERVER_ID", "env-id");
        Environment.SetEnvironmentVariable("SKAFFA_MAX_PLAYERS", "3");
        // The environment supplies the id and the player limit, while the file supplies the tick
        // rate and the map. The WELCOME shows all four, so both sources apply together.
        File.WriteAllText("server-config.json", "{\"network\": {\"tickRate\": 20}, \"game\": {\"mapName\": \"cfg-map\"}}");
        try
        {
            using var run = new ServerRun();
            var welcome = run.Join("p1").welcome["data"];
            Assert.Equal(("env-id", 3, 20f, "cfg-map"),
                ((string)welcome["serverId"], (int)welcome["maxPlayers"], (float)welcome["tickRate"], (string)welcome["mapName"]));
        }
        finally
        {
            File.Delete("server-config.json");
            Environment.SetEnvironmentVariable("SKAFFA_SERVER_ID", null);
            Environment.SetEnvironmentVariable("SKAFFA_MAX_PLAYERS", null);
        }
    }

    [Fact]
    public void BrokenConfigFileIsReportedAndDefaultsAreUsed()
    {
        // Truncated JSON, so the file cannot be parsed.
        File.WriteAllText("server-config.json", "{\"network\": {");
        try
        {
            using var run = new ServerRun();
            Assert.Contains("Failed to load config from server-config.json", run.Log);
            Assert.Contains("No valid configuration file found, using defaults", run.Log);
            // 30 Hz is the default tick rate, also seen in the other tests.
            Assert.Equal(30f, run.Server.GetCurrentTickRate());
        }
        finally
        {
            File.Delete("server-config.json");
        }
    }

    [Fact]
    public void CommandLineSetsTheServerAndSigtermStopsItGracefully()
    {
        int port = ServerRun.FreePort();
        string folder = Directory.CreateTempSubdirectory().FullName;
        // The file asks for tickRate 20 and maxPlayers 9, but the arguments ask for 10 and 2. The
        // assertion below expects the argument values, so the command line overrides the file.
        File.WriteAllText(Path.Combine(folder, "server-config.json"), "{\"network\": {\"tickRate\": 20}, \"game\": {\"maxPlayers\": 9}}");
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SkaffaCity"),
            $"-port {port} -serverid cli-id -maxplayers 2 -tickrate 10 -map cli-map")
        { WorkingDirectory = folder, RedirectStandardOutput = true, Environment = { ["MASTER_SERVER_URL"] = "http://127.0.0.1:9" } };
        using var server = Process.Start(start);
        using var client = new System.Net.Sockets.UdpClient("127.0.0.1", port);
        client.Client.ReceiveTimeout = 1000;
        JObject welcome = null;
        // The join is sent again on each try because a packet sent before the process has bound
        // its port gets no answer. The 1 s receive timeout ends each try, and the whole wait can
        // take up to 20 s.
        ServerRun.WaitFor(() =>
        {
            ServerRun.Send(client, new { type = "PLAYER_JOIN", playerId = "p1", data = new { username = "ann" } });
            try { welcome = ServerRun.Next(client, "WELCOME"); } catch (System.Net.Sockets.SocketException) { }
            return welcome != null;
        }, 20);
        var data = welcome["data"];
        Assert.Equal(("cli-id", 2, 10f, "cli-map"),
            ((string)data["serverId"], (int)data["maxPlayers"], (float)data["tickRate"], (string)data["mapName"]));

        // Sends SIGTERM through the kill command. The server is then expected to tell the
        // connected client, exit within 10 s and print its graceful-stop line.
        Process.Start("kill", $"-TERM {server.Id}").WaitForExit();
        Assert.Equal("Server is shutting down", (string)ServerRun.Next(client, "SERVER_SHUTDOWN")["data"]["reason"]);
        Assert.True(server.WaitForExit(10000));
        Assert.Contains("Server stopped gracefully", server.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void JoinWelcomesThePlayerTellsTheOthersAndRejectsWhenFull()
    {
        Environment.SetEnvironmentVariable("SKAFFA_MAX_PLAYERS", "2");
        try
        {
            using var run = new ServerRun();
            var (ann, welcome) = run.Join("p1");
            // The full WELCOME data, including a 2000 × 2000 × 2000 world and a tickRate of 30.0.
            Assert.Equal(JToken.Parse($"{{'serverId': '{run.Server.GetServerStatus().serverId}', 'tickRate': 30.0, 'maxPlayers': 2, " +
                                      "'currentPlayers': 1, 'mapName': 'SkaffaCity_Default', 'worldSize': {'x': 2000.0, 'y': 2000.0, 'z': 2000.0}}"),
                         welcome["data"], JToken.EqualityComparer);
            var intruder = run.Client();
            // A second client claiming the id p1, which is already taken, must be turned away.
            ServerRun.Send(intruder, new { type = "PLAYER_JOIN", playerId = "p1", data = new { username = "eve" } });
            Assert.Equal("Player ID already in use", (string)ServerRun.Next(intruder, "JOIN_REJECTED")["data"]["reason"]);

            var bob = run.Client();
            // Join data without a username gives "Unknown", as the PLAYER_JOINED check below
            // shows.
            ServerRun.Send(bob, new { type = "PLAYER_JOIN", playerId = "p2", data = new { } });
            Assert.Equal(2, (int)ServerRun.Next(bob, "WELCOME")["data"]["currentPlayers"]);
            var joined = ServerRun.Next(ann, "PLAYER_JOINED");
            Assert.Equal(("p2", "Unknown"), ((string)joined["playerId"], (string)joined["data"]["username"]));

            var late = run.Client();
            // p3 is a third join while the limit is 2.
            ServerRun.Send(late, new { type = "PLAYER_JOIN", playerId = "p3", data = new { username = "cy" } });
            Assert.Equal("Server is full", (string)ServerRun.Next(late, "JOIN_REJECTED")["data"]["reason"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SKAFFA_MAX_PLAYERS", null);
        }
    }

    [Fact]
    public void MoveShowsInTheNextWorldUpdate()
    {
        using var run = new ServerRun();
        var (ann, _) = run.Join("p1");
        ServerRun.Send(ann, new { type = "PLAYER_MOVE", playerId = "p1",
                                  data = new { position = new { x = 1.5, y = 2, z = -3 }, rotation = new { x = 0, y = 90, z = 0 } } });
        ServerRun.Send(ann, new { type = "PING" });
        ServerRun.Next(ann, "PONG"); // the move has been handled
        // Any WORLD_UPDATE read after the PONG comes from a tick after the move was handled, so it
        // already carries the new position.
        var player = ServerRun.Next(ann, "WORLD_UPDATE")["data"]["players"][0];
        Assert.Equal(JToken.Parse("{'x': 1.5, 'y': 2.0, 'z': -3.0}"), player["position"], JToken.EqualityComparer);
        Assert.Equal(JToken.Parse("{'x': 0.0, 'y': 90.0, 'z': 0.0}"), player["rotation"], JToken.EqualityComparer);
    }

    [Fact]
    public void ActionGoesToTheOthersNotTheSender()
    {
        using var run = new ServerRun();
        var (ann, _) = run.Join("p1");
        var (bob, _) = run.Join("p2");
        ServerRun.Send(ann, new { type = "PLAYER_ACTION", playerId = "p1", data = new { action = "wave" } });
        ServerRun.Send(ann, new { type = "PING" });
        Assert.Equal("wave", (string)ServerRun.Next(bob, "PLAYER_ACTION")["data"]["action"]);
        // PING is sent after the action, so any copy of the action sent back to ann would arrive
        // before her PONG.
        Assert.DoesNotContain(ServerRun.Until(ann, "PONG"), packet => (string)packet["type"] == "PLAYER_ACTION");
    }

    [Fact]
    public void PingIsAnsweredWithTheSameData()
    {
        using var run = new ServerRun();
        var client = run.Client();
        ServerRun.Send(client, new { type = "PING", data = new { timestamp = 1234567, note = "hi" } });
        Assert.Equal(JToken.Parse("{'timestamp': 1234567, 'note': 'hi'}"), ServerRun.Next(client, "PONG")["data"], JToken.EqualityComparer);
    }

    [Fact]
    public void LeaveTellsTheOthers()
    {
        using var run = new ServerRun();
        var (ann, _) = run.Join("p1");
        var (bob, _) = run.Join("p2");
        // ann sends a leave for p2, a player she is not.
        ServerRun.Send(ann, new { type = "PLAYER_LEAVE", playerId = "p2" });
        ServerRun.Send(ann, new { type = "PING" });
        ServerRun.Next(ann, "PONG");
        Assert.Equal(2, run.Server.GetPlayerCount()); // only p2's own client makes p2 leave
        ServerRun.Send(bob, new { type = "PLAYER_LEAVE", playerId = "p2" });
        var left = ServerRun.Next(ann, "PLAYER_LEFT");
        Assert.Equal(("p2", "user-p2"), ((string)left["playerId"], (string)left["data"]["username"]));
    }

    [Fact]
    public void SilentPlayerTimesOut()
    {
        using var run = new ServerRun();
        run.Join("p1");
        var (bob, _) = run.Join("p2");
        // The test reads the private connectedPlayers field through reflection, as an IDictionary
        // keyed by player id.
        var players = (System.Collections.IDictionary)typeof(SkaffaCityServer)
            .GetField("connectedPlayers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(run.Server);
        ((ServerPlayer)players["p1"]).lastSeen -= 31f; // as if p1 had been silent for 31 s
        // No waiting is needed: the next PLAYER_LEFT bob receives is the timeout of p1.
        var left = ServerRun.Next(bob, "PLAYER_LEFT");
        Assert.Equal(("p1", "timeout"), ((string)left["playerId"], (string)left["data"]["reason"]));
        Assert.Equal(1, run.Server.GetPlayerCount());
    }

    [Fact]
    public void UnknownTypeAndBrokenPacketAreLoggedAndTheServerGoesOn()
    {
        using var run = new ServerRun();
        var client = run.Client();
        ServerRun.Send(client, new { type = "DANCE" });
        // Raw text goes through Send's string path, so the server gets bytes it cannot parse as
        // JSON.
        ServerRun.Send(client, "not json");
        // The PONG shows the server is still handling packets after the two bad ones.
        ServerRun.Send(client, new { type = "PING" });
        ServerRun.Next(client, "PONG");
        Assert.Contains("Unknown packet type: DANCE", run.Log);
        Assert.Contains("[SERVER ERROR] Error processing packet", run.Log);
    }

    [Fact]
    public void StatsAreLoggedFiveSecondsAfterStart()
    {
        var clock = Stopwatch.StartNew();
        using var run = new ServerRun();
        ServerRun.WaitFor(() => run.Log.Contains("Server Stats - Players: 0/50"), 8);
        // The clock starts before the server does, so the 4.5 to 8 s window covers startup as well
        // as the five-second delay.
        Assert.InRange(clock.Elapsed.TotalSeconds, 4.5, 8);
    }

    [Fact]
    public void StatusReportsTheLiveValues()
    {
        using var run = new ServerRun();
        run.Join("p1");
        run.Join("p2");
        var status = run.Server.GetServerStatus();
        Assert.Equal((2, 2, true, run.Port, 50, 30f), (run.Server.GetPlayerCount(), status.playerCount, status.isRunning, status.port,
                                                        status.maxPlayers, run.Server.GetCurrentTickRate()));
        // Both values only need to have moved past zero, because their exact sizes depend on
        // timing.
        Assert.True(status.tickCount > 0 && status.uptime > 0);
    }
}
