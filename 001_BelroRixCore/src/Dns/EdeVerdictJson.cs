/*
 * Writes an EdeVerdict as one JSON object into an in-memory buffer. It picks an error shape when
 * Error is set, and otherwise a result shape with domain, rcode and an ede object.
 */
namespace BelroRix.Core.Dns;

using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

/// <summary>
/// JSON envelope for the verdict.
/// </summary>
public static class EdeVerdictJson
{
    /// <param name="v">The verdict to serialize.</param>
    /// <param name="indented">True for human-readable output.</param>
    /// <returns>JSON string.</returns>
    public static string Serialize(EdeVerdict v, bool indented = false)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = indented,
            Encoder  = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            w.WriteStartObject();
            // An error verdict never includes rcode or ede keys, and detail appears only when it
            // is present.
            if (v.Error is not null)
            {
                w.WriteString("error",  v.Error);
                w.WriteString("domain", v.Domain);
                if (v.Detail is not null) w.WriteString("detail", v.Detail);
            }
            else
            {
                w.WriteString("domain", v.Domain);
                w.WriteString("rcode",  v.Rcode!);
                // An absent EDE, or absent extra text, is written as an explicit null so consumers
                // always see the same keys.
                if (v.Ede is null) w.WriteNull("ede");
                else
                {
                    w.WriteStartObject("ede");
                    w.WriteNumber("code",     v.Ede.Code);
                    w.WriteString("label",    v.Ede.Label);
                    w.WriteString("friendly", v.Ede.Friendly);
                    w.WriteString("category", v.Ede.Category);
                    if (v.Ede.ExtraText is null) w.WriteNull("extra_text");
                    else                         w.WriteString("extra_text", v.Ede.ExtraText);
                    w.WriteEndObject();
                }
            }
            w.WriteEndObject();
        }
        // The inner using block has already disposed, and so flushed, the writer. Reading the
        // stream before that point could return truncated JSON.
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
