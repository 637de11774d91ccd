/*
 * Turns [T, N, C] log-probabilities into label sequences and computes CTC loss. Both decoders
 * validate through Emissions and Lengths. They copy the tensor into a flat double array indexed as
 * (t * batch + n) * classes + c, and decode each batch element on its own up to its length. Greedy
 * decoding takes the per-frame argmax, collapses repeats and drops blanks. Beam search keeps
 * prefixes keyed by their comma-joined labels, each with separate log scores for ending in blank
 * and ending in a label, and prunes to beamWidth after every frame. Loss checks lengths against
 * the batch and passes the reduction as a numeric code to the tensor CtcLoss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>CTC decoding of log-probability tensors.</summary>
public static class Ctc
{
    /// <summary>Greedy decodes one sequence per batch element, collapsing repeats and dropping blanks.</summary>
    public static IReadOnlyList<long[]> GreedyDecode(Tensor logProbs, long[]? inputLengths = null, int blank = 0)
    {
        var (time, batch, classes, data) = Emissions(logProbs, blank);
        var lengths = Lengths(inputLengths, batch, time);

        var results = new long[batch][];
        for (int n = 0; n < batch; n++)
        {
            var labels = new List<long>();
            // Starts at -1, which no class index can equal, so the first frame is never treated as
            // a repeat.
            long previous = -1;
            // A length of zero yields an empty label array.
            for (int t = 0; t < lengths[n]; t++)
            {
                long label = ArgMax(data, t, n, batch, classes);
                // Previous is updated on blanks too, so a blank splits repeats: argmaxes [1, 1, 0,
                // 1] give labels [1, 1].
                if (label != previous)
                {
                    if (label != blank)
                        labels.Add(label);
                    previous = label;
                }
            }
            results[n] = labels.ToArray();
        }
        return results;
    }

    /// <summary>Beam search (prefix decoding), keeping the `beamWidth` best hypotheses per timestep.</summary>
    public static IReadOnlyList<long[]> BeamSearchDecode(Tensor logProbs, int beamWidth,
        long[]? inputLengths = null, int blank = 0)
    {
        if (beamWidth < 1)
            throw new ArgumentException("Beam width must be positive.", nameof(beamWidth));

        var (time, batch, classes, data) = Emissions(logProbs, blank);
        var lengths = Lengths(inputLengths, batch, time);

        var results = new long[batch][];
        for (int n = 0; n < batch; n++)
            results[n] = BeamSearchSequence(data, n, batch, classes, lengths[n], beamWidth, blank);
        return results;
    }

    private static long[] BeamSearchSequence(double[] data, int n, int batch, int classes, int length,
        int beamWidth, int blank)
    {
        // The empty prefix starts with blank log-score 0 (probability 1) and non-blank score
        // -infinity.
        var beam = new Dictionary<string, BeamEntry>
        {
            [string.Empty] = new([], 0.0, double.NegativeInfinity),
        };
        for (int t = 0; t < length; t++)
        {
            var next = new Dictionary<string, BeamEntry>();
            foreach (var entry in beam.Values)
            {
                // Total log-probability of the prefix, whichever way it ends.
                double total = LogSumExp(entry.Pb, entry.Pnb);
                var sameBlank = Ensure(next, entry.Key, entry.Labels);
                // A blank frame keeps the prefix and makes it end in blank.
                sameBlank.Pb = LogSumExp(sameBlank.Pb, total + Score(data, t, n, batch, classes, blank));

                // An empty prefix uses -1, so no class counts as a repeat of it.
                long last = entry.Labels.Length == 0 ? -1 : entry.Labels[^1];
                for (int c = 0; c < classes; c++)
                {
                    if (c == blank) continue;
                    double score = Score(data, t, n, batch, classes, c);
                    // Repeating the last label from a non-blank ending collapses into the same
                    // prefix. From a blank ending it starts a new occurrence, so the label is
                    // appended again.
                    if (c == last)
                    {
                        var same = Ensure(next, entry.Key, entry.Labels);
                        same.Pnb = LogSumExp(same.Pnb, entry.Pnb + score);
                        var extended = Extend(next, entry.Labels, c);
                        extended.Pnb = LogSumExp(extended.Pnb, entry.Pb + score);
                    }
                    else
                    {
                        var extended = Extend(next, entry.Labels, c);
                        // A different label extends the prefix whichever way it ended.
                        extended.Pnb = LogSumExp(extended.Pnb, total + score);
                    }
                }
            }
            // Ranks by total log-probability and keeps at most beamWidth prefixes for the next
            // frame.
            beam = Prune(next, beamWidth);
        }
        // With length 0 the only entry is the empty prefix, which is what gets returned.
        return beam.Values.OrderByDescending(e => LogSumExp(e.Pb, e.Pnb)).First().Labels;
    }

    /// <summary>
    /// New entries start at -infinity (probability 0), so LogSumExp sums every path that reaches a
    /// prefix. Callers update the returned entry in place.
    /// </summary>
    private static BeamEntry Ensure(Dictionary<string, BeamEntry> beam, string key, long[] labels)
    {
        if (!beam.TryGetValue(key, out var entry))
        {
            entry = new BeamEntry(labels, double.NegativeInfinity, double.NegativeInfinity);
            beam[key] = entry;
        }
        return entry;
    }

    private static BeamEntry Extend(Dictionary<string, BeamEntry> beam, long[] labels, int label)
    {
        // Copies labels, so each prefix owns its array and the source entry is left unchanged.
        var extended = new long[labels.Length + 1];
        Array.Copy(labels, extended, labels.Length);
        extended[^1] = label;
        return Ensure(beam, Key(extended), extended);
    }

    private static Dictionary<string, BeamEntry> Prune(Dictionary<string, BeamEntry> beam, int beamWidth) =>
        beam.OrderByDescending(pair => LogSumExp(pair.Value.Pb, pair.Value.Pnb))
            .Take(beamWidth)
            .ToDictionary(pair => pair.Key, pair => pair.Value);

    private static (int Time, int Batch, int Classes, double[] Data) Emissions(Tensor logProbs, int blank)
    {
        ArgumentNullException.ThrowIfNull(logProbs);
        if (logProbs.Rank != 3)
            throw new ArgumentException($"CTC decoding expects 3-D log-probabilities [T, N, C], got rank {logProbs.Rank}.", nameof(logProbs));

        int time = (int)logProbs.Shape[0];
        int batch = (int)logProbs.Shape[1];
        int classes = (int)logProbs.Shape[2];
        if (blank < 0 || blank >= classes)
            throw new ArgumentException($"Blank index {blank} is out of range for {classes} classes.", nameof(blank));
        // ToArray flattens the data. The index math in ArgMax and Score assumes T, then N, then C
        // order.
        return (time, batch, classes, logProbs.ToArray());
    }

    private static int[] Lengths(long[]? inputLengths, int batch, int time)
    {
        var lengths = new int[batch];
        if (inputLengths is null)
        {
            // Without lengths, every element decodes all T frames.
            Array.Fill(lengths, time);
            return lengths;
        }
        if (inputLengths.Length != batch)
            throw new ArgumentException($"CTC decoding expects one length per batch element: {batch} against {inputLengths.Length}.", nameof(inputLengths));
        for (int n = 0; n < batch; n++)
        {
            // Each length must lie in [0, T]; a larger value would read past the element's frames.
            if (inputLengths[n] < 0 || inputLengths[n] > time)
                throw new ArgumentException(
                    $"Input length {inputLengths[n]} is out of range for {time} timesteps.",
                    nameof(inputLengths));
            lengths[n] = (int)inputLengths[n];
        }
        return lengths;
    }

    private static long ArgMax(double[] data, int t, int n, int batch, int classes)
    {
        int offset = (t * batch + n) * classes;
        long best = 0;
        double bestScore = data[offset];
        for (int c = 1; c < classes; c++)
        {
            double score = data[offset + c];
            // The strict comparison keeps the lowest index on ties.
            if (score > bestScore)
            {
                bestScore = score;
                best = c;
            }
        }
        return best;
    }

    private static double Score(double[] data, int t, int n, int batch, int classes, int c) =>
        data[(t * batch + n) * classes + c];

    private static double LogSumExp(double a, double b)
    {
        // Handles -infinity directly, since subtracting -infinity from -infinity gives NaN.
        if (double.IsNegativeInfinity(a)) return b;
        if (double.IsNegativeInfinity(b)) return a;
        double max = Math.Max(a, b);
        // Shifting by the max keeps Exp from overflowing. Example: a = b = log 0.5, so the result
        // is log 1 = 0.
        return max + Math.Log(Math.Exp(a - max) + Math.Exp(b - max));
    }

    /// <summary>
    /// Comma separators keep keys distinct: [1, 12] gives "1,12" and [11, 2] gives "11,2".
    /// </summary>
    private static string Key(long[] labels) => string.Join(',', labels);

    /// <summary>
    /// Pb and Pnb are log-scores for the prefix ending in a blank or in a label. They are mutable,
    /// so Ensure's shared entry gathers sums across beam entries.
    /// </summary>
    private sealed class BeamEntry
    {
        public BeamEntry(long[] labels, double pb, double pnb)
        {
            Labels = labels;
            Key = Ctc.Key(labels);
            Pb = pb;
            Pnb = pnb;
        }

        public long[] Labels { get; }
        public string Key { get; }
        public double Pb { get; set; }
        public double Pnb { get; set; }
    }

    /// <summary>CTC loss over `[T, N, C]` log-probabilities. Trainable end-to-end.</summary>
    /// <param name="logProbs">Log-probabilities, shape `[T, N, C]`.</param>
    /// <param name="targets">Concatenated label sequences, shape `[ΣL]`.</param>
    /// <param name="inputLengths">Valid length of each input sequence.</param>
    /// <param name="targetLengths">Length of each label sequence.</param>
    /// <param name="blank">Index of the blank class.</param>
    public static Tensor Loss(Tensor logProbs, Tensor targets, long[] inputLengths, long[] targetLengths,
        int blank = 0, Reduction reduction = Reduction.Mean, bool zeroInfinity = false)
    {
        ArgumentNullException.ThrowIfNull(logProbs);
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(inputLengths);
        ArgumentNullException.ThrowIfNull(targetLengths);
        if (logProbs.Rank != 3)
            throw new ArgumentException($"CTC loss expects 3-D log-probabilities [T, N, C], got rank {logProbs.Rank}.", nameof(logProbs));
        long batch = logProbs.Shape[1];
        // Needs exactly one input length and one target length per batch column of logProbs.
        if (inputLengths.Length != batch || targetLengths.Length != batch)
            throw new ArgumentException(
                $"CTC loss length mismatch: batch {batch} against {inputLengths.Length} input and {targetLengths.Length} target lengths.",
                nameof(inputLengths));
        return logProbs.CtcLoss(targets, inputLengths, targetLengths, blank,
            ReductionCode(reduction), zeroInfinity);
    }

    /// <summary>
    /// Maps the enum to the numeric codes CtcLoss takes: None 0, Mean 1, Sum 2.
    /// </summary>
    private static long ReductionCode(Reduction reduction) => reduction switch
    {
        Reduction.None => 0,
        Reduction.Mean => 1,
        Reduction.Sum => 2,
        _ => throw new ArgumentOutOfRangeException(nameof(reduction), reduction, "Unknown reduction mode."),
    };
}
