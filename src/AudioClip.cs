namespace Axiom.Audio;

/// <summary>Decoded audio: interleaved samples in <c>[-1, 1]</c> with their channel count and rate.</summary>
public sealed class AudioClip
{
    /// <summary>Initialises a clip over <paramref name="samples"/>, which it keeps without copying.</summary>
    /// <param name="samples">The samples, interleaved by channel: L, R, L, R, … for stereo.</param>
    /// <param name="channels">The number of channels, at least one.</param>
    /// <param name="sampleRate">The frames per second, at least one.</param>
    public AudioClip(float[] samples, int channels, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        Samples = samples;
        Channels = channels;
        SampleRate = sampleRate;
    }

    /// <summary>Gets the interleaved samples.</summary>
    public float[] Samples { get; }

    /// <summary>Gets the number of channels.</summary>
    public int Channels { get; }

    /// <summary>Gets the frames per second.</summary>
    public int SampleRate { get; }

    /// <summary>Gets the number of frames, one sample per channel each.</summary>
    public int FrameCount => Samples.Length / Channels;
}
