/*
 * Tests a zero-shot synthesizer assembled from small speaker, language, residual and codec models,
 * checking waveform shapes, repeatable output and rejection of mismatched inputs. Each test builds
 * its own synthesizer through Small and disposes it with using.
 */
using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio.Tests;

public class ZeroShotSynthesizerTests
{
    /// <summary>
    /// Every model is put in evaluation mode before being wrapped; quantizers defaults to 2, while
    /// 3 makes the constructor throw.
    /// </summary>
    internal static ZeroShotSynthesizer Small(int quantizers = 2)
    {
        var speaker = new EcapaTdnn(80, embeddingDim: 16, channels: 32, attentionChannels: 8);
        var language = new CodecLanguageModel(16, 10, 16, 16, 2, 1, 32);
        var residual = new ResidualCodecModel(16, 2, 10, 16, 16, 2, 1, 32);
        var codec = new NeuralAudioCodec(baseChannels: 4, strides: [2, 4], latentDim: 8, numQuantizers: quantizers, codebookSize: 16);
        foreach (Module model in new Module[] { speaker, language, residual, codec })
        {
            model.Eval();
        }

        return new ZeroShotSynthesizer(speaker, language, residual, codec);
    }

    [Fact]
    public void SynthesizesTheRequestedFramesTheSameWayTwice()
    {
        using ZeroShotSynthesizer synthesizer = Small();
        Tensor features = ModuleTests.Noise(1, 60, 80);
        Tensor text = Tensor.FromArray([1, 2, 3, 4, 5], [1, 5], Dtype.Int64);

        Tensor waveform = synthesizer.Synthesize(features, text, frames: 6);

        // Output is batch 1, one channel, and 6 frames of FrameSamples each.
        Assert.Equal(new long[] { 1, 1, 6 * synthesizer.FrameSamples }, waveform.Shape);
        // A second call with the same inputs must yield identical samples.
        Assert.Equal(waveform.ToArray(), synthesizer.Synthesize(features, text, frames: 6).ToArray());
        Tensor pair = Tensor.FromArray([1, 2, 3, 4, 5, 5, 4, 3, 2, 1], [2, 5], Dtype.Int64);
        // Two feature sets with two text rows give a leading batch dimension of 2.
        Assert.Equal(new long[] { 2, 1, 6 * synthesizer.FrameSamples }, synthesizer.Synthesize(ModuleTests.Noise(2, 60, 80), pair, 6).Shape);
    }

    [Fact]
    public void PhonemesGenerateAsManyFramesAsTheirDurationsAddUpTo()
    {
        using ZeroShotSynthesizer synthesizer = Small();
        Tensor phonemes = Tensor.FromArray([1, 2, 3], [1, 3], Dtype.Int64);
        // Durations add up to 2 + 1 + 4 = 7 frames, hence the expected 7 * FrameSamples length.
        Tensor durations = Tensor.FromArray([2, 1, 4], [1, 3], Dtype.Int64);

        Tensor waveform = synthesizer.Synthesize(ModuleTests.Noise(1, 60, 80), phonemes, durations);

        Assert.Equal(new long[] { 1, 1, 7 * synthesizer.FrameSamples }, waveform.Shape);
    }

    [Fact]
    public void MismatchedModelsAndTextFail()
    {
        Assert.Throws<ArgumentException>(() => Small(quantizers: 3));
        using ZeroShotSynthesizer synthesizer = Small();
        Tensor features = ModuleTests.Noise(1, 60, 80);
        // Text with shape [2] is rejected.
        Assert.Throws<ArgumentException>(() => synthesizer.Synthesize(features, Tensor.FromArray([1, 2], [2], Dtype.Int64), 3));
        // Two text rows against a single feature batch are rejected.
        Assert.Throws<ArgumentException>(() => synthesizer.Synthesize(features, Tensor.FromArray([1, 2, 3, 4], [2, 2], Dtype.Int64), 3));
    }
}
