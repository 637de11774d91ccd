/*
 * Checks CodecLanguageModel and ResidualCodecModel on a fixed two-row batch. Decoding frame by
 * frame must match the teacher-forced Forward, and a decode state must give the same result when
 * reused. The phoneme-and-duration overloads must agree with the text overloads. The models are
 * put in evaluation mode so that repeated calls can be compared.
 */
using Axiom.Core;

namespace Axiom.Audio.Tests;

public class CodecLanguageModelTests
{
    private const int Vocab = 11;
    private static readonly Tensor Speaker = Tensor.FromArray([0.3, -0.2, 0.5, 0.1, -0.4, 0.2], [2, 3], Dtype.Default);
    private static readonly Tensor Phonemes = Tensor.FromArray([1, 2, 3, 4, 5, 6], [2, 3], Dtype.Int64);
    /// <summary>
    /// The durations in each row sum to 3, and row 0 gives its second phoneme a duration of zero.
    /// </summary>
    private static readonly Tensor Durations = Tensor.FromArray([2, 0, 1, 1, 1, 1], [2, 3], Dtype.Int64);
    private static readonly Tensor Text = LengthRegulator.Expand(Phonemes, Durations);
    /// <summary>
    /// Every codec id lies in [0, Vocab); the largest is 10.
    /// </summary>
    private static readonly Tensor Codec = Tensor.FromArray([3, 7, 1, 9, 0, 4, 10, 2], [2, 4], Dtype.Int64);

    private static CodecLanguageModel Language()
    {
        var model = new CodecLanguageModel(Vocab, 7, 3, 8, 2, 2, 16, 0.1, 32);
        model.Eval();
        return model;
    }

    private static void Close(Tensor expected, Tensor actual)
    {
        Assert.Equal(expected.Shape, actual.Shape);
        // The shapes must match exactly, and each value must then lie within an absolute tolerance
        // of 1e-5.
        Assert.All(expected.ToArray().Zip(actual.ToArray()), pair => Assert.Equal(pair.First, pair.Second, 1e-5));
    }

    [Fact]
    public void DecodeStepsReproduceForwardRowByRow()
    {
        CodecLanguageModel model = Language();
        Tensor logits = model.Forward(Speaker, Text, Codec);
        Assert.Equal(new long[] { 2, 4, Vocab }, logits.Shape);

        CodecDecodeState state = model.StartDecode(Speaker, Text);
        // Each step feeds the true token of frame t together with the returned state, so its
        // logits must equal row t of Forward. The state must therefore carry everything the
        // earlier frames contributed.
        for (int t = 0; t < 4; t++)
        {
            (Tensor row, state) = model.DecodeStep(Codec.Select(1, t), state);
            Close(logits.Select(1, t), row);
        }
    }

    [Fact]
    public void DecodeStepLeavesItsStateAsItWas()
    {
        CodecLanguageModel model = Language();
        CodecDecodeState state = model.StartDecode(Speaker, Text);
        // Two calls on the same state must give the same logits, so a step may not change the
        // state it is given. The next state comes back as the second item of the tuple.
        Tensor first = model.DecodeStep(Codec.Select(1, 0), state).Logits;
        Close(first, model.DecodeStep(Codec.Select(1, 0), state).Logits);
    }

    [Fact]
    public void PhonemeOverloadsEqualTextOverloadsOnTheExpandedIds()
    {
        CodecLanguageModel model = Language();
        Close(model.Forward(Speaker, Text, Codec), model.Forward(Speaker, Phonemes, Durations, Codec));
        Tensor token = Codec.Select(1, 0);
        Close(
            model.DecodeStep(token, model.StartDecode(Speaker, Text)).Logits,
            model.DecodeStep(token, model.StartDecode(Speaker, Phonemes, Durations)).Logits);
    }

    [Fact]
    public void ResidualModelPredictsTheNextCodebookFromPhonemesAsFromText()
    {
        var model = new ResidualCodecModel(Vocab, 3, 7, 3, 8, 2, 1, 16, 0.1, 32);
        model.Eval();
        // The last axis of the coarse codes is 4, which matches the 4 rows of logits per batch
        // element; every id is below Vocab.
        Tensor coarse = Tensor.FromArray([3, 7, 1, 9, 0, 4, 10, 2, 5, 5, 6, 8, 1, 2, 3, 4], [2, 2, 4], Dtype.Int64);
        Tensor logits = model.Forward(Speaker, Text, coarse, 1);
        Assert.Equal(new long[] { 2, 4, Vocab }, logits.Shape);
        Close(logits, model.Forward(Speaker, Phonemes, Durations, coarse, 1));
    }

    [Fact]
    public void ResidualModelRejectsAStageItCannotPredict()
    {
        var model = new ResidualCodecModel(Vocab, 3, 7, 3, 8, 2, 1, 16, 0.1, 32);
        Tensor one = Tensor.Zeros([2, 1, 4], Dtype.Int64);
        // Assert.Throws matches the exact type. The first call must therefore throw the
        // out-of-range exception, and the second must throw a plain ArgumentException rather than
        // its subclass.
        Assert.Throws<ArgumentOutOfRangeException>(() => model.Forward(Speaker, Text, Tensor.Zeros([2, 3, 4], Dtype.Int64), 2));
        Assert.Throws<ArgumentException>(() => model.Forward(Speaker, Text, one, 1));
    }
}
