/*
 * Tests the line reader that LinkCodec builds over a stream: fed three bytes a read, it still
 * returns whole lines, ends them on CRLF or LF, returns an unended last line and then null.
 */
using MivoTix.Revit.Link;

namespace MivoTix.Revit.Tests;

public sealed class LineReaderTests
{
    /// <summary>A pipe that hands over three bytes a read, so every line arrives in pieces.</summary>
    private sealed class Trickle(string text) : MemoryStream(System.Text.Encoding.UTF8.GetBytes(text))
    {
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
            base.ReadAsync(buffer[..Math.Min(buffer.Length, 3)], ct);
    }

    [Fact]
    public async Task LinesArriveWholeAcrossReadsWithCrlfAndAnUnendedLastLine()
    {
        using var reader = LinkCodec.Reader(new Trickle("{\"kind\":\"info\"}\r\nsecond\nlast"));
        Assert.Equal("{\"kind\":\"info\"}", await reader.ReadLineAsync(default));
        Assert.Equal("second", await reader.ReadLineAsync(default));
        Assert.Equal("last", await reader.ReadLineAsync(default));
        Assert.Null(await reader.ReadLineAsync(default));
    }

    [Fact]
    public async Task ALineOverTheLimitIsRefused()
    {
        // MaxLineChars + 1 zero bytes with no line end make the reader throw a PayloadInvalid
        // LinkException.
        using var reader = LinkCodec.Reader(new MemoryStream(new byte[RevitLink.MaxLineChars + 1]));
        var e = await Assert.ThrowsAsync<LinkException>(() => reader.ReadLineAsync(default));
        Assert.Equal(LinkErrors.PayloadInvalid, e.Code);
    }
}
