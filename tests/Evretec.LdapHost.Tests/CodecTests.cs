using Evretec.LdapHost.NativeMessaging;

namespace Evretec.LdapHost.Tests;

public sealed class CodecTests
{
    [Fact]
    public async Task Frames_RoundTrip_AndCleanEofEndsTheStream()
    {
        var stream = new MemoryStream();
        await Codec.WriteMessageAsync(stream, "{\"id\":\"1\"}"u8.ToArray());
        await Codec.WriteMessageAsync(stream, Array.Empty<byte>());
        stream.Position = 0;

        // The length prefix is four little-endian bytes, and the body {"id":"1"} is 10 bytes long.
        Assert.Equal(new byte[] { 10, 0, 0, 0 }, stream.ToArray()[..4]);
        Assert.Equal("{\"id\":\"1\"}"u8.ToArray(), await Codec.ReadMessageAsync(stream));
        Assert.Empty((await Codec.ReadMessageAsync(stream))!);
        // An end of stream at a frame boundary yields null, unlike the empty frame just before it.
        Assert.Null(await Codec.ReadMessageAsync(stream));
    }

    /// <summary>
    /// These are a truncated header, two lengths the reader refuses, and a body shorter than its
    /// declared 4 bytes.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 5, 0 })]
    [InlineData(new byte[] { 0, 0, 0, 0x80 })]
    [InlineData(new byte[] { 1, 0, 0x10, 0 })]
    [InlineData(new byte[] { 4, 0, 0, 0, (byte)'{', (byte)'}' })]
    public async Task BadFrames_AreFramingErrors(byte[] input)
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => Codec.ReadMessageAsync(new MemoryStream(input)));
    }

    [Fact]
    public async Task OversizeResponse_IsRefused()
    {
        var stream = new MemoryStream();

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => Codec.WriteMessageAsync(stream, new byte[64 * 1024 + 1]));
        // The size check runs before any byte is written, including the prefix.
        Assert.Equal(0, stream.Length);
    }
}
