/*
 * Runs the whole server scene in-process: Program.Main runs on its own thread, and the port and
 * master URL are passed through environment variables set before the thread starts. Console.Out is
 * captured so tests can search the log. The constructor waits until a SkaffaCityServer in the
 * scene reports isRunning. UDP helpers send JSON packets and read replies until a given packet
 * type arrives, and Dispose makes the engine loop end, joins the thread, and restores the console
 * and the variables. Tests run one at a time because the engine state, the console and the
 * environment are shared across the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // one Unity stand-in a process

/// <summary>
/// The server scene loaded through Program.Main on a thread of its own, on a free port, with UDP clients to talk to it.
/// </summary>
sealed class ServerRun : IDisposable
{
    readonly StringWriter log = new StringWriter();
    readonly TextWriter stdout = Console.Out;
    readonly Thread main = new Thread(() => Program.Main(Array.Empty<string>()));
    readonly List<UdpClient> clients = new List<UdpClient>();
    public readonly int Port = FreePort();
    public SkaffaCityServer Server;

    /// <summary>
    /// By default the server points at plain HTTP on loopback port 9 rather than at a running
    /// master.
    /// </summary>
    public ServerRun(string masterUrl = "http://127.0.0.1:9")
    {
        Environment.SetEnvironmentVariable("SKAFFA_SERVER_PORT", Port.ToString());
        Environment.SetEnvironmentVariable("MASTER_SERVER_URL", masterUrl);
        Console.SetOut(log);
        main.Start();
        // The ?. keeps the value null until the scene has created the server, and WaitFor fails
        // after 5 s.
        WaitFor(() => (Server = UnityEngine.Object.FindObjectOfType<SkaffaCityServer>())?.GetServerStatus().isRunning == true);
    }

    public string Log
    {
        // The server thread may be writing to the log while a test reads it.
        get { lock (Console.Out) return log.ToString(); }
    }

    public static int FreePort()
    {
        // A UDP socket on port 0 gets a free port from the OS, and the socket is disposed before
        // returning so the server can bind that port.
        using var probe = new UdpClient(0);
        return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
    }

    public static void WaitFor(Func<bool> condition, double seconds = 5)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            // Fails with "timed out" once the limit has passed, and otherwise polls every 20 ms.
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
            Thread.Sleep(20);
        }
    }

    public UdpClient Client()
    {
        var client = new UdpClient("127.0.0.1", Port);
        // After 3 s without a packet, Receive throws a SocketException instead of blocking the
        // test forever.
        client.Client.ReceiveTimeout = 3000;
        clients.Add(client);
        return client;
    }

    /// <summary>A client that has joined as playerId, and the WELCOME it got.</summary>
    public (UdpClient client, JObject welcome) Join(string playerId)
    {
        var client = Client();
        Send(client, new { type = "PLAYER_JOIN", playerId, data = new { username = "user-" + playerId } });
        return (client, Next(client, "WELCOME"));
    }

    public static void Send(UdpClient client, object packet)
    {
        // A string is sent as it is, so tests can send text that is not JSON, and any other object
        // is serialized to JSON.
        byte[] bytes = Encoding.UTF8.GetBytes(packet as string ?? JObject.FromObject(packet).ToString());
        client.Send(bytes, bytes.Length);
    }

    /// <summary>What the client receives up to and including the next packet of that type.</summary>
    public static List<JObject> Until(UdpClient client, string type)
    {
        var received = new List<JObject>();
        IPEndPoint from = null;
        // Packets of other types are kept too. For example, waiting for PONG can return
        // WORLD_UPDATE packets first, with PONG as the last element.
        do received.Add(JObject.Parse(Encoding.UTF8.GetString(client.Receive(ref from))));
        while ((string)received.Last()["type"] != type);
        return received;
    }

    public static JObject Next(UdpClient client, string type) => Until(client, type).Last();

    public void Dispose()
    {
        // This sets the quit flag, so Engine.Run leaves its loop and calls Shutdown, and Join
        // waits for that to finish.
        Application.Quit();
        main.Join();
        Console.SetOut(stdout);
        clients.ForEach(c => c.Dispose());
        Environment.SetEnvironmentVariable("SKAFFA_SERVER_PORT", null);
        Environment.SetEnvironmentVariable("MASTER_SERVER_URL", null);
    }
}
