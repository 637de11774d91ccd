using System.Buffers.Binary;
using System.Text;

namespace Axiom.Audio;

/// <summary>
/// Decodes RIFF/WAVE streams into <see cref="AudioClip"/>. The parser reads the standard
/// chunk layout — <c>fmt </c> followed by <c>data</c> — and is tolerant of the optional
/// chunks recorders add around it (<c>LIST</c>, <c>fact</c>, <c>bext</c>, …): those are
/// skipped, not mistaken for audio.
/// </summary>
/// <remarks>
/// Covers the sample formats WAVE files in practice are recorded in: 8/16/24/32-bit PCM and
/// 32/64-bit IEEE float, including the <c>WAVE_FORMAT_EXTENSIBLE</c> wrapper around them.
/// μ-law/A-law and ADPCM decoding are not implemented — a file in either fails loudly rather
/// than decoding to wrong audio.
/// </remarks>
public static class WaveDecoder
{
    private const ushort FormatPcm = 1;
    private const ushort FormatFloat = 3;
    private const ushort FormatExtensible = 0xFFFE;

    /// <summary>Reads and decodes a WAV file from disk.</summary>
    public static AudioClip Decode(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        using var stream = File.OpenRead(path);
        return Decode(stream);
    }

    /// <summary>Decodes a WAV held as raw bytes — the natural shape for on-device samples.</summary>
    public static AudioClip Decode(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        using var stream = new MemoryStream(bytes, writable: false);
        return Decode(stream);
    }

    /// <summary>Decodes a WAV from a readable stream.</summary>
    public static AudioClip Decode(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // leaveOpen keeps the caller's stream usable after decoding; the path and byte-array
        // overloads dispose their own streams through their using declarations.
        using var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);

        if (ReadFourCc(reader) != "RIFF")
        {
            throw new InvalidDataException("Not a RIFF stream: missing 'RIFF' tag.");
        }

        reader.ReadUInt32(); // overall size — bounds the file, but chunk walking works without it
        if (ReadFourCc(reader) != "WAVE")
        {
            throw new InvalidDataException("Not a WAVE stream: missing 'WAVE' tag.");
        }

        ushort format = 0;
        ushort channels = 0;
        uint sampleRate = 0;
        ushort bitsPerSample = 0;
        byte[]? data = null;

        // The walk ends when fewer than eight header bytes remain. A later fmt or data chunk
        // replaces an earlier one, so the last occurrence of each wins.
        while (TryReadChunkHeader(reader, out string id, out uint size))
        {
            switch (id)
            {
                case "fmt ":
                    // The fmt chunk may follow data, because nothing is converted until the walk
                    // ends and the samples are decoded with whatever format was read last.
                    ParseFormat(ReadChunkBody(reader, size), out format, out channels, out sampleRate, out bitsPerSample);
                    break;
                case "data":
                    data = ReadChunkBody(reader, size);
                    break;
                default:
                    // Unknown or uninteresting (LIST, fact, …): seek past it rather than
                    // reading it, so a multi-megabyte INFO chunk costs one syscall. A stream
                    // that cannot seek has the chunk read and dropped instead.
                    if (reader.BaseStream.CanSeek)
                    {
                        reader.BaseStream.Seek(size, SeekOrigin.Current);
                    }
                    else
                    {
                        ReadChunkBody(reader, size);
                    }

                    break;
            }

            // RIFF chunks are padded to an even byte boundary. Reading the pad byte works on
            // streams that cannot seek, and at the end of the stream it reads nothing.
            if ((size & 1) == 1)
            {
                reader.ReadBytes(1);
            }
        }

        // A fmt chunk that declares zero channels is rejected here the same way as a missing one.
        if (channels == 0 || data is null)
        {
            throw new InvalidDataException("WAV stream is missing its 'fmt ' or 'data' chunk.");
        }

        // Samples stay interleaved exactly as stored, so a stereo file yields L,R,L,R… and the
        // clip's channel count is what separates them.
        return new AudioClip(Convert(data, format, bitsPerSample), channels, (int)sampleRate);
    }

    private static void ParseFormat(byte[] fmt, out ushort format, out ushort channels, out uint sampleRate, out ushort bitsPerSample)
    {
        // The first 16 bytes hold format, channels, rate, byte rate, block align and bit depth.
        // Byte rate and block align are not read.
        if (fmt.Length < 16)
        {
            throw new InvalidDataException("WAV 'fmt ' chunk is too short.");
        }

        format = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(0));
        channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(2));
        sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(fmt.AsSpan(4));
        bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(14));

        // WAVE_FORMAT_EXTENSIBLE carries the real format in the first two bytes of a
        // 16-byte GUID that starts at offset 24 (after the 2-byte cbSize and valid-bits).
        if (format == FormatExtensible)
        {
            // The subformat code is two bytes at offset 24, so 26 bytes is the minimum that lets
            // it be read.
            if (fmt.Length < 26)
            {
                throw new InvalidDataException("WAV extensible 'fmt ' chunk is too short.");
            }
            // After this, the extensible code never reaches Convert; only the subformat's code is
            // checked there.
            format = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(24));
        }
    }

    private static float[] Convert(byte[] data, ushort format, ushort bitsPerSample)
    {
        switch (format)
        {
            case FormatPcm:
                switch (bitsPerSample)
                {
                    case 8: return FromPcm8(data);
                    case 16: return FromPcm16(data);
                    case 24: return FromPcm24(data);
                    case 32: return FromPcm32(data);
                    default: break;
                }
                break;

            case FormatFloat:
                switch (bitsPerSample)
                {
                    case 32: return FromFloat32(data);
                    case 64: return FromFloat64(data);
                    default: break;
                }
                break;
        }

        // Any format or bit depth not matched above, such as μ-law, A-law, ADPCM or 12-bit PCM,
        // ends here instead of producing samples.
        throw new InvalidDataException($"Unsupported WAV sample format (code {format}, {bitsPerSample}-bit).");
    }

    // 8-bit WAV PCM is unsigned: silence sits at 128, not 0.
    private static float[] FromPcm8(byte[] data)
    {
        var samples = new float[data.Length];
        for (int i = 0; i < data.Length; i++)
        {
            // A byte of 0 maps to −1.0, a byte of 128 maps to 0.0, and a byte of 255 maps to
            // 127/128 ≈ 0.992.
            samples[i] = (data[i] - 128) / 128f;
        }

        return samples;
    }

    private static float[] FromPcm16(byte[] data)
    {
        // Integer division drops a trailing odd byte from a truncated data chunk. The 24-, 32- and
        // 64-bit readers drop partial samples the same way.
        var samples = new float[data.Length / 2];
        for (int i = 0; i < samples.Length; i++)
        {
            // Dividing by 32768 maps −32768 to exactly −1.0 and 32767 to about 0.99997, so the
            // result stays within [−1, 1).
            samples[i] = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(i * 2)) / 32768f;
        }

        return samples;
    }

    // 24-bit PCM is packed three bytes per sample and must be sign-extended explicitly.
    private static float[] FromPcm24(byte[] data)
    {
        var samples = new float[data.Length / 3];
        for (int i = 0; i < samples.Length; i++)
        {
            int at = i * 3;
            // The bytes are little-endian, so for example bytes 0x00 0x00 0x80 assemble to
            // 0x800000, which has the sign bit set.
            int value = data[at] | (data[at + 1] << 8) | (data[at + 2] << 16);
            if ((value & 0x800000) != 0)
            {
                // After sign extension, 0x800000 becomes −8388608, which divides to −1.0.
                value |= unchecked((int)0xFF000000); // sign-extend
            }

            samples[i] = value / 8388608f;
        }

        return samples;
    }

    private static float[] FromPcm32(byte[] data)
    {
        var samples = new float[data.Length / 4];
        for (int i = 0; i < samples.Length; i++)
        {
            // The division is done in double, because float has only 24 bits of mantissa and could
            // not represent the 32-bit divisor step precisely.
            samples[i] = (float)(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(i * 4)) / 2147483648.0);
        }

        return samples;
    }

    private static float[] FromFloat32(byte[] data)
    {
        var samples = new float[data.Length / 4];
        for (int i = 0; i < samples.Length; i++)
        {
            // Float samples pass through unscaled, so values outside [−1, 1] in the file stay
            // outside that range.
            samples[i] = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(i * 4));
        }

        return samples;
    }

    private static float[] FromFloat64(byte[] data)
    {
        var samples = new float[data.Length / 8];
        for (int i = 0; i < samples.Length; i++)
        {
            samples[i] = (float)BinaryPrimitives.ReadDoubleLittleEndian(data.AsSpan(i * 8));
        }

        return samples;
    }

    // Reads a chunk body of the declared size, never allocating more than the stream can
    // actually deliver; a truncated or open-ended chunk yields the bytes that are present.
    private static byte[] ReadChunkBody(BinaryReader reader, uint size)
    {
        Stream stream = reader.BaseStream;
        if (stream.CanSeek)
        {
            // Remaining length is clamped at zero in case the position is already past the end.
            // Array.MaxLength caps the size so that the cast to int cannot overflow.
            long remaining = Math.Max(0L, stream.Length - stream.Position);
            long count = Math.Min(Math.Min((long)size, remaining), Array.MaxLength);
            return reader.ReadBytes((int)count);
        }

        // For a non-seekable stream the length is unknown, so the body is copied in 80 KB pieces
        // until either the declared size or the end of the stream is reached.
        using var body = new MemoryStream();
        var buffer = new byte[81920];
        long left = size;
        while (left > 0)
        {
            int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
            if (read == 0)
            {
                break;
            }

            body.Write(buffer, 0, read);
            left -= read;
        }

        return body.ToArray();
    }

    private static bool TryReadChunkHeader(BinaryReader reader, out string id, out uint size)
    {
        id = string.Empty;
        size = 0;

        // ReadBytes returns fewer bytes at the end of the stream instead of throwing, which is
        // what lets a short read act as the loop's stop signal.
        byte[] header = reader.ReadBytes(8);
        if (header.Length < 8)
        {
            return false;
        }

        id = Encoding.ASCII.GetString(header, 0, 4);
        size = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
        return true;
    }

    /// <summary>
    /// If fewer than four bytes remain, the string is shorter than four characters, so the tag
    /// checks fail with a clear message instead of an end-of-stream exception.
    /// </summary>
    private static string ReadFourCc(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));
}
