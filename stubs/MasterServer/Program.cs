// Stand-in for SkaffaCity's master server, not the real one: it keeps the game servers that register, heartbeat and
// unregister in memory, and prints a line for each call. HTTPS on localhost with a self-signed certificate made at start.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

int port = args.Length > 0 ? int.Parse(args[0]) : 25566;
var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var certificate = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256)
    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

var builder = WebApplication.CreateBuilder();
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
var servers = new ConcurrentDictionary<string, JsonElement>();

app.MapPost("/api/v1/internal/servers/register", (JsonElement body) =>
{
    servers[ServerId(body)] = body;
    return Reply("register", body, true);
});
app.MapPost("/api/v1/internal/servers/heartbeat", (JsonElement body) => Reply("heartbeat", body, servers.ContainsKey(ServerId(body))));
app.MapPost("/api/v1/internal/servers/unregister", (JsonElement body) => Reply("unregister", body, servers.TryRemove(ServerId(body), out _)));
app.Run();

static string ServerId(JsonElement body) => body.GetProperty("serverId").GetString();

IResult Reply(string call, JsonElement body, bool known)
{
    Console.WriteLine($"[master] {call} {body.GetRawText()} -> {(known ? "ok" : "unknown server")}; {servers.Count} server(s) online");
    return known ? Results.Ok() : Results.NotFound();
}
