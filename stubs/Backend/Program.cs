// Stand-in for the BelroRix backend server, which is not part of this repository. It serves the
// endpoints the agent and the tray call: device registration (by code or after sign-in), check-in,
// and the native sign-in flow. Its state is one JSON file, re-read on every request, so editing the
// file changes its answers: registration codes and what each assigns, the sign-in providers and
// what a signed-in registration assigns, and the devices it registered (set "revoked" to revoke).
// Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080 <state.json>
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var statePath = Path.GetFullPath(args.LastOrDefault(a => !a.StartsWith("--") && a.EndsWith(".json"))
                                 ?? throw new ArgumentException("usage: -- --urls <url> <state.json>"));
var gate = new object();
var handoffs = new ConcurrentDictionary<string, string>();           // handoff -> provider
var sessions = new ConcurrentDictionary<string, (string Csrf, string Provider)>();
var pendingStates = new ConcurrentDictionary<string, string>();      // OIDC state -> provider

JsonObject Load() => JsonNode.Parse(File.ReadAllText(statePath))!.AsObject();
string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
IResult Refuse(string error) => Results.Json(new { error }, statusCode: 403);

// What a device sees: its assignment's DoH URL, aux text, gateways and app settings.
JsonObject Reply(JsonObject state, JsonNode? assignment, params (string Key, string Value)[] extra)
{
    var reply = new JsonObject
    {
        ["next"] = state["next"]?.GetValue<long>() ?? 60,
        ["url"] = assignment?["url"]?.GetValue<string>() ?? "",
        ["aux"] = assignment?["aux"]?.GetValue<string>() ?? "",
        ["gatewayIpv4"] = assignment?["gatewayIpv4"]?.DeepClone(),
        ["gatewayIpv6"] = assignment?["gatewayIpv6"]?.DeepClone(),
        ["appSettings"] = assignment?["appSettings"]?.DeepClone(),
    };
    foreach (var (key, value) in extra) reply[key] = value;
    return reply;
}

JsonNode? AssignmentOf(JsonObject state, JsonNode device) =>
    device["code"]?.GetValue<string>() is { } code ? state["codes"]?[code] : state["signIn"];

IResult Register(JsonObject body, string? code)
{
    lock (gate)
    {
        var state = Load();
        var assignment = code is null ? state["signIn"] : state["codes"]?[code];
        var ident = NewId();
        var device = body["device"]?.GetValue<string>() ?? NewId();
        if (state["devices"] is not JsonArray devices) state["devices"] = devices = new JsonArray();
        devices.Add(new JsonObject
        {
            ["ident"] = ident, ["device"] = device, ["code"] = code,
            ["hostname"] = body["hostname"]?.DeepClone(), ["revoked"] = false,
        });
        File.WriteAllText(statePath, state.ToJsonString(new() { WriteIndented = true }));
        return Results.Json(Reply(state, assignment, ("ident", ident), ("device", device)));
    }
}

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/v1/devices/register", (HttpRequest req, JsonObject body) =>
{
    if (body["code"]?.GetValue<string>() is { } code)
        return Load()["codes"]?[code] is null ? Refuse("invalid device code") : Register(body, code);
    // No code: a signed-in registration, which needs the exchange's session cookie and CSRF token.
    if (req.Cookies["belrorix_session"] is not { } sid || !sessions.TryGetValue(sid, out var session) ||
        req.Headers["X-CSRF-Token"] != session.Csrf)
        return Refuse("not authorized");
    return Register(body, null);
});

app.MapPost("/api/v1/devices/check", (JsonObject body) =>
{
    var state = Load();
    var ident = body["ident"]?.GetValue<string>();
    var device = (state["devices"] as JsonArray)?.FirstOrDefault(d => d?["ident"]?.GetValue<string>() == ident);
    if (device is null || device["revoked"]?.GetValue<bool>() == true)
        return Refuse("device revoked");
    return Results.Json(Reply(state, AssignmentOf(state, device)));
});

app.MapGet("/api/v1/auth/providers", () => Results.Json(new JsonObject { ["providers"] = Load()["providers"]?.DeepClone() ?? new JsonArray() }));

app.MapGet("/api/v1/auth/native/start", (HttpRequest req, string provider) =>
{
    if ((Load()["providers"] as JsonArray)?.Any(p => p?["name"]?.GetValue<string>() == provider) != true)
        return Results.Json(new { error = "unknown provider" }, statusCode: 404);
    var oidcState = NewId();
    pendingStates[oidcState] = provider;
    return Results.Json(new { authUrl = $"{req.Scheme}://{req.Host}/oidc/authorize?state={oidcState}", state = oidcState });
});

// The identity provider's page: signs the user straight in and hands off to the tray's deep link.
app.MapGet("/oidc/authorize", (string state) =>
{
    if (!pendingStates.TryRemove(state, out var provider))
        return Results.BadRequest("unknown state");
    var handoff = NewId();
    handoffs[handoff] = provider;
    return Results.Redirect("cz.nic.hedgehog://auth?handoff=" + handoff);
});

app.MapPost("/api/v1/auth/native/exchange", (HttpResponse resp, JsonObject body) =>
{
    if (body["handoff"]?.GetValue<string>() is not { } handoff || !handoffs.TryRemove(handoff, out var provider))
        return Refuse("invalid handoff");
    var sid = NewId();
    var csrf = NewId();
    sessions[sid] = (csrf, provider);
    resp.Cookies.Append("belrorix_session", sid, new CookieOptions { HttpOnly = true, Path = "/" });
    return Results.Json(new { userId = "user-" + sid[..8], provider, csrfToken = csrf });
});

app.Run();
