/*
 * Starts the master server executable as a child process on a free local port and records every
 * line it prints, so each test can read what the master received from a game server run
 * in-process. The constructor returns only after the master reports that it is listening. The
 * tests then check three things from the master's log: the registration body a starting server
 * sends, that registration is refused when the master's self-signed certificate is not allowed,
 * and the unregister call a stopping server sends. Each test uses its own Master, which is killed
 * on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

public class MasterServerTests
{
    /// <summary>The master server stand-in in a process of its own on a free port, and the lines it prints.</summary>
    sealed class Master : IDisposable
    {
        readonly List<string> lines = new List<string>();
        readonly Process process;
        public readonly string Url;

        public Master()
        {
            // Binding to port 0 makes the OS pick a free TCP port, and stopping the probe releases
            // that port so the child process can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"https://localhost:{port}";
            process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "MasterServer"), port.ToString())
                                    { RedirectStandardOutput = true });
            // Data is null when the stream ends, so it is stored as an empty string and Lines
            // never holds null.
            process.OutputDataReceived += (_, line) => { lock (lines) lines.Add(line.Data ?? ""); };
            process.BeginOutputReadLine();
            // Blocks for up to 15 s until the master prints its startup line, so no test sends a
            // request before the master accepts connections.
            Line("Now listening on");
        }

        public string[] Lines { get { lock (lines) return lines.ToArray(); } }

        /// <summary>The first line with that text, waited for.</summary>
        public string Line(string text)
        {
            string found = null;
            // WaitFor fails the test when time runs out, so Line never returns null.
            ServerRun.WaitFor(() => (found = Lines.FirstOrDefault(line => line.Contains(text))) != null, 15);
            return found;
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }

    [Fact]
    public void ServerRegistersWithItsSettings()
    {
        using var master = new Master();
        using var run = new ServerRun(master.Url);
        string line = master.Line("[master] register ");
        // Cuts out the JSON between the first '{' and the last '}' of a line shaped like "[master]
        // register {...} -> ok; 1 server(s) online".
        var body = JObject.Parse(line.Substring(line.IndexOf('{'), line.LastIndexOf('}') - line.IndexOf('{') + 1));
        // JToken.EqualityComparer compares the two objects in depth regardless of property order,
        // so the test pins the exact set of registration fields.
        Assert.Equal(JObject.FromObject(new { serverId = run.Server.GetServerStatus().serverId, port = run.Port, maxPlayers = 50, currentPlayers = 0,
                                              mapName = "SkaffaCity_Default", gameMode = "default", status = "online" }), body, JToken.EqualityComparer);
        Assert.EndsWith("-> ok; 1 server(s) online", line);
        ServerRun.WaitFor(() => run.Log.Contains("Successfully registered with master server"));
    }

    [Fact]
    public void SelfSignedMasterIsRefusedWithoutInsecureConnectionsAndTheServerGoesOn()
    {
        File.WriteAllText("server-config.json", "{\"network\": {\"allowInsecureConnections\": false}}");
        try
        {
            using var master = new Master();
            using var run = new ServerRun(master.Url);
            // With allowInsecureConnections false, the TLS handshake rejects the self-signed
            // certificate, and the server logs this message.
            ServerRun.WaitFor(() => run.Log.Contains("[SERVER ERROR] ❌ Failed to register with master server: The remote certificate is invalid"));
            // A join still gets a WELCOME counting one player, which shows the server keeps
            // serving after the failed registration.
            Assert.Equal(1, (int)run.Join("p1").welcome["data"]["currentPlayers"]);
            // No "[master]" line means the request never reached a handler.
            Assert.DoesNotContain(master.Lines, line => line.Contains("[master]"));
        }
        finally
        {
            File.Delete("server-config.json");
        }
    }

    [Fact]
    public void ServerUnregistersWhenItStops()
    {
        using var master = new Master();
        // Not a using declaration, so the run can be disposed here, before the test waits for the
        // unregister line.
        var run = new ServerRun(master.Url);
        string serverId = run.Server.GetServerStatus().serverId;
        master.Line("[master] register ");
        run.Dispose();
        // Pins the whole line: a body holding only serverId and status "offline", a known server,
        // and none left online.
        Assert.Equal($"[master] unregister {{\"serverId\":\"{serverId}\",\"status\":\"offline\"}} -> ok; 0 server(s) online",
                     master.Line("[master] unregister "));
    }
}
