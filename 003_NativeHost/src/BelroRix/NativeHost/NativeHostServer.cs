using System.Text.Json;
using BelroRix.Core.Dns;

namespace BelroRix.NativeHost
{
    /// <summary>
    /// The IO-surface of the native-messaging host: the read→lookup→write loop
    /// over arbitrary <see cref="Stream"/>s (stdin/stdout in production, any
    /// other stream pair elsewhere). Split out from `Program.cs`'s top-level
    /// statements so the loop can be driven over streams other than the
    /// process's own stdin/stdout.
    /// </summary>
    public static class NativeHostServer
    {
        public static void Serve(Stream input, Stream output, EdeLookupClient client)
        {
            while (true)
            {
                JsonDocument? request;
                try
                {
                    request = NativeMessagingChannel.ReadMessage(input);
                }
                catch (Exception ex) when (ex is JsonException or EndOfStreamException)
                {
                    // A bad frame leaves the stream at an unknown position, so the loop exits
                    // rather than resyncing.
                    Console.Error.WriteLine("[belrorix-host] bad frame, exiting: " + ex.Message);
                    break;
                }

                if (request == null)
                    return; // clean EOF: extension disconnected — normal host lifecycle end, not an error

                using (request)
                {
                    var root = request.RootElement;
                    // A missing or null "domain" becomes an empty string, and it is still passed
                    // to Lookup rather than rejected.
                    var domain = root.TryGetProperty("domain", out var d) ? (d.GetString() ?? "") : "";
                    // A missing or null "type" defaults to "A". A non-string value makes GetString
                    // throw, and that exception is not caught here.
                    var type = root.TryGetProperty("type", out var t) ? (t.GetString() ?? "A") : "A";

                    var verdict = client.Lookup(domain, type);
                    // Exactly one reply is written per request, in order, so the extension can
                    // match replies to requests by sequence.
                    NativeMessagingChannel.WriteMessage(output, EdeVerdictJson.Serialize(verdict, false));
                }
            }
        }
    }
}
