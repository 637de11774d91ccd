using Axiom.Core;

namespace Axiom.Audio;

/// <summary>
/// Builds mel filterbanks: a fixed projection from a linear frequency axis onto a
/// mel-spaced one.
///
/// <para>
/// Construction is closed-form signal processing -- no learnable state. The filterbank is
/// what makes <see cref="MelSpectrogram"/> a single matrix multiply.
/// </para>
///
/// <para>Triangular band-pass filters, as in the original MFCC formulation.</para>
/// </summary>
public static class MelFilterbank
{
    /// <summary>Converts hertz to the HTK mel scale: <c>2595 · log10(1 + f / 700)</c>.</summary>
    public static double HzToMel(double hz) => 2595.0 * Math.Log10(1.0 + (hz / 700.0));

    /// <summary>The inverse of <see cref="HzToMel"/>.</summary>
    public static double MelToHz(double mel) => 700.0 * (Math.Pow(10.0, mel / 2595.0) - 1.0);

    /// <summary>
    /// One-sided weight matrix of shape <c>[nMels, nFft / 2 + 1]</c>, row major, where
    /// <c>W[m, k]</c> is the contribution of linear frequency bin <c>k</c> to mel band
    /// <c>m</c>.
    /// </summary>
    public static double[] Weights(int sampleRate, int nFft, int nMels, double fMin, double fMax)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(nFft);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(nMels);
        ArgumentOutOfRangeException.ThrowIfNegative(fMin);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(fMax, fMin);

        // Only the one-sided half of the spectrum is kept, bins 0 through Nyquist; for nFft 1024
        // that is 513 bins.
        int bins = (nFft / 2) + 1;
        var binHz = new double[bins];
        for (int k = 0; k < bins; k++)
        {
            // Bin centre in hertz, k·sampleRate/nFft; at 16000 Hz with nFft 512, bin 1 sits at
            // 31.25 Hz.
            binHz[k] = (k * (double)sampleRate) / nFft;
        }

        // nMels + 2 equally spaced mel points give nMels triangles -- each defined by its
        // left edge, centre frequency, and right edge.
        double melLow = HzToMel(fMin);
        double melHigh = HzToMel(fMax);
        var centerHz = new double[nMels + 2];
        for (int i = 0; i < centerHz.Length; i++)
        {
            // The mel points are equally spaced, so in hertz the triangles widen as frequency
            // rises.
            centerHz[i] = MelToHz(melLow + ((melHigh - melLow) * i / (nMels + 1)));
        }

        var weights = new double[nMels * bins];
        for (int m = 0; m < nMels; m++)
        {
            double left = centerHz[m];
            double centre = centerHz[m + 1];
            double right = centerHz[m + 2];
            for (int k = 0; k < bins; k++)
            {
                double f = binHz[k];
                // Rising is 0 at the left edge and 1 at the centre; falling is 1 at the centre and
                // 0 at the right edge.
                double rising = (f - left) / (centre - left);
                double falling = (right - f) / (right - centre);
                // The smaller of the two slopes forms the triangle, and the clamp zeroes every bin
                // outside the band.
                weights[(m * bins) + k] = Math.Max(0.0, Math.Min(rising, falling));
            }
        }

        return weights;
    }

    /// <summary>The filterbank as a tensor of shape <c>[nMels, nFft / 2 + 1]</c>.</summary>
    public static Tensor Create(
        int sampleRate,
        int nFft,
        int nMels,
        double fMin,
        double fMax,
        Dtype dtype,
        Device? device = null)
    {
        double[] weights = Weights(sampleRate, nFft, nMels, fMin, fMax);
        // The shape is derived from nFft here as well, so it matches the bins computed inside
        // Weights.
        return Tensor.FromArray(
            weights,
            [nMels, (nFft / 2) + 1],
            dtype,
            device);
    }
}
