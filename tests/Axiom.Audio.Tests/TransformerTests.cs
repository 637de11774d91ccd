/*
 * Tests sequence pieces. LengthRegulator.Expand repeats ids by their durations, and CausalDecoder
 * under a causal mask keeps earlier outputs independent of later inputs. Step returns new caches
 * without altering the ones passed in. PositionalEncoding refuses positions past its length.
 */
using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio.Tests;

public class TransformerTests
{
    /// <summary>
    /// Groups values four at a time into one sequence of model width 4, so 12 values make 3
    /// positions.
    /// </summary>
    private static Tensor Sequence(params double[] values) => Tensor.FromArray(values, [1, values.Length / 4, 4], Dtype.Default);

    [Fact]
    public void ExpandRepeatsEachIdByItsDurationAndPadsShortRowsWithZero()
    {
        Tensor phonemes = Tensor.FromArray([1, 2, 3, 4, 5, 6], [2, 3], Dtype.Int64);
        Tensor ids = LengthRegulator.Expand(phonemes, Tensor.FromArray([2, 0, 2, 1, 1, 1], [2, 3], Dtype.Int64));
        Assert.Equal(Dtype.Int64, ids.Dtype);
        Assert.Equal(new long[] { 2, 4 }, ids.Shape);
        // Row 0 repeats 1 twice, drops 2 and repeats 3 twice, giving 1 1 3 3; row 1 gives 4 5 6
        // and is padded with a 0 to the longer row's length of 4.
        Assert.Equal(new double[] { 1, 1, 3, 3, 4, 5, 6, 0 }, ids.ToArray());
    }

    [Fact]
    public void ExpandRejectsMismatchedShapesAndNegativeDurations()
    {
        Tensor phonemes = Tensor.Zeros([2, 3], Dtype.Int64);
        Assert.Throws<ArgumentException>(() => LengthRegulator.Expand(Tensor.Zeros([3], Dtype.Int64), Tensor.Zeros([3], Dtype.Int64)));
        // Durations must match the phonemes' [2, 3] shape, so [1, 3] is rejected.
        Assert.Throws<ArgumentException>(() => LengthRegulator.Expand(phonemes, Tensor.Zeros([1, 3], Dtype.Int64)));
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            LengthRegulator.Expand(phonemes, Tensor.FromArray([1, -1, 1, 1, 1, 1], [2, 3], Dtype.Int64)));
    }

    [Fact]
    public void ALaterInputDoesNotChangeEarlierDecoderOutputs()
    {
        var decoder = new CausalDecoder(2, 4, 2, 8, 0.1, Dtype.Default, null);
        decoder.Eval();
        using Tensor mask = Attention.CausalMask(3, Dtype.Default, null);
        double[] a = decoder.Forward(Sequence(1, 0, 0, 1, 0, 2, 1, 0, 3, 3, 3, 3), mask).ToArray();
        double[] b = decoder.Forward(Sequence(1, 0, 0, 1, 0, 2, 1, 0, -5, 1, 0, 2), mask).ToArray();
        // Only the third position's input differs, so the first two positions, 8 values, must
        // match and the last 4 must not.
        Assert.Equal(a[..8], b[..8]);
        Assert.NotEqual(a[8..], b[8..]);
    }

    [Fact]
    public void StepLeavesTheGivenCachesAsTheyWere()
    {
        var decoder = new CausalDecoder(2, 4, 2, 8, 0.1, Dtype.Default, null);
        decoder.Eval();
        AttentionCache?[] caches = decoder.Step(Sequence(1, 0, 0, 1), new AttentionCache?[2]).Caches;
        // Copies the cache references so they can be compared after the next Step.
        AttentionCache?[] kept = [.. caches];
        (Tensor first, AttentionCache?[] next) = decoder.Step(Sequence(0, 2, 1, 0), caches);
        Assert.NotSame(caches, next);
        Assert.Equal(kept, caches);
        // Stepping again from the same caches must reproduce the output, so the earlier Step left
        // them usable as they were.
        Assert.Equal(first.ToArray(), decoder.Step(Sequence(0, 2, 1, 0), caches).Output.ToArray());
    }

    [Fact]
    public void EncodingPastTheLastPositionFails()
    {
        var encoding = new PositionalEncoding(4, 3, 0, Dtype.Default, null);
        // Two positions with a second argument of 2 reach past the 3 positions the encoding was
        // built with.
        Assert.Throws<ArgumentOutOfRangeException>(() => encoding.EncodeInput(Sequence(1, 0, 0, 1, 0, 2, 1, 0), 2));
    }
}
