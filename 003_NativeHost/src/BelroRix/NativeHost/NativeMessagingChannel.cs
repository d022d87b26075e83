using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace BelroRix.NativeHost
{
    public static class NativeMessagingChannel
    {
        /// <summary>
        /// A negative or oversized length is rejected before allocation, so a corrupt header cannot
        /// request a huge buffer.
        /// </summary>
        const int MaxFrameBytes = 64 * 1024 * 1024; // a LENGTH-SANITY bound on incoming frames

        public static JsonDocument? ReadMessage(Stream input)
        {
            // Native-messaging framing = 4-byte LITTLE-ENDIAN length, then UTF-8 JSON.
            var lenBuf = new byte[4];
            // Fewer than four bytes, including a partial header, is treated as a disconnect, not
            // an error.
            if (input.ReadAtLeast(lenBuf, 4, throwOnEndOfStream: false) < 4)
                return null; // clean EOF: extension disconnected / closed the port

            int len = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);
            if (len < 0 || len > MaxFrameBytes)
                throw new EndOfStreamException($"implausible frame length {len}"); // treated as a framing error, not a hang

            var buf = new byte[len];
            input.ReadExactly(buf); // ReadExactly throws EndOfStreamException on a truncated frame

            // Malformed JSON throws JsonException, which the server loop treats as a fatal framing
            // error.
            return JsonDocument.Parse(buf);
        }

        public static void WriteMessage(Stream output, string json)
        {
            var payload = Encoding.UTF8.GetBytes(json);

            Span<byte> lenBuf = stackalloc byte[4];
            // The length is the UTF-8 byte count, not the string length; for example "é" is 2
            // bytes.
            BinaryPrimitives.WriteInt32LittleEndian(lenBuf, payload.Length);

            output.Write(lenBuf);
            output.Write(payload);
            // Flushing after every message stops a reply from sitting in the buffer while the
            // browser waits for it.
            output.Flush();
        }
    }
}
