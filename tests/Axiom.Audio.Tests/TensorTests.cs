/*
 * Tests Tensor basics: rounding to the dtype on creation, broadcasting arithmetic and batched
 * matmul, layout and reduction operations, STFT options, grouped and dilated 1-D convolution, and
 * average pooling that counts padding. Expected values are written out by hand, so each assertion
 * is also a worked example of its operation.
 */
using Axiom.Core;

namespace Axiom.Audio.Tests;

public class TensorTests
{
    [Fact]
    public void ValuesAreRoundedToTheDtypeWhenMade()
    {
        // Int64 truncates toward zero: 2.7 becomes 2 and -2.7 becomes -2.
        Assert.Equal(new double[] { 2, -2 }, Tensor.FromArray([2.7, -2.7], [2], Dtype.Int64).ToArray());
        Assert.Equal((double)(float)0.1, Tensor.FromArray([0.1], [1], Dtype.Float32).ToArray()[0]);
        Assert.Equal((double)(Half)0.1, Tensor.FromArray([0.1], [1], Dtype.Float16).ToArray()[0]);
        // BFloat16 rounds 0.1 to 1.6015625 · 2⁻⁴ = 0.10009765625.
        Assert.Equal(0.10009765625, Tensor.FromArray([0.1], [1], Dtype.BFloat16).ToArray()[0]);
    }

    [Fact]
    public void ArithmeticBroadcastsAndBatchedMatmulStretchesTheMatrix()
    {
        var column = Tensor.FromArray([1, 2], [2, 1], Dtype.Default);
        var row = Tensor.FromArray([10, 20, 30], [3], Dtype.Default);
        // [2, 1] plus [3] broadcasts to [2, 3]: each row is its column value plus 10, 20 and 30.
        Tensor sum = column.Add(row);
        Assert.Equal(new long[] { 2, 3 }, sum.Shape);
        Assert.Equal(new double[] { 11, 21, 31, 12, 22, 32 }, sum.ToArray());
        // Sizes 3 and 2 cannot broadcast, so Add throws.
        Assert.Throws<ArgumentException>(() => row.Add(Tensor.Zeros([2], Dtype.Default)));

        var matrix = Tensor.FromArray([1, 2, 3, 4], [2, 2], Dtype.Default);
        var stack = Tensor.FromArray([1, 0, 0, 1, 2, 0, 0, 2], [2, 2, 2], Dtype.Default);
        // The [2, 2] matrix is multiplied by each stacked matrix, the identity and twice the
        // identity, giving the matrix and then its double.
        Assert.Equal(new double[] { 1, 2, 3, 4, 2, 4, 6, 8 }, matrix.Matmul(stack).ToArray());
        // Inner sizes 2 and 3 differ, so Matmul throws.
        Assert.Throws<ArgumentException>(() => matrix.Matmul(Tensor.Zeros([3, 2], Dtype.Default)));
    }

    [Fact]
    public void LayoutOpsMoveValuesAsTheirAxesSay()
    {
        var x = Tensor.FromArray([1, 2, 3, 4, 5, 6], [2, 3], Dtype.Default);
        Assert.Equal(new double[] { 1, 4, 2, 5, 3, 6 }, x.Transpose(0, 1).ToArray());
        Assert.Equal(new double[] { 2, 3, 5, 6 }, x.Narrow(1, 1, 2).ToArray());
        Assert.Equal(new double[] { 4, 5, 6 }, x.Select(0, 1).ToArray());
        Assert.Equal(new long[] { 3, 2 }, x.Reshape(-1, 2).Shape);
        // Concatenating along axis 1 gives rows 1 2 3 7 8 9 and 4 5 6 10 11 12; Reshape(4, 3) then
        // splits them in order.
        Assert.Equal(new double[] { 1, 2, 3, 7, 8, 9, 4, 5, 6, 10, 11, 12 }, Tensor.Cat([x, x.Add(x.FullLike(6))], 1).Reshape(4, 3).ToArray());
        // Values rise along each row, so the argmax is index 2 in both.
        Assert.Equal(new double[] { 2, 2 }, x.Argmax(1).ToArray());
        Assert.Equal(new double[] { 2.5, 3.5, 4.5 }, x.Mean(0, false).ToArray());
        Assert.Equal(new double[] { 6, 15 }, x.Sum(-1).ToArray());
    }

    [Fact]
    public void StftHonoursCenterOnesidedAndNormalized()
    {
        var impulse = Tensor.FromArray([1, 0, 0, 0, 0, 0, 0, 0], [8], Dtype.Float64);
        // No centring: 1 + (8 - 4) / 2 = 3 frames, 3 one-sided bins, real and imaginary last.
        Assert.Equal(new long[] { 3, 3, 2 }, impulse.Stft(4, 2, 4, null, false, true, false).Shape);
        // Centring and a two-sided spectrum give 1 + 8 / 2 = 5 frames and all 4 bins.
        Assert.Equal(new long[] { 4, 5, 2 }, impulse.Stft(4, 2, 4, null, true, false, false).Shape);
        // The impulse's first frame is flat across bins: 1, or 1/sqrt(4) normalised.
        double[] plain = impulse.Stft(4, 2, 4, null, false, true, false).ToArray();
        double[] normalised = impulse.Stft(4, 2, 4, null, false, true, true).ToArray();
        // The layout is [bin, frame, real/imag], so offsets 0, 6 and 12 are the real parts of
        // frame 0 in bins 0, 1 and 2.
        Assert.Equal(new double[] { 1, 1, 1 }, new[] { plain[0], plain[6], plain[12] });
        Assert.Equal(0.5, normalised[6], 12);
    }

    [Fact]
    public void Conv1dAppliesStridePaddingDilationAndGroups()
    {
        var x = Tensor.FromArray([1, 2, 3, 4, 5, 10, 20, 30, 40, 50], [1, 2, 5], Dtype.Float64);
        var sum = Tensor.FromArray([1, 1, 1, 1], [2, 1, 2], Dtype.Float64);

        // Grouped: each channel sums its own taps two apart, with one zero of padding each side.
        Tensor grouped = x.Conv1d(sum, Tensor.FromArray([0, 100], [2], Dtype.Float64), [2], [1], [2], 2);
        // Channel 0 is padded to 0 1 2 3 4 5 0 and read with stride 2: 0 + 2, 2 + 4, 4 + 0 = 2, 6,
        // 4. Channel 1 does the same on 10 to 50 and adds its bias of 100.
        Assert.Equal(new double[] { 2, 6, 4, 120, 160, 140 }, grouped.ToArray());
        Tensor full = x.Conv1d(Tensor.FromArray([1, 1], [1, 2, 1], Dtype.Float64), null, [1], [0], [1], 1);
        // One output channel with weight 1 on both inputs adds them at each step: 1 + 10 = 11, and
        // so on.
        Assert.Equal(new double[] { 11, 22, 33, 44, 55 }, full.ToArray());
    }

    [Fact]
    public void AvgPoolCountsPaddingInTheDivisor()
    {
        var x = Tensor.FromArray([4, 8, 12, 16], [1, 1, 1, 4], Dtype.Float64);
        // Windows over 0 4 8 12 | 8 12 16 0, each divided by all four positions.
        Assert.Equal(new double[] { 6, 9 }, x.AvgPool2d([1, 4], [1, 2], [0, 1]).ToArray());
    }
}
