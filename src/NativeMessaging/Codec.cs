/*
 * Reads and writes length-prefixed frames on a stream. Reads go through ReadExactAsync, which
 * keeps calling ReadAsync until the buffer is full or the stream ends. That lets ReadMessageAsync
 * tell a clean end of stream (zero header bytes) from a truncated header or payload. Writes send
 * the header, then the payload, then flush.
 */
using System.Buffers.Binary;

namespace Evretec.LdapHost.NativeMessaging;

/// <summary>
/// Reads and writes Chrome native-messaging length-prefixed JSON frames.
/// Format: 4-byte little-endian length, then UTF-8 JSON of that length.
/// Inbound messages are capped at 1 MB, outbound messages at 64 KB.
/// </summary>
public static class Codec
{
    private const int MaxInboundBytes = 1024 * 1024;
    private const int MaxOutboundBytes = 64 * 1024;

    public static async Task<byte[]?> ReadMessageAsync(Stream input, CancellationToken ct = default)
    {
        var lengthBuffer = new byte[4];
        var bytesRead = await ReadExactAsync(input, lengthBuffer, ct).ConfigureAwait(false);
        if (bytesRead == 0)
        {
            // Clean EOF before any frame header. Caller should exit cleanly.
            return null;
        }

        // A count of 1 to 3 means the stream ended partway through the header. This differs from
        // the zero-byte case above, so it is treated as corrupt framing rather than a disconnect.
        if (bytesRead < 4)
        {
            throw new InvalidDataException("Truncated native messaging length prefix.");
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(lengthBuffer);
        // The prefix is read as a signed int, so a header with its top bit set gives a negative
        // length and is rejected. Bytes 00 00 10 00 give 1,048,576, exactly the cap, and are
        // accepted. Bytes 01 00 10 00 give 1,048,577 and throw.
        if (length is < 0 or > MaxInboundBytes)
        {
            throw new InvalidDataException(
                $"Native messaging frame length {length} outside [0, {MaxInboundBytes}].");
        }

        // A zero length gives an empty array, and ReadExactAsync returns 0 at once. An empty
        // payload is returned rather than null, so callers can still tell it apart from end of
        // stream.
        var payload = new byte[length];
        var payloadRead = await ReadExactAsync(input, payload, ct).ConfigureAwait(false);
        if (payloadRead != length)
        {
            throw new InvalidDataException("Truncated native messaging payload.");
        }

        return payload;
    }

    public static async Task WriteMessageAsync(Stream output, byte[] payload, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (payload.Length > MaxOutboundBytes)
        {
            throw new InvalidOperationException(
                $"Native messaging payload {payload.Length} bytes exceeds {MaxOutboundBytes} byte limit.");
        }

        var lengthBuffer = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(lengthBuffer, payload.Length);

        await output.WriteAsync(lengthBuffer, ct).ConfigureAwait(false);
        await output.WriteAsync(payload, ct).ConfigureAwait(false);
        // Flushing after each frame lets the reader receive the message without waiting for more
        // output to fill a buffer.
        await output.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns how many bytes were filled. The result is below buffer.Length only when ReadAsync
    /// reports end of stream with 0.
    /// </summary>
    private static async Task<int> ReadExactAsync(Stream input, byte[] buffer, CancellationToken ct)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await input.ReadAsync(buffer.AsMemory(total), ct).ConfigureAwait(false);
            if (read == 0)
            {
                return total;
            }

            total += read;
        }

        return total;
    }
}
