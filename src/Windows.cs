namespace Axiom.Audio;

/// <summary>
/// Classic spectral-analysis window functions, materialized as <see cref="Axiom.Core.Tensor"/>s.
/// </summary>
public enum WindowKind
{
    /// <summary>No window — a unit gain over the whole frame.</summary>
    Rectangular,

    /// <summary>
    /// The periodic Hann window: <c>0.5 − 0.5·cos(2πn/N)</c>. The <b>periodic</b> definition
    /// (divide by <c>N</c>, not <c>N − 1</c>) is the one that tiles exactly under the
    /// overlap-add a constant-overlap-add STFT uses, so it is the right default for
    /// <see cref="Spectrogram"/>.
    /// </summary>
    Hann,

    /// <summary>The periodic Hamming window: <c>0.54 − 0.46·cos(2πn/N)</c>.</summary>
    Hamming,
}

/// <summary>
/// Builds windows as tensors the rest of the system can consume directly.
/// </summary>
public static class Windows
{
    /// <summary>
    /// Creates a length-<paramref name="length"/> window of the given <paramref name="kind"/>.
    /// The result is built once, on the host, and then moved to <paramref name="dtype"/> /
    /// <paramref name="device"/> in a single conversion — window generation is O(n) and not a
    /// hot path, so clarity wins over a kernel here.
    /// </summary>
    /// <param name="dtype">The dtype to materialize the window in.</param>
    /// <param name="device">The device to place it on; <c>null</c> keeps it on the host.</param>
    /// <returns>
    /// The window as a rank-1 tensor, or <c>null</c> for <see cref="WindowKind.Rectangular"/> —
    /// a rectangular window is the identity, so callers skip the multiply rather than allocate
    /// a tensor of ones.
    /// </returns>
    public static Axiom.Core.Tensor? Create(WindowKind kind, int length, Axiom.Core.Dtype dtype, Axiom.Core.Device? device = null)
    {
        // A zero length is rejected here because it would produce an empty window and a division
        // by zero in the cosine term.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);

        if (kind == WindowKind.Rectangular)
        {
            return null;
        }

        // Only Hann and Hamming reach this point, so any value other than Hann is treated as
        // Hamming.
        double alpha = kind == WindowKind.Hann ? 0.5 : 0.54;
        double beta = kind == WindowKind.Hann ? 0.5 : 0.46;

        // Compute in double and round once at the end, so a Float16/BFloat16 window does not
        // accumulate per-sample rounding error across a 1600-point frame.
        var values = new double[length];
        for (int i = 0; i < length; i++)
        {
            // Dividing by length rather than length − 1 gives the periodic form. For length 4 the
            // Hann values are 0, 0.5, 1, 0.5, so the last sample is not zero.
            values[i] = alpha - (beta * Math.Cos((2.0 * Math.PI * i) / length));
        }

        return Axiom.Core.Tensor.FromArray(values, [length], dtype, device);
    }
}
