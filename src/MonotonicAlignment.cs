using Axiom.Core;

namespace Axiom.Audio;

/// <summary>
/// The Monotonic Alignment Search (MAS) of VITS, which recovers the most likely
/// monotonic alignment between text and mel frames.
///
/// <para>
/// Given per frame text/mel similarities, the search finds, for every mel frame, which
/// text token it was aligned to -- a path that never jumps backwards. The result is the
/// binary alignment the duration predictor is then trained to reproduce.
/// </para>
///
/// <para>
/// It is an argmax over monotonic paths and therefore carries no gradient. The binary
/// path is returned as a constant, exactly as VITS treats it.
/// </para>
/// </summary>
public static class MonotonicAlignment
{
    /// <summary>
    /// The hard alignment for a batch of score matrices.
    /// </summary>
    /// <param name="value"><c>[N, T_text, T_mel]</c> alignment scores -- larger means a
    /// better match.</param>
    /// <param name="textLengths">Valid token count per batch element. Defaults to
    /// <c>T_text</c>.</param>
    /// <param name="melLengths">Valid frame count per batch element. Defaults to
    /// <c>T_mel</c>.</param>
    /// <returns>The binary <c>[N, T_text, T_mel]</c> path, exactly one one per mel frame.</returns>
    /// <exception cref="ArgumentException">Scores do not form a rank-3 matrix, or a length is
    /// outside its dimension.</exception>
    public static Tensor MaximumPath(Tensor value, long[]? textLengths = null, long[]? melLengths = null)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Rank != 3)
        {
            throw new ArgumentException(
                $"MAS expects a rank-3 [N, T_text, T_mel] score matrix, got rank {value.Rank}.",
                nameof(value));
        }

        int batch = (int)value.Shape[0];
        int textDim = (int)value.Shape[1];
        int melDim = (int)value.Shape[2];
        int[] texts = Lengths(textLengths, batch, textDim, nameof(textLengths), "text tokens");
        int[] mels = Lengths(melLengths, batch, melDim, nameof(melLengths), "mel frames");

        // The whole batch is copied to host doubles, so the search runs on the CPU and carries no
        // gradient.
        double[] scores = value.ToArray();
        var path = new double[scores.Length];
        for (int n = 0; n < batch; n++)
        {
            int textLength = texts[n];
            int melLength = mels[n];
            // Every token needs at least one frame, or no monotonic path could visit every token.
            if (textLength > melLength)
            {
                throw new ArgumentException(
                    $"MAS requires at least one mel frame per text token, but batch element {n} has {textLength} tokens and {melLength} frames.",
                    nameof(textLengths));
            }

            // Each element's slab begins at n·textDim·melDim; positions past the valid lengths
            // stay zero in the path.
            Search(scores, path, n * textDim * melDim, melDim, textLength, melLength);
        }

        long[] shape = [batch, textDim, melDim];
        return Tensor.FromArray(path, shape, value.Dtype, value.Device);
    }

    // VITS's maximum_path_each. The forward pass folds each mel frame's path score into the
    // token dimension; the backward pass then walks the optimal predecessor chain from the
    // final frame down to the first, emitting one set bit per frame.
    private static void Search(double[] scores, double[] path, int offset, int melDim, int textLen, int melLen)
    {
        // The cost table is sized to the valid lengths only, so padding scores never enter the
        // search.
        var cost = new double[textLen * melLen];
        for (int t = 0; t < textLen; t++)
        {
            for (int f = 0; f < melLen; f++)
            {
                cost[(t * melLen) + f] = scores[offset + (t * melDim) + f];
            }
        }

        for (int f = 0; f < melLen; f++)
        {
            // The band keeps tokens reachable: frame f can be at most f tokens in, and at least
            // textLen−(melLen−f) so the rest still fit.
            int first = Math.Max(0, textLen + f - melLen);
            int last = Math.Min(textLen - 1, f);
            for (int t = last; t >= first; t--)
            {
                // Stay is impossible when t equals f, because each of the earlier f frames had to
                // advance by one token.
                double stay = t == f ? double.NegativeInfinity : cost[(t * melLen) + (f - 1)];
                double advance = t == 0
                    ? (f == 0 ? 0.0 : double.NegativeInfinity)
                    : cost[((t - 1) * melLen) + (f - 1)];
                cost[(t * melLen) + f] += Math.Max(stay, advance);
            }
        }

        // The backtrack starts at the last token on the last frame, so every path ends aligned to
        // both ends.
        int index = textLen - 1;
        for (int f = melLen - 1; f >= 0; f--)
        {
            path[offset + (index * melDim) + f] = 1.0;
            if (index == 0)
            {
                continue;
            }

            // Step back a token when the better-scoring predecessor sits one token earlier.
            // Ties stay put, which keeps longer durations over shorter ones.
            if (index == f || cost[((index - 1) * melLen) + (f - 1)] > cost[(index * melLen) + (f - 1)])
            {
                index--;
            }
        }
    }

    private static int[] Lengths(long[]? lengths, int batch, int limit, string parameterName, string unit)
    {
        var result = new int[batch];
        if (lengths is null)
        {
            Array.Fill(result, limit);
            return result;
        }

        if (lengths.Length != batch)
        {
            throw new ArgumentException(
                $"MAS expects one length per batch element: {batch} against {lengths.Length}.",
                parameterName);
        }

        for (int i = 0; i < batch; i++)
        {
            // Lengths must lie in 1 through the dimension; a zero length would leave Search with
            // an empty table.
            if (lengths[i] < 1 || lengths[i] > limit)
            {
                throw new ArgumentException($"Length {lengths[i]} is out of range for {limit} {unit}.", parameterName);
            }

            result[i] = (int)lengths[i];
        }

        return result;
    }
}
