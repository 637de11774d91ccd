using Axiom.Core;

namespace Axiom.Audio;

/// <summary>Expands phoneme ids to frame-rate ids by their durations.</summary>
public static class LengthRegulator
{
    /// <summary>
    /// Repeats each id of <c>[N, P]</c> <paramref name="phonemes"/> by its frame count in <c>[N, P]</c>
    /// <paramref name="durations"/> (fractional counts are truncated), giving <c>[N, frames]</c> Int64 ids
    /// where frames is the longest row's total. Shorter rows are padded at the end with id 0.
    /// </summary>
    /// <exception cref="ArgumentException">The inputs are not both <c>[N, P]</c> of one shape.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A duration is negative or not finite.</exception>
    public static Tensor Expand(Tensor phonemes, Tensor durations)
    {
        ArgumentNullException.ThrowIfNull(phonemes);
        ArgumentNullException.ThrowIfNull(durations);
        if (phonemes.Rank != 2)
        {
            throw new ArgumentException($"LengthRegulator expects [N, P] phonemes, got {phonemes.Shape}.", nameof(phonemes));
        }

        if (!durations.Shape.SequenceEqual(phonemes.Shape))
        {
            throw new ArgumentException($"LengthRegulator expects durations of the phonemes' shape {phonemes.Shape}, got {durations.Shape}.", nameof(durations));
        }

        int rows = (int)phonemes.Shape[0];
        int columns = (int)phonemes.Shape[1];
        double[] ids = phonemes.ToArray();
        var counts = new long[ids.Length];
        var totals = new long[rows];
        double[] values = durations.ToArray();
        for (int i = 0; i < values.Length; i++)
        {
            if (!double.IsFinite(values[i]) || values[i] < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(durations),
                    $"LengthRegulator needs finite non-negative durations, got {values[i]} at [{i / columns}, {i % columns}] of {durations.Shape}.");
            }

            counts[i] = (long)values[i];
            totals[i / columns] += counts[i];
        }

        long frames = rows == 0 ? 0 : totals.Max();
        var expanded = new double[rows * frames];
        for (int row = 0; row < rows; row++)
        {
            long at = row * frames;
            for (int column = 0; column < columns; column++)
            {
                int i = (row * columns) + column;
                Array.Fill(expanded, ids[i], (int)at, (int)counts[i]);
                at += counts[i];
            }
        }

        return Tensor.FromArray(expanded, [rows, frames], Dtype.Int64, phonemes.Device);
    }
}
