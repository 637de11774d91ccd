/*
 * Tests WaveDecoder on RIFF/WAVE files that Wave assembles in memory. Each PCM and float depth
 * must decode to the same float samples. A WAVE_FORMAT_EXTENSIBLE stereo file with a LIST chunk
 * ahead of fmt must decode from a path and from a stream that cannot seek. Mu-law and truncated
 * files must be rejected.
 */
using System.IO.Compression;
using System.Text;
using Axiom.Audio;

namespace Axiom.Audio.Tests;

public class WaveDecoderTests
{
    /// <summary>Builds a RIFF/WAVE file from a fmt body, sample bytes and optional chunks before fmt.</summary>
    internal static byte[] Wave(ushort format, ushort channels, int rate, ushort bits, byte[] samples, byte[]? extensible = null, bool listFirst = false)
    {
        // The RIFF size field counts everything after it, so the body from WAVE onward is built
        // first and its length is prefixed at the end.
        using var body = new MemoryStream();
        using var writer = new BinaryWriter(body);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        if (listFirst)
        {
            writer.Write(Encoding.ASCII.GetBytes("LIST"));
            writer.Write(3);
            // LIST declares 3 bytes; RIFF chunks are padded to even length, so a fourth byte
            // follows that the reader must skip.
            writer.Write(new byte[] { 1, 2, 3, 0 }); // odd size plus its pad byte
        }

        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        // The plain fmt body is 16 bytes; the extensible one adds extension size, valid bits,
        // channel mask and a 16-byte GUID: 16 + 2 + 2 + 4 + 16 = 40.
        writer.Write(extensible is null ? 16 : 40);
        writer.Write(extensible is null ? format : (ushort)0xFFFE);
        writer.Write(channels);
        writer.Write(rate);
        // Byte rate is rate × channels × bytes per sample; block align is channels × bytes per
        // sample.
        writer.Write(rate * channels * bits / 8);
        writer.Write((ushort)(channels * bits / 8));
        writer.Write(bits);
        if (extensible is not null)
        {
            // 22 bytes of extension follow: 2 for valid bits, 4 for the mask and 16 for the GUID.
            writer.Write((ushort)22);
            writer.Write(bits);
            writer.Write(3); // channel mask
            writer.Write(extensible);
        }

        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(samples.Length);
        writer.Write(samples);
        byte[] content = body.ToArray();
        return [.. Encoding.ASCII.GetBytes("RIFF"), .. BitConverter.GetBytes(content.Length), .. content];
    }

    [Fact]
    public void DecodesEveryPcmAndFloatDepthToTheSameSamples()
    {
        var expected = new[] { -1f, 0f, 0.5f };
        // Each case encodes -1, 0 and 0.5: 8-bit is unsigned with 128 as zero, so 192 gives (192 -
        // 128) / 128 = 0.5; wider PCM is signed little-endian over full scale, so 16384 / 32768 =
        // 0.5.
        var cases = new (ushort Format, ushort Bits, byte[] Data)[]
        {
            (1, 8, [0, 128, 192]),
            (1, 16, [.. BitConverter.GetBytes((short)-32768), .. BitConverter.GetBytes((short)0), .. BitConverter.GetBytes((short)16384)]),
            (1, 24, [0, 0, 0x80, 0, 0, 0, 0, 0, 0x40]),
            (1, 32, [.. BitConverter.GetBytes(int.MinValue), .. BitConverter.GetBytes(0), .. BitConverter.GetBytes(1 << 30)]),
            (3, 32, [.. BitConverter.GetBytes(-1f), .. BitConverter.GetBytes(0f), .. BitConverter.GetBytes(0.5f)]),
            (3, 64, [.. BitConverter.GetBytes(-1d), .. BitConverter.GetBytes(0d), .. BitConverter.GetBytes(0.5d)]),
        };
        foreach (var (format, bits, data) in cases)
        {
            AudioClip clip = WaveDecoder.Decode(Wave(format, 1, 8000, bits, data));
            Assert.Equal(expected, clip.Samples);
            Assert.Equal(8000, clip.SampleRate);
        }
    }

    [Fact]
    public void ExtensibleStereoAfterAListChunkStaysInterleaved()
    {
        // Interleaved left/right pairs: frame 0 is (0.5, -0.5) and frame 1 is (0, 0.25).
        byte[] pcm = [.. BitConverter.GetBytes((short)16384), .. BitConverter.GetBytes((short)-16384), .. BitConverter.GetBytes((short)0), .. BitConverter.GetBytes((short)8192)];
        // The subformat GUID's first two bytes hold format code 1, PCM, so the format of 0 passed
        // to Wave below plays no part.
        byte[] guid = [1, 0, .. new byte[14]];
        string path = Path.GetTempFileName();
        byte[] wave = Wave(0, 2, 44100, 16, pcm, extensible: guid, listFirst: true);
        File.WriteAllBytes(path, wave);

        AudioClip clip = WaveDecoder.Decode(path);

        Assert.Equal(2, clip.Channels);
        Assert.Equal(2, clip.FrameCount);
        Assert.Equal(new[] { 0.5f, -0.5f, 0f, 0.25f }, clip.Samples);
        File.Delete(path);

        // A decompressing stream cannot seek, so the LIST chunk and its pad byte must be read past.
        using var packed = new MemoryStream();
        // Disposing the compressor flushes the gzip data; leaveOpen keeps packed readable
        // afterwards.
        using (var gzip = new GZipStream(packed, CompressionMode.Compress, leaveOpen: true))
        {
            gzip.Write(wave);
        }

        // Rewinds so the decompressor reads from the start.
        packed.Position = 0;
        using var unseekable = new GZipStream(packed, CompressionMode.Decompress);
        Assert.Equal(clip.Samples, WaveDecoder.Decode(unseekable).Samples);
    }

    [Fact]
    public void RejectsMuLawAndMissingChunks()
    {
        // Format code 7 is mu-law, which must be refused.
        Assert.Throws<InvalidDataException>(() => WaveDecoder.Decode(Wave(7, 1, 8000, 8, [1, 2])));
        // A RIFF/WAVE header with no fmt or data chunk after it fails.
        Assert.Throws<InvalidDataException>(() => WaveDecoder.Decode(Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVE")));
        // RIFX, the big-endian tag, is refused, and so is a file that ends after its first four
        // bytes.
        Assert.Throws<InvalidDataException>(() => WaveDecoder.Decode(Encoding.ASCII.GetBytes("RIFX")));
    }
}
