using System;

namespace Axiom.Audio;

/// <summary>
/// Rate conversion with a windowed-sinc band-limited interpolator. The kernel widens with the ratio below one,
/// so the same function both downsamples and upsamples without aliasing.
/// </summary>
public static class Resampler
{
    private const int DefaultHalfWidth = 16;

    public static AudioClip Resample(AudioClip clip, int targetSampleRate, int halfWidth = DefaultHalfWidth)
    {
        ArgumentNullException.ThrowIfNull(clip);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetSampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(halfWidth);

        // Equal rates return the same instance rather than a copy.
        if (targetSampleRate == clip.SampleRate)
            return clip;

        var channels = clip.Channels;
        var sourceFrames = clip.FrameCount;
        // Multiplying in long before dividing avoids int overflow; checked throws if the frame
        // count still exceeds int.
        var targetFrames = checked((int)((long)sourceFrames * targetSampleRate / clip.SampleRate));
        var ratio = (double)targetSampleRate / clip.SampleRate;

        // Scale-limited filter: below one the sinc is widened and attenuated so it sits at the *target*
        // Nyquist; at or above one it is exactly the plain interpolator. Dividing by the windowed kernel
        // sum afterwards normalizes the gain.
        var cutoff = Math.Min(1.0, ratio);
        // A lower cutoff widens the window in source samples; halving the rate doubles it from 16
        // to 32.
        var window = halfWidth / cutoff;
        var output = new float[targetFrames * channels];
        var column = new float[sourceFrames];
        for (var channel = 0; channel < channels; channel++)
        {
            for (var frame = 0; frame < sourceFrames; frame++)
                column[frame] = clip.Samples[frame * channels + channel];

            for (var target = 0; target < targetFrames; target++)
            {
                var position = target / ratio;
                var first = (int)Math.Ceiling(position - window);
                var last = (int)Math.Floor(position + window);
                double accumulator = 0, kernelSum = 0;
                // Taps outside the clip are skipped, and dividing by kernelSum below keeps the
                // edge gain at one.
                for (var source = Math.Max(first, 0); source <= last && source < sourceFrames; source++)
                {
                    var offset = position - source;
                    var weight = Hann(offset / window) * cutoff * Sinc(cutoff * offset);
                    accumulator += weight * column[source];
                    kernelSum += weight;
                }
                // A zero kernel sum yields silence instead of a division by zero.
                output[target * channels + channel] = (float)(kernelSum != 0 ? accumulator / kernelSum : 0);
            }
        }
        return new AudioClip(output, channels, targetSampleRate);
    }

    private static double Sinc(double x)
    {
        // The limit at zero is one; dividing directly would give NaN.
        if (x == 0)
            return 1;
        var angle = Math.PI * x;
        return Math.Sin(angle) / angle;
    }

    private static double Hann(double u) => Math.Abs(u) >= 1 ? 0 : 0.5 * (1 + Math.Cos(Math.PI * u));
}
