/*
 * Tests NeuralAudioCodec end to end and then its parts: the residual vector quantizer and the
 * causal and transposed 1-D convolutions. The codec test runs Encode, Decode and ForwardWithLoss
 * together. It compares eval-mode outputs before and after one training pass. The quantizer tests
 * read codebooks back through Dequantize to check nearest-code choice, the commitment loss, and
 * codebook updates that occur only in training.
 */
using Axiom.Audio;
using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio.Tests;

public class NeuralAudioCodecTests
{
    /// <summary>
    /// Values are uniform in [-0.5, 0.5), drawn from the caller's generator so that each call site
    /// controls its own sequence.
    /// </summary>
    private static Tensor Random(Random rng, params long[] shape) =>
        Tensor.FromArray(Enumerable.Range(0, (int)new Shape(shape).Elements).Select(_ => rng.NextDouble() - 0.5).ToArray(), shape, Dtype.Default);

    /// <summary>
    /// d is the latent width, q the number of stages and k the codes per stage; the later
    /// arithmetic uses 0.99 as the decay, 0.25 as the loss weight and 1.0 as the usage below which
    /// a code is re-seeded.
    /// </summary>
    private static ResidualVectorQuantizer Quantizer(int q, int k, int d) =>
        new(d, q, k, 0.99, 0.25, 1e-5, 1.0, Dtype.Default);

    // The codebook of a one-stage quantizer, read through Dequantize: row k is code k.
    private static double[][] Codebook(ResidualVectorQuantizer rvq, int k, int d) =>
        rvq.Dequantize(Tensor.FromArray(Enumerable.Range(0, k).Select(i => (double)i).ToArray(), [1, k, 1], Dtype.Int64))
            .ToArray().Chunk(d).ToArray();

    /// <summary>
    /// Squared Euclidean distance; the comparisons only rank codes, so no square root is needed.
    /// </summary>
    private static double Distance(double[] a, double[] b) => a.Select((v, i) => (v - b[i]) * (v - b[i])).Sum();

    [Fact]
    public void CodecEncodesDecodesAndReconstructs()
    {
        // Strides 2 and 4 downsample by 8, so 1000 samples give 125 frames, each with 2 stage
        // codes in [0, 16).
        var codec = new NeuralAudioCodec(baseChannels: 4, strides: [2, 4], latentDim: 8, numQuantizers: 2, codebookSize: 16);
        var x = Random(new Random(1), 2, 1, 1000);
        Tensor codes = codec.Encode(x);
        Assert.Equal(new long[] { 2, 125, 2 }, codes.Shape);
        Assert.All(codes.ToArray(), c => Assert.InRange(c, 0, 15));
        // Decoding 125 frames upsamples by 8, back to 1000 samples.
        Assert.Equal(new long[] { 2, 1, 1000 }, codec.Decode(codes).Shape);
        // 997 is not a multiple of 8, yet the reconstruction comes back at exactly 997 samples.
        var output = codec.ForwardWithLoss(Random(new Random(2), 2, 1, 997));
        Assert.Equal(new long[] { 2, 1, 997 }, output.Reconstruction.Shape);
        Assert.True(double.IsFinite(output.CommitmentLoss.ToArray()[0]) && output.CommitmentLoss.ToArray()[0] >= 0);
        Assert.Equal(x.Shape, codec.OutputShape(x.Shape));

        // In eval mode, ForwardWithLoss, Forward and Decode(Encode) must agree, and the same codes
        // must decode the same way before and after those calls.
        codec.Eval();
        double[] before = codec.Decode(codes).ToArray();
        Assert.Equal(codec.ForwardWithLoss(x).Reconstruction.ToArray(), codec.Decode(codec.Encode(x)).ToArray());
        Assert.Equal(codec.Forward(x).ToArray(), codec.ForwardWithLoss(x).Reconstruction.ToArray());
        Assert.Equal(before, codec.Decode(codes).ToArray());
        codec.Train();
        codec.ForwardWithLoss(x);
        // One training pass changes what the same codes decode to, so training moved the
        // codebooks.
        Assert.NotEqual(before, codec.Decode(codes).ToArray());

        // A stride of 1 is rejected when the codec is built; a 2-channel input is rejected by
        // Encode.
        Assert.Throws<ArgumentException>(() => new NeuralAudioCodec(strides: [1, 4]));
        Assert.Throws<ArgumentException>(() => codec.Encode(Tensor.Zeros([2, 2, 100], Dtype.Default)));
        var full = new NeuralAudioCodec();
        Tensor fullCodes = full.Encode(Tensor.Zeros([2, 1, 1000], Dtype.Default));
        // The defaults turn 1000 samples into 4 frames of 8 stage codes; Decode alone then returns
        // 4 × 320 = 1280 samples, not the 1000 that went in.
        Assert.Equal(new long[] { 2, 4, 8 }, fullCodes.Shape);
        Assert.Equal(new long[] { 2, 1, 1280 }, full.Decode(fullCodes).Shape);
    }

    [Fact]
    public void EachStagePicksTheNearestCodeToTheResidualTheStagesBeforeLeft()
    {
        var rng = new Random(3);
        var one = Quantizer(1, 6, 3);
        one.Eval();
        double[][] book = Codebook(one, 6, 3);
        Tensor x = Random(rng, 1, 5, 3);
        double[] xs = x.ToArray();
        var result = one.ForwardWithLoss(x);
        double[] codes = result.Codes.ToArray();
        double error = 0;
        for (int t = 0; t < 5; t++)
        {
            double[] row = xs[(t * 3)..((t * 3) + 3)];
            double chosen = Distance(book[(int)codes[t]], row);
            // The chosen code may be no farther from the row than any code in the book, with 1e-6
            // allowed for rounding.
            Assert.All(book, code => Assert.True(chosen <= Distance(code, row) + 1e-6));
            error += chosen;
        }

        // The loss is 0.25 times the mean squared distance over all 5 × 3 = 15 latent values.
        Assert.Equal(0.25 * error / 15, result.Loss.ToArray()[0], 5);

        // Dequantize gives c1[a] + c2[b]: stage two is nearest among the sums with stage one's code a.
        var two = Quantizer(2, 4, 3);
        two.Eval();
        var both = two.ForwardWithLoss(x);
        double[] pairs = both.Codes.ToArray();
        // Quantized must equal the sum that Dequantize rebuilds from the codes.
        Assert.Equal(both.Quantized.ToArray(), two.Dequantize(both.Codes).ToArray());
        for (int t = 0; t < 5; t++)
        {
            double[] row = xs[(t * 3)..((t * 3) + 3)];
            // Builds one frame holding stage one's chosen code and stage-two code b, and decodes
            // it.
            double[] Sum(double b) => two.Dequantize(Tensor.FromArray([pairs[2 * t], b], [1, 1, 2], Dtype.Int64)).ToArray();
            double chosen = Distance(Sum(pairs[(2 * t) + 1]), row);
            // With stage one held, no other stage-two code b may give a sum closer to the row.
            Assert.All(Enumerable.Range(0, 4), b => Assert.True(chosen <= Distance(Sum(b), row) + 1e-6));
        }
    }

    [Fact]
    public void TrainingMovesTheUsedCodeAndReseedsDeadOnesButInferenceMovesNothing()
    {
        var rvq = Quantizer(1, 4, 2);
        var far = Tensor.Full([1, 3, 2], 5, Dtype.Default);
        double[][] start = Codebook(rvq, 4, 2);
        rvq.Eval();
        // In eval mode a pass over far inputs leaves all 4 codes unchanged.
        rvq.ForwardWithLoss(far);
        Assert.Equal(start, Codebook(rvq, 4, 2));

        rvq.Train();
        // All three frames are (5, 5), so they share one code, and the first frame's code stands
        // for all of them.
        int used = (int)rvq.ForwardWithLoss(far).Codes.ToArray()[0];
        double[][] after = Codebook(rvq, 4, 2);
        // Its size becomes 0.99 + 0.01 * 3 uses and its sum 0.99 * code + 0.01 * 3 * 5.
        for (int d = 0; d < 2; d++)
        {
            // The new code is sum / size; for example, a start value of 0.1 becomes (0.099 + 0.15)
            // / 1.02 ≈ 0.2441.
            Assert.Equal(((0.99 * start[used][d]) + (0.03 * 5)) / 1.02, after[used][d], 4);
        }

        // The unused codes fall to 0.99 < 1 and are re-seeded from the batch, all rows (5, 5).
        Assert.All(Enumerable.Range(0, 4).Where(k => k != used), k => Assert.Equal(new double[] { 5, 5 }, after[k]));
    }

    [Fact]
    public void QuantizerRejectsWrongLatentsAndCodes()
    {
        var rvq = Quantizer(2, 4, 3);
        // A latent width of 2 against 3 fails, codes with 3 stage entries against 2 stages fail,
        // and code 4 in a 4-code book is out of range.
        Assert.Throws<ArgumentException>(() => rvq.Quantize(Tensor.Zeros([1, 5, 2], Dtype.Default)));
        Assert.Throws<ArgumentException>(() => rvq.Dequantize(Tensor.Zeros([1, 5, 3], Dtype.Int64)));
        Assert.Throws<ArgumentOutOfRangeException>(() => rvq.Dequantize(Tensor.Full([1, 5, 2], 4, Dtype.Int64)));
    }

    [Fact]
    public void CausalConvolutionKeepsTheLengthAndIgnoresTheFuture()
    {
        // Kernel 3 with dilation 2 spans the current step and 4 steps back.
        var conv = new CausalConv1d(2, 3, 3, Dtype.Float64, dilation: 2);
        var rng = new Random(4);
        double[] x = Enumerable.Range(0, 20).Select(_ => rng.NextDouble()).ToArray();
        // Each 10-sample channel gets +1 from index 6 on, at indices 6-9 and 16-19 of the flat
        // array.
        double[] changed = x.Select((v, i) => i % 10 >= 6 ? v + 1 : v).ToArray();
        Tensor a = conv.Forward(Tensor.FromArray(x, [1, 2, 10], Dtype.Float64));
        Tensor b = conv.Forward(Tensor.FromArray(changed, [1, 2, 10], Dtype.Float64));
        Assert.Equal(new long[] { 1, 3, 10 }, a.Shape);
        Assert.Equal(a.Shape, conv.OutputShape(new Shape(1, 2, 10)));
        for (int c = 0; c < 3; c++)
        {
            // Outputs before step 6 see only unchanged inputs and must match exactly; from step 6
            // on they must differ.
            Assert.Equal(a.Narrow(1, c, 1).Narrow(2, 0, 6).ToArray(), b.Narrow(1, c, 1).Narrow(2, 0, 6).ToArray());
            Assert.NotEqual(a.Narrow(1, c, 1).Narrow(2, 6, 4).ToArray(), b.Narrow(1, c, 1).Narrow(2, 6, 4).ToArray());
        }
    }

    [Fact]
    public void TransposedConvolutionLengthFollowsTheFormula()
    {
        var up = new ConvTranspose1d(2, 3, 5, Dtype.Default, stride: 3, padding: 1, outputPadding: 2);
        // (4 - 1) * 3 - 2 * 1 + 5 + 2 = 14.
        Assert.Equal(new long[] { 1, 3, 14 }, up.Forward(Tensor.Zeros([1, 2, 4], Dtype.Default)).Shape);
        Assert.Equal(new long[] { 1, 3, 14 }, up.OutputShape(new Shape(1, 2, 4)));
        // A 3-channel shape against the 2 input channels the layer was built for is rejected by
        // OutputShape alone.
        Assert.Throws<ArgumentException>(() => up.OutputShape(new Shape(1, 3, 4)));
    }
}
