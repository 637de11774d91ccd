using Axiom.Audio;
using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio.Tests;

public class CtcTests
{
    // Frames of [T=6, N=1, C=3] whose best classes are blank, 1, 1, blank, 1, 2.
    private static readonly Tensor Emissions = Tensor.FromArray(
        [0, -9, -9, -9, 0, -9, -9, 0, -9, 0, -9, -9, -9, 0, -9, -9, -9, 0], [6, 1, 3], Dtype.Default);

    [Fact]
    public void GreedyDecodingCollapsesRepeatsDropsBlanksAndHonoursLengths()
    {
        Assert.Equal(new long[] { 1, 1, 2 }, Ctc.GreedyDecode(Emissions)[0]);
        Assert.Equal(new long[] { 1 }, Ctc.GreedyDecode(Emissions, [3])[0]);
        Assert.Throws<ArgumentException>(() => Ctc.GreedyDecode(Emissions, blank: 3));
        Assert.Throws<ArgumentException>(() => Ctc.GreedyDecode(Emissions, [3, 3]));
    }

    [Fact]
    public void BeamSearchFindsTheMostLikelyLabelling()
    {
        Assert.Equal(new long[] { 1, 1, 2 }, Ctc.BeamSearchDecode(Emissions, 4)[0]);
        // Two frames that each favour blank slightly: the single label 1 has three paths whose
        // summed probability beats the one all-blank path, which greedy decoding picks.
        double blank = Math.Log(0.55);
        double one = Math.Log(0.45);
        var close = Tensor.FromArray([blank, one, blank, one], [2, 1, 2], Dtype.Float64);
        Assert.Empty(Ctc.GreedyDecode(close)[0]);
        Assert.Equal(new long[] { 1 }, Ctc.BeamSearchDecode(close, 2)[0]);
        Assert.Throws<ArgumentException>(() => Ctc.BeamSearchDecode(close, 0));
    }

    [Fact]
    public void LossSumsEveryAlignmentAndReducesByTargetLength()
    {
        double half = Math.Log(0.5);
        var uniform = Tensor.FromArray([half, half, half, half], [2, 1, 2], Dtype.Float64);
        Tensor target = Tensor.FromArray([1.0], [1], Dtype.Int64);

        // Three paths (1·, ·1, 11) of probability 1/4 each.
        Assert.Equal(-Math.Log(0.75), Ctc.Loss(uniform, target, [2], [1]).ToArray()[0], 9);

        var pair = Tensor.FromArray(Enumerable.Repeat(half, 8).ToArray(), [2, 2, 2], Dtype.Float64);
        Tensor targets = Tensor.FromArray([1.0, 1.0], [2], Dtype.Int64);
        double[] none = Ctc.Loss(pair, targets, [2, 2], [1, 1], reduction: Reduction.None).ToArray();
        Assert.Equal(2, none.Length);
        Assert.Equal(none.Sum(), Ctc.Loss(pair, targets, [2, 2], [1, 1], reduction: Reduction.Sum).ToArray()[0], 9);
        // Mean divides each loss by its target length before averaging over the batch.
        Tensor mixed = Tensor.FromArray([1.0, 0.0], [2], Dtype.Int64);
        double[] each = Ctc.Loss(pair, mixed, [2, 2], [1, 1], reduction: Reduction.None).ToArray();
        Assert.Equal((each[0] + each[1]) / 2, Ctc.Loss(pair, mixed, [2, 2], [1, 1]).ToArray()[0], 9);
        Tensor two = Tensor.FromArray([1.0, 0.0, 1.0], [3], Dtype.Int64);
        double[] lengths = Ctc.Loss(pair, two, [2, 2], [1, 2], reduction: Reduction.None).ToArray();
        Assert.Equal((lengths[0] + (lengths[1] / 2)) / 2, Ctc.Loss(pair, two, [2, 2], [1, 2]).ToArray()[0], 9);
    }

    [Fact]
    public void AnImpossibleAlignmentIsInfiniteUnlessZeroed()
    {
        double half = Math.Log(0.5);
        var uniform = Tensor.FromArray([half, half, half, half], [2, 1, 2], Dtype.Float64);
        // "1 1" needs a blank between the repeats: three frames, and only two are given.
        Tensor repeat = Tensor.FromArray([1.0, 1.0], [2], Dtype.Int64);

        Assert.True(double.IsPositiveInfinity(Ctc.Loss(uniform, repeat, [2], [2]).ToArray()[0]));
        Assert.Equal(0, Ctc.Loss(uniform, repeat, [2], [2], zeroInfinity: true).ToArray()[0]);
        Assert.Throws<ArgumentException>(() => Ctc.Loss(uniform, repeat, [2, 2], [2]));
    }
}
