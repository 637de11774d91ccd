using Axiom.Core;
using Axiom.Memory;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>
/// The voice-cloning path: wires the four pretrained subsystems into
/// text-to-waveform synthesis with zero fine-tuning on the target speaker.
///
/// <code>
/// reference speech ──► EcapaTdnn ──► speakerEmbedding ──┐
///                                                       ▼
/// text / phonemes ───────────────────────► CodecLanguageModel (autoregressive codebook)
///                                                       │
///                                            ResidualCodecModel (×NumStages, refines)
///                                                       │
///                                          NeuralAudioCodec.Decode ──► waveform
/// </code>
///
/// This type is only the composition: it owns no architecture and no math, so swapping any
/// stage for another implementation of the same contract changes the system's behavior
/// without touching anything here.
/// </summary>
public sealed class ZeroShotSynthesizer : IDisposable
{
    private readonly EcapaTdnn speaker;
    private readonly CodecLanguageModel autoregressive;
    private readonly ResidualCodecModel residual;
    private readonly NeuralAudioCodec codec;

    /// <summary>
    /// Wraps already-loaded, already-bound subsystems.
    /// </summary>
    /// <remarks>
    /// The caller owns these models for the duration of the synthesizer — load and bind them
    /// once, reuse them across calls.
    /// </remarks>
    public ZeroShotSynthesizer(
        EcapaTdnn speaker,
        CodecLanguageModel autoregressive,
        ResidualCodecModel residual,
        NeuralAudioCodec codec)
    {
        ArgumentNullException.ThrowIfNull(speaker);
        ArgumentNullException.ThrowIfNull(autoregressive);
        ArgumentNullException.ThrowIfNull(residual);
        ArgumentNullException.ThrowIfNull(codec);

        // The residual model writes one codebook per stage on top of the autoregressive one;
        // the codec it feeds must agree or every code lands on the wrong codebook.
        if (codec.NumQuantizers != residual.NumStages + 1)
        {
            throw new ArgumentException(
                $"The codec has {codec.NumQuantizers} quantizers, but the models write " +
                $"{residual.NumStages + 1} codebooks (one autoregressive plus " +
                $"{residual.NumStages} residual stages).",
                nameof(codec));
        }

        this.speaker = speaker;
        this.autoregressive = autoregressive;
        this.residual = residual;
        this.codec = codec;
    }

    /// <summary>The number of codebook streams the frame tensors carry.</summary>
    public int NumQuantizers => codec.NumQuantizers;

    /// <summary>Waveform samples one frame decodes to.</summary>
    public int FrameSamples => codec.DownsampleFactor;

    /// <summary>
    /// Synthesizes speech in the voice of <paramref name="referenceFeatures"/>' speaker,
    /// reading out the given <paramref name="text"/>.
    /// </summary>
    /// <param name="referenceFeatures">
    /// <c>[N, T, FeatureDim]</c> mel features of a short reference recording of the target
    /// speaker — a few seconds is ample, and it needs no transcript.
    /// </param>
    /// <param name="text"><c>[N, TextLength]</c> phoneme token ids to read out.</param>
    /// <param name="frames">
    /// How many codec frames to generate, in the <em>latent</em> rate —
    /// not text length and not samples. At least one codec frame per phoneme is sensible.
    /// </param>
    /// <param name="strategy">
    /// How the codebook ids are chosen; <c>null</c> means
    /// <see cref="DecodeStrategy.Greedy"/>. The residual stages always decode greedily — they
    /// are a deterministic refinement of committed coarse codes, not creative sampling.
    /// </param>
    /// <param name="startToken">
    /// The begin-of-sequence code id; identical for every row in the batch.
    /// </param>
    /// <returns>The decoded waveforms, <see cref="FrameSamples"/> samples per frame.</returns>
    public Tensor Synthesize(
        Tensor referenceFeatures,
        Tensor text,
        int frames,
        IDecodeStrategy? strategy = null,
        long startToken = 0)
    {
        ArgumentNullException.ThrowIfNull(referenceFeatures);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frames);

        if (text.Rank != 2)
        {
            throw new ArgumentException(
                $"ZeroShotSynthesizer expects rank-two [N, TextLength] text, got rank {text.Rank}.",
                nameof(text));
        }

        // Only the batch sizes of text and features are compared here. The rank and feature width
        // of the reference are left for the speaker model to check.
        if (text.Shape[0] != referenceFeatures.Shape[0])
        {
            throw new ArgumentException(
                $"ZeroShotSynthesizer expects the text batch ({text.Shape[0]}) to match the " +
                $"reference-feature batch ({referenceFeatures.Shape[0]}).",
                nameof(text));
        }

        // A pure inference path: nothing here needs to be recorded for gradients.
        using var _ = new NoGradScope();
        return SynthesizeCore(referenceFeatures, text, frames, strategy ?? DecodeStrategy.Greedy, startToken);
    }

    /// <summary>
    /// Overload taking <c>phonemes</c> <c>[N, PhonemeLength]</c> plus <c>durations</c>
    /// <c>[N, PhonemeLength]</c>, expanded here by <see cref="LengthRegulator"/>; the number
    /// of generated frames is the expanded length.
    /// </summary>
    public Tensor Synthesize(
        Tensor referenceFeatures,
        Tensor phonemes,
        Tensor durations,
        IDecodeStrategy? strategy = null,
        long startToken = 0)
    {
        ArgumentNullException.ThrowIfNull(referenceFeatures);
        ArgumentNullException.ThrowIfNull(phonemes);
        ArgumentNullException.ThrowIfNull(durations);

        using var _ = new NoGradScope();

        // The frame count is now whatever the durations say the sentence takes.
        Tensor text = LengthRegulator.Expand(phonemes, durations);
        // The expanded length is shared by every row, so the batch is padded or equal-length, and
        // that shared length becomes the frame count.
        if (text.Shape[0] != referenceFeatures.Shape[0])
        {
            throw new ArgumentException(
                $"ZeroShotSynthesizer expects the phoneme batch ({text.Shape[0]}) to match the " +
                $"reference-feature batch ({referenceFeatures.Shape[0]}).",
                nameof(phonemes));
        }

        // Converting the expanded length to int assumes it fits. If it is zero, this path does not
        // reject it the way the frames argument is rejected in the other overload.
        return SynthesizeCore(referenceFeatures, text, (int)text.Shape[1], strategy ?? DecodeStrategy.Greedy, startToken);
    }

    private Tensor SynthesizeCore(
        Tensor referenceFeatures,
        Tensor text,
        int frames,
        IDecodeStrategy strategy,
        long startToken)
    {
        // One pass over the reference, reused by every frame below.
        var speakerEmbedding = speaker.Forward(referenceFeatures);

        var generated = GenerateCodes(speakerEmbedding, text, frames, strategy, startToken);
        // The codes are produced as [N, Q, T]; the codec decodes [N, T, Q], so the last two axes swap.
        return codec.Decode(generated.Transpose(1, 2));
    }

    /// <summary>Stage 1 + 2: the code stream, <c>[N, NumQuantizers, frames]</c>.</summary>
    private Tensor GenerateCodes(Tensor speakerEmbedding, Tensor text, int frames, IDecodeStrategy strategy, long startToken)
    {
        long batch = speakerEmbedding.Shape[0];

        // Stage 1: the autoregressive codebook decodes time-major through its decode state,
        // so it yields a [N, frames] prefix...
        // Every row starts from the same token, and it is created on the embedding's device so
        // generation does not mix devices.
        var startTokens = Tensor.Full([batch], startToken, Dtype.Int64, speakerEmbedding.Device);
        var state = autoregressive.StartDecode(speakerEmbedding, text);

        var coarse = Decode.Generate(
            startTokens,
            state,
            (token, cache) => autoregressive.DecodeStep(token, cache),
            strategy,
            frames);

        // ...which gets a codebook axis inserted to become [N, 1, T].
        coarse = coarse.Reshape(batch, 1, frames);

        // Stage 2: each residual stage predicts the correction that refines reconstruction further.
        // The residual model sees the codes committed so far, so refinement runs one stage at a time
        // and each stage's codes are appended as a new codebook.
        for (int stage = 0; stage < residual.NumStages; stage++)
        {
            // Argmax over axis 2 reads the logits as [N, T, vocab], which makes residual decoding
            // greedy regardless of the strategy passed in.
            var refined = residual.Forward(speakerEmbedding, text, coarse, stage)
                                  .Argmax(2)
                                  .Reshape(batch, 1, frames);

            // Appending along axis 1 keeps the codebook order so that stage k lands in codebook k
            // + 1, which is the pairing checked in the constructor.
            coarse = Tensor.Cat(new[] { coarse, refined }, dim: 1);
        }

        return coarse;
    }

    /// <summary>
    /// Dispose releases all four models, even though they were supplied by the caller, so none of
    /// them can be used after the synthesizer is disposed.
    /// </summary>
    public void Dispose()
    {
        speaker.Dispose();
        autoregressive.Dispose();
        residual.Dispose();
        codec.Dispose();
    }
}
