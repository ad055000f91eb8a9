// Stand-in for the AtmoLive service, which cannot be had here: a plain in-memory version of the calls and frames
// of shared/PROTOCOL.md, so that the program can pair, connect and take commands on this machine.
// It is not the real service. Every answer is computed from the requests it got; the stub/ calls do what a person
// would do on the service's website. Start: dotnet run --project stubs/AtmoService -- --urls http://127.0.0.1:5080
// [--release FILE VERSION]
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var at = Array.IndexOf(args, "--release");
var release = at >= 0 && at + 2 < args.Length
    ? (File: Path.GetFullPath(args[at + 1]), Version: args[at + 2]) : default;
var builder = WebApplication.CreateBuilder(args.Where((_, i) => release == default || i < at || i > at + 2).ToArray());
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var state = new Service();
var api = app.MapGroup("/atmolive/api");

IResult Error(string code, int status = 400) => Results.Json(new { error = code }, json, statusCode: status);
Device? Authorized(HttpRequest request) =>
    request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ", StringComparison.Ordinal)
        ? state.Devices.GetValueOrDefault(header["Bearer ".Length..]) : null;
async Task<JsonObject> Body(HttpRequest request) =>
    (await JsonNode.ParseAsync(request.Body) as JsonObject) ?? throw new BadHttpRequestException("object_expected");
IResult? Refused(Device? device) => device is null ? Error("device_unknown", 401) : device.Revoked ? Error("device_revoked", 401) : null;

api.MapPost("pair/start", async (HttpRequest request) =>
{
    var body = await Body(request);
    if (body["deviceId"]?.GetValue<Guid>() is not { } deviceId) return Error("device_id_required");
    const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    var code = new string(Enumerable.Range(0, 9).Select(i => i == 4 ? '-' : Letters[RandomNumberGenerator.GetInt32(Letters.Length)]).ToArray());
    var pairing = new Pairing(Guid.NewGuid(), "gtd_" + Service.Random(30)[..40], code, deviceId, DateTimeOffset.UtcNow);
    lock (state) state.Pairings[pairing.Id] = pairing;
    Console.WriteLine($"pair/start {body["deviceName"]} {body["locale"]} → {code}");
    var origin = $"{request.Scheme}://{request.Host}";
    return Results.Json(new { pairingId = pairing.Id, deviceSecret = pairing.Secret, userCode = code,
        verificationUrl = $"{origin}/atmolive/pair?code={code}" }, json);
});

api.MapPost("pair/status", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (state)
    {
        if (body["pairingId"]?.GetValue<Guid>() is not { } id || !state.Pairings.TryGetValue(id, out var pairing)
            || pairing.Secret != body["deviceSecret"]?.GetValue<string>()) return Error("pairing_unknown", 404);
        var status = pairing.Account is not null ? "approved"
            : DateTimeOffset.UtcNow - pairing.Created > TimeSpan.FromMinutes(10) ? "expired" : "pending";
        return Results.Json(new { status, accountId = pairing.Account }, json);
    }
});

api.MapGet("live/status", (HttpRequest request) =>
{
    var device = Authorized(request);
    return Refused(device) ?? Results.Json(new { live = state.Live.Contains(device!.Account) }, json);
});

api.MapPost("media/stop", async (HttpRequest request) =>
{
    var device = Authorized(request);
    if (Refused(device) is { } refused) return refused;
    Console.WriteLine($"media/stop {await Body(request)}");
    return Results.Json(new { stopped = true }, json);
});

api.MapGet("output/source", (HttpRequest request) =>
{
    var device = Authorized(request);
    if (Refused(device) is { } refused) return refused;
    lock (state)
    {
        var token = state.OutputTokens.TryGetValue(device!.Account, out var known) ? known : state.OutputTokens[device.Account] = Service.Random(24);
        return Results.Json(new { url = "https://www.atmoelite.com/atmolive/assistant/output.html#token=gto_" + token }, json);
    }
});

api.MapGet("release/latest", (HttpRequest request) => release == default
    ? Results.Json(new { version = "0.0.0", url = "", sha256 = "" }, json)
    : Results.Json(new { version = release.Version, url = $"{request.Scheme}://{request.Host}/atmolive/api/release/file",
        sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(release.File))) }, json));
api.MapGet("release/file", () => release == default ? Error("no_release", 404)
    : Results.File(release.File, "application/octet-stream", Path.GetFileName(release.File)));

api.MapPost("browser/bind", async (HttpRequest request) =>
{
    var device = Authorized(request);
    if (Refused(device) is { } refused) return refused;
    var body = await Body(request);
    var binding = new Binding(Service.Random(16), device!, DateTimeOffset.UtcNow.AddMinutes(2));
    lock (state) state.Bindings[binding.Id] = binding;
    Console.WriteLine($"browser/bind {body}");
    return Results.Json(new { bindingId = binding.Id, challenge = Service.Random(32)[..43], expiresAt = binding.ExpiresAt }, json);
});

api.MapPost("browser/bind/confirm", async (HttpRequest request) =>
{
    var device = Authorized(request);
    if (Refused(device) is { } refused) return refused;
    var id = (await Body(request))["bindingId"]?.GetValue<string>();
    lock (state)
        return id is not null && state.Bindings.TryGetValue(id, out var binding) && binding.Device == device
            && binding.ExpiresAt > DateTimeOffset.UtcNow
            ? Results.Json(new { bindingId = binding.Id, expiresAt = binding.ExpiresAt }, json)
            : Error("binding_unknown", 404);
});

api.MapGet("browser/session", (HttpRequest request) =>
{
    var device = Authorized(request);
    return Refused(device) ?? Results.Json(new { signedIn = device!.SignedIn, accountId = device.Account }, json);
});

api.MapGet("browser/sign-in", (HttpRequest request) =>
{
    var device = Authorized(request);
    if (Refused(device) is { } refused) return refused;
    device!.SignedIn = true;
    return Results.Json(new { code = Service.Random(24) }, json);
});

api.Map("pc/socket", async (HttpContext context) =>
{
    var device = Authorized(context.Request);
    if (Refused(device) is { } refused) { await refused.ExecuteAsync(context); return; }
    if (!context.WebSockets.IsWebSocketRequest) { await Error("websocket_expected").ExecuteAsync(context); return; }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var connection = new Connection(socket, device!, Guid.NewGuid(), ++device!.Epoch);
    lock (state) { state.Current = connection; state.Open.Add(connection); }
    await connection.SendAsync(connection.Lease("hello"));
    using var renewal = new CancellationTokenSource();
    _ = RenewAsync(connection, renewal.Token);
    var buffer = new byte[1 << 20];
    try
    {
        while (socket.State == WebSocketState.Open && !device.Revoked)
        {
            var count = 0;
            WebSocketReceiveResult received;
            do
            {
                received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), context.RequestAborted);
                count += received.Count;
            } while (!received.EndOfMessage && count < buffer.Length);
            if (received.MessageType == WebSocketMessageType.Close) break;
            var frame = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, count));
            Console.WriteLine($"frame {frame?.ToJsonString()}");
            lock (state) state.Frames.Add(frame);
        }
        if (socket.State == WebSocketState.Open)
            await connection.CloseAsync("device_revoked");
    }
    catch (Exception error) when (error is WebSocketException or OperationCanceledException) { }
    finally
    {
        renewal.Cancel();
        lock (state) { state.Open.Remove(connection); if (state.Current == connection) state.Current = null; }
    }
});

// Renews the lease of a connected PC (same epoch and revision) before it runs out, while its socket is open.
async Task RenewAsync(Connection connection, CancellationToken closed)
{
    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Connection.LeaseSeconds / 2));
    try
    {
        while (await timer.WaitForNextTickAsync(closed) && !connection.Device.Revoked)
            await connection.SendAsync(connection.Lease("lease"));
    }
    catch (Exception error) when (error is WebSocketException or OperationCanceledException or ObjectDisposedException
        or InvalidOperationException) { }
}

// What a person would do on the service's website.
var stub = api.MapGroup("stub");
stub.MapPost("approve", async (HttpRequest request) =>
{
    var code = (await Body(request))["userCode"]?.GetValue<string>();
    lock (state)
    {
        var pairing = state.Pairings.Values.FirstOrDefault(p => p.Code == code && p.Account is null
            && DateTimeOffset.UtcNow - p.Created <= TimeSpan.FromMinutes(10));
        if (pairing is null) return Error("pairing_unknown", 404);
        pairing.Account = "acct_" + Service.Random(9);
        state.Devices[pairing.Secret] = new Device(pairing.Account, pairing.DeviceId);
        return Results.Json(new { accountId = pairing.Account }, json);
    }
});
stub.MapPost("revoke", async (HttpRequest request) =>
{
    var account = (await Body(request))["accountId"]?.GetValue<string>();
    List<Device> devices;
    List<Connection> closing;
    lock (state)
    {
        devices = state.Devices.Values.Where(d => d.Account == account).ToList();
        devices.ForEach(d => d.Revoked = true);
        closing = state.Open.Where(c => c.Device.Revoked).ToList();
    }
    foreach (var connection in closing) await connection.CloseAsync("device_revoked");
    return Results.Json(new { revoked = devices.Count }, json);
});
stub.MapPost("command", async (HttpRequest request) =>
{
    var payload = (await Body(request))["payload"];
    if (state.Single() is not { } connection) return Error("no_device", 409);
    var command = new JsonObject
    {
        ["commandId"] = "cmd_" + Service.Random(9), ["accountId"] = connection.Device.Account,
        ["sessionId"] = connection.Session, ["executorEpoch"] = connection.Epoch, ["revision"] = connection.Device.Revision,
        ["expiresAt"] = DateTimeOffset.UtcNow.AddMinutes(2), ["payload"] = payload?.DeepClone()
    };
    await connection.SendAsync(new JsonObject { ["type"] = "command", ["command"] = command });
    return Results.Json(command, json);
});
stub.MapPost("cancel", async (HttpRequest request) =>
{
    var id = (await Body(request))["commandId"]?.GetValue<string>();
    if (state.Single() is not { } connection) return Error("no_device", 409);
    await connection.SendAsync(new JsonObject { ["type"] = "cancel", ["commandId"] = id });
    return Results.Json(new { sent = true }, json);
});
stub.MapPost("telemetry", async (HttpRequest request) =>
{
    var enabled = (await Body(request))["enabled"]?.GetValue<bool>() ?? false;
    if (state.Single() is not { } connection) return Error("no_device", 409);
    await connection.SendAsync(new JsonObject { ["type"] = "telemetry", ["enabled"] = enabled });
    return Results.Json(new { sent = true }, json);
});
stub.MapPost("lease", async () =>
{
    if (state.Single() is not { } connection) return Error("no_device", 409);
    connection.Device.Revision++;
    await connection.SendAsync(connection.Lease("lease"));
    return Results.Json(new { revision = connection.Device.Revision }, json);
});
stub.MapPost("live", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (state)
    {
        var account = body["accountId"]?.GetValue<string>() ?? "";
        if (body["live"]?.GetValue<bool>() == true) state.Live.Add(account); else state.Live.Remove(account);
        return Results.Json(new { live = state.Live.Contains(account) }, json);
    }
});
stub.MapGet("frames", () => { lock (state) return Results.Json(state.Frames.ToArray(), json); });

Console.WriteLine("AtmoService stand-in: not the real service; state is kept in memory only.");
app.Run();

sealed record Pairing(Guid Id, string Secret, string Code, Guid DeviceId, DateTimeOffset Created)
{
    public string? Account { get; set; }
}

sealed record Device(string Account, Guid DeviceId)
{
    public bool Revoked { get; set; }
    public bool SignedIn { get; set; }
    public long Epoch { get; set; }
    public long Revision { get; set; } = 1;
}

sealed record Binding(string Id, Device Device, DateTimeOffset ExpiresAt);

sealed class Connection(WebSocket socket, Device device, Guid session, long epoch)
{
    private readonly SemaphoreSlim sending = new(1);
    public Device Device => device;
    public Guid Session => session;
    public long Epoch => epoch;

    public JsonObject Lease(string type) => new()
    {
        ["type"] = type, ["accountId"] = device.Account, ["sessionId"] = session, ["epoch"] = epoch,
        ["revision"] = device.Revision, ["leaseSeconds"] = LeaseSeconds
    };

    public const int LeaseSeconds = 60;

    public async Task SendAsync(JsonObject frame)
    {
        await sending.WaitAsync();
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, default); }
        finally { sending.Release(); }
    }

    /// <summary>Closes the socket from this side at once; the receive loop ends when the PC answers or goes.</summary>
    public async Task CloseAsync(string reason)
    {
        await sending.WaitAsync();
        try { await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, reason, default); }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
        finally { sending.Release(); }
    }
}

sealed class Service
{
    public readonly Dictionary<Guid, Pairing> Pairings = [];
    public readonly Dictionary<string, Device> Devices = [];
    /// <summary>The connected device: the stand-in serves one PC at a time, the one that connected last.</summary>
    public Connection? Current;
    public readonly HashSet<Connection> Open = [];
    public readonly Dictionary<string, string> OutputTokens = [];
    public readonly Dictionary<string, Binding> Bindings = [];
    public readonly HashSet<string> Live = [];
    public readonly List<JsonNode?> Frames = [];

    public Connection? Single() { lock (this) return Current; }

    public static string Random(int bytes) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
