/*
 * Checks that EcapaTdnn maps a [batch, frames, features] batch to one embedding per clip. In eval
 * mode the same input must give identical output and a different input a different one. Inputs of
 * the wrong feature width or rank are rejected with a message naming the problem.
 */
using Axiom.Core;

namespace Axiom.Audio.Tests;

public class EcapaTdnnTests
{
    [Fact]
    public void EncodesEachClipToAStableEmbeddingOfItsOwn()
    {
        var encoder = new EcapaTdnn(80, embeddingDim: 12, channels: 32, attentionChannels: 8);
        Tensor clips = ModuleTests.Noise(2, 120, 80);
        // Squares clips element by element and adds 0.5, giving a second input with the same shape
        // but different values.
        Tensor other = clips.Mul(clips).Add(clips.FullLike(0.5));

        Assert.Equal(new long[] { 2, 12 }, encoder.Forward(clips).Shape);
        // The repeatability checks run only after Eval; the Forward before it is used for its
        // shape alone.
        encoder.Eval();
        double[] first = encoder.Forward(clips).ToArray();
        Assert.Equal(first, encoder.Forward(clips).ToArray());
        Assert.NotEqual(first, encoder.Forward(other).ToArray());
        // The two rows of one batch are different clips, so their embeddings differ too.
        Assert.NotEqual(first[..12], first[12..]);
    }

    [Fact]
    public void FeaturesOfAnotherWidthOrRankFail()
    {
        var encoder = new EcapaTdnn(80, embeddingDim: 12, channels: 32, attentionChannels: 8);

        // A width of 40 against the 80 the encoder was built for fails; so does a rank-2 input.
        Assert.Contains("80 features", Assert.Throws<ArgumentException>(() => encoder.Forward(Tensor.Zeros([2, 120, 40], Dtype.Default))).Message);
        Assert.Contains("rank-3", Assert.Throws<ArgumentException>(() => encoder.Forward(Tensor.Zeros([120, 80], Dtype.Default))).Message);
    }
}
