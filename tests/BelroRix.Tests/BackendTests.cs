/*
 * Tests for the backend layer. They cover the device client's URLs, request bodies and error
 * mapping, and the native auth handoff that passes cookies and a CSRF token to registration. They
 * also cover the registrar, which saves the identity and seeds the policy, and the JSON and file
 * stores, which round-trip through a temp directory. Every HTTP call goes through FakeHandler, so
 * the tests can inspect exactly what was sent.
 */
using System.Net;
using System.Text.Json;
using BelroRix.Core.Agent;
using BelroRix.Core.Backend;

namespace BelroRix.Tests;

public class BackendTests
{
    /// <summary>
    /// A canned register reply: DoH URL, identity, gateway, aux text, and app settings with
    /// appEnabled false and toggleDisabled true.
    /// </summary>
    private const string RegisterReply =
        "{\"url\":\"https://doh.example/q\",\"ident\":\"id-1\",\"device\":\"dev-1\",\"next\":60,\"aux\":\"hello\"," +
        "\"gatewayIpv4\":\"192.0.2.1\",\"appSettings\":{\"appEnabled\":false,\"toggleDisabled\":true}}";

    [Fact]
    public async Task BackendClient_posts_to_the_device_endpoints_and_maps_errors()
    {
        // The reply is chosen by path: anything ending in "register" gets RegisterReply, and
        // everything else gets a check reply with an empty url.
        var handler = new FakeHandler(r => FakeHandler.Reply(HttpStatusCode.OK,
            r.RequestUri!.AbsolutePath.EndsWith("register") ? RegisterReply : "{\"next\":5,\"url\":\"\",\"aux\":\"a\"}"));
        var client = new BackendClient(() => handler);

        // This base URL ends in a slash and the next one does not; the URL assertion below shows
        // both produce the same /api/v1/devices/... path.
        var reg = await client.RegisterAsync(new DeviceRegistrationRequest("C-1", "dev-1", "pc", "AA", "os", "1"), "http://backend.test/");
        var check = await client.CheckAsync(new DeviceCheckRequest("id-1", "dev-1", "pc", "AA", "os", "1"), "http://backend.test");
        Assert.Equal(("id-1", "192.0.2.1", true), (reg.Ident, reg.GatewayIpv4, reg.AppSettings!.ToggleDisabled));
        Assert.Equal((5L, "a"), (check.Next, check.Aux));
        Assert.Equal(new[] { "http://backend.test/api/v1/devices/register", "http://backend.test/api/v1/devices/check" },
            handler.Sent.Select(s => s.Request.RequestUri!.ToString()));
        Assert.All(handler.Sent, s => Assert.Equal(HttpMethod.Post, s.Request.Method));
        // The request body uses the wire names "code" and "mac-address", not the record's property
        // names.
        using var sent = JsonDocument.Parse(handler.Sent[0].Body);
        Assert.Equal("C-1", sent.RootElement.GetProperty("code").GetString());
        Assert.Equal("AA", sent.RootElement.GetProperty("mac-address").GetString());

        // The helper builds a fresh client whose every request receives the given status, body and
        // media type, then asserts that CheckAsync throws BackendException.
        async Task<BackendException> Fail(HttpStatusCode status, string body, string mediaType = "application/json") =>
            await Assert.ThrowsAsync<BackendException>(() => new BackendClient(() => new FakeHandler(_ => FakeHandler.Reply(status, body, mediaType)))
                .CheckAsync(new DeviceCheckRequest("i", "d", "h", "m", "o", "a"), "http://backend.test"));

        // A JSON 403 is an auth error (a revoked device), not interception.
        var revoked = await Fail(HttpStatusCode.Forbidden, "{\"error\":\"device revoked\"}");
        Assert.Equal((403, true, false), (revoked.StatusCode, revoked.IsAuthError, revoked.IsNetworkInterception));

        // A 403 with an HTML body is treated as interception, for example a portal page, and not
        // as an auth error.
        var portal = await Fail(HttpStatusCode.Forbidden, "<html>" + new string('x', 400) + "</html>", "text/html");
        Assert.Equal((403, false, true), (portal.StatusCode, portal.IsAuthError, portal.IsNetworkInterception));
        // The body is 6 + 400 + 7 = 413 characters. The message keeps its first 300 ("<html>" plus
        // 294 x's) and appends an ellipsis.
        Assert.EndsWith(new string('x', 294) + "…", portal.Message);

        // A 502 is a server outage, so it does not count as an auth error.
        var outage = await Fail(HttpStatusCode.BadGateway, "{\"error\":\"upstream\"}");
        Assert.False(outage.IsAuthError);
    }

    [Fact]
    public async Task NativeAuthClient_hands_the_exchange_cookies_and_csrf_token_to_the_register_call()
    {
        // The exchange reply sets two cookies with attributes; the register request must carry
        // only their name=value pairs.
        var handler = new FakeHandler(r =>
        {
            if (!r.RequestUri!.AbsolutePath.EndsWith("exchange"))
                return FakeHandler.Reply(HttpStatusCode.OK, RegisterReply);
            var reply = FakeHandler.Reply(HttpStatusCode.OK, "{\"userId\":\"u\",\"provider\":\"p\",\"csrfToken\":\"tok-1\"}");
            reply.Headers.Add("Set-Cookie", new[] { "sid=abc; Path=/; HttpOnly", "x=1; Secure" });
            return reply;
        });

        var resp = await new NativeAuthClient(() => handler).ExchangeAndRegisterAsync(
            "hand-1", new AuthenticatedDeviceRegistrationRequest("dev-1", "pc", "AA", "os", "1"), "http://backend.test");

        Assert.Equal("id-1", resp.Ident);
        // The first request is the exchange, and its body carries only the handoff value.
        Assert.Equal("{\"handoff\":\"hand-1\"}", handler.Sent[0].Body);
        var register = handler.Sent[1].Request;
        Assert.Equal("http://backend.test/api/v1/devices/register", register.RequestUri!.ToString());
        // The cookie attributes (Path, HttpOnly, Secure) are dropped, and the pairs are joined
        // with "; ".
        Assert.Equal("sid=abc; x=1", register.Headers.GetValues("Cookie").Single());
        Assert.Equal("tok-1", register.Headers.GetValues("X-CSRF-Token").Single());
    }

    [Fact]
    public async Task DeviceRegistrar_saves_the_record_and_seeds_the_policy()
    {
        // A fresh directory keeps state from other tests out of the stores.
        using var dir = new TempDir();
        var handler = new FakeHandler(_ => FakeHandler.Reply(HttpStatusCode.OK, RegisterReply));
        var ids = new JsonDeviceIdentityStore(dir.Path);
        var prot = new JsonProtectionStateStore(dir.Path);
        var registrar = new DeviceRegistrar(new BackendClient(() => handler), new NativeAuthClient(), new FakeSystemInfo(), ids, prot);

        await registrar.RegisterAsync("C-1", "http://backend.test");

        // The stored identity takes its values from the reply, plus the server URL exactly as it
        // was passed in.
        Assert.Equal(new DeviceIdentity("id-1", "dev-1", "http://backend.test", "https://doh.example/q", "hello", "192.0.2.1"), ids.Load());
        // The reply's appSettings become the stored policy, and protection ends up switched off.
        Assert.Equal(new AppTogglePolicy(false, true, true), prot.Policy);
        Assert.False(prot.IsProtectionEnabled);
        using var sent = JsonDocument.Parse(handler.Sent[0].Body);
        Assert.Equal(("pc-1", "1.2.3"), (sent.RootElement.GetProperty("hostname").GetString(), sent.RootElement.GetProperty("agentVersion").GetString()));
        // The caller gives no device id; the one sent is a GUID generated by the registrar.
        Assert.True(Guid.TryParse(sent.RootElement.GetProperty("device").GetString(), out _));

        // A second registrar that shares the same stores but gets a 403 for every request.
        var refusing = new DeviceRegistrar(new BackendClient(() => new FakeHandler(_ => FakeHandler.Reply(HttpStatusCode.Forbidden, "{}"))),
            new NativeAuthClient(), new FakeSystemInfo(), ids, prot);
        await Assert.ThrowsAsync<BackendException>(() => refusing.RegisterAsync("bad", "http://other.test"));
        // A failed registration throws and leaves the previously saved identity untouched.
        Assert.Equal("http://backend.test", ids.Load()!.RegistrationServerUrl);
    }

    [Fact]
    public void Stores_round_trip_and_start_from_their_defaults()
    {
        using var dir = new TempDir();
        var ids = new JsonDeviceIdentityStore(dir.Path);
        var prot = new JsonProtectionStateStore(dir.Path);
        var pending = new FilePendingRegistrationStore(dir.Path);
        // The defaults: no identity, protection on, an empty policy and no pending token.
        Assert.Null(ids.Load());
        Assert.Equal((true, AppTogglePolicy.None), (prot.IsProtectionEnabled, prot.Policy));
        Assert.Null(pending.Read());

        // This record leaves the DoH URL and the gateway null and fills the seventh, IPv6 field,
        // so nulls and the extra field both round-trip.
        var record = new DeviceIdentity("i", "d", "http://b", null, "aux", null, "2001:db8::1");
        ids.Save(record);
        prot.SetPolicy(new AppTogglePolicy(false, true, true));
        prot.SetProtectionEnabled(false);
        // The token file is written by hand under the name the pending store reads.
        File.WriteAllText(Path.Combine(dir.Path, "pending-token"), " TOKEN-1\n");

        Assert.Equal(record, new JsonDeviceIdentityStore(dir.Path).Load());
        var reread = new JsonProtectionStateStore(dir.Path);
        Assert.Equal((false, new AppTogglePolicy(false, true, true)), (reread.IsProtectionEnabled, reread.Policy));
        // Read returns the file's raw text, including the leading space and trailing newline.
        Assert.Equal(" TOKEN-1\n", pending.Read());
        pending.Clear();
        ids.Clear();
        Assert.Null(pending.Read());
        Assert.Null(ids.Load());
    }
}
