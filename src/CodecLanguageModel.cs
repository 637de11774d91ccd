/*
 * Predicts codec tokens one after another, conditioned on a speaker vector and a text token
 * sequence. One sequence is built along axis 1: a single projected speaker step, then text
 * embeddings, then codec embeddings. Forward runs it all under a causal mask and turns only the
 * codec positions into codec-vocabulary logits. StartDecode feeds the same prefix one position at
 * a time to fill per-layer attention caches. After that, DecodeStep adds one codec token per call
 * and carries cache and position forward in CodecDecodeState. The phoneme/duration overloads
 * expand with LengthRegulator first, so training and decoding see the same conditioning.
 */
using System;
using System.Linq;
using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

public sealed class CodecLanguageModel : Module
{
    private readonly int embedDim;
    private readonly Dtype dtype;
    private readonly Device? device;
    private readonly Linear speakerProjection;
    private readonly Embedding textEmbedding;
    private readonly Embedding codecEmbedding;
    private readonly PositionalEncoding positional;
    private readonly CausalDecoder decoder;
    private readonly Linear head;

    public CodecLanguageModel(int codecVocab, int textVocab, int speakerDim, int embedDim,
        int numHeads, int numLayers, int feedForwardDim, double dropout = 0.1, int maxLength = 5000,
        Device? device = null) : this(codecVocab, textVocab, speakerDim, embedDim, numHeads,
        numLayers, feedForwardDim, dropout, maxLength, Dtype.Default, device)
    {
    }

    public CodecLanguageModel(int codecVocab, int textVocab, int speakerDim, int embedDim,
        int numHeads, int numLayers, int feedForwardDim, double dropout, int maxLength,
        Dtype dtype, Device? device = null)
    {
        this.embedDim = embedDim;
        this.dtype = dtype;
        this.device = device;
        // Turns the speaker vector into one embedDim-wide step that leads the sequence.
        speakerProjection = RegisterModule(nameof(speakerProjection), new Linear(speakerDim, embedDim, dtype, true, device));
        textEmbedding = RegisterModule(nameof(textEmbedding), new Embedding(textVocab, embedDim, dtype, device));
        codecEmbedding = RegisterModule(nameof(codecEmbedding), new Embedding(codecVocab, embedDim, dtype, device));
        // The same positional module serves Forward and DecodeStep, so a token gets the same
        // position index on both paths.
        positional = RegisterModule(nameof(positional), new PositionalEncoding(embedDim, maxLength, dropout, dtype, device));
        decoder = RegisterModule(nameof(decoder), new CausalDecoder(numLayers, embedDim, numHeads, feedForwardDim, dropout, dtype, device));
        // The output width is codecVocab, so each logit indexes a codec token.
        head = RegisterModule(nameof(head), new Linear(embedDim, codecVocab, dtype, device: device));
    }

    public CausalDecoder Decoder => decoder;
    public Linear Head => head;

    public int NumLayers => decoder.NumLayers;

    public Tensor Forward(Tensor speaker, Tensor text, Tensor codec)
    {
        ArgumentNullException.ThrowIfNull(speaker);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(codec);
        // Sequence shape is [N, 1 + textLength + codecLength, embedDim].
        Tensor sequence = ConditionedSequence(speaker, text, codecEmbedding.Forward(codec));
        Tensor encoded = positional.EncodeInput(sequence);
        using Tensor mask = Attention.CausalMask(sequence.Shape[1], dtype, device);
        // Keeps only the codec positions: with 10 text tokens and 50 codec frames, the sequence
        // has 61 steps and Narrow takes 50 steps starting at 11.
        Tensor features = decoder.Forward(encoded, mask).Narrow(1, PrefixLength(text), codec.Shape[1]);
        return head.Forward(features);
    }

    /// <summary>Trains against target codec frames that follow expanded phoneme conditioning.</summary>
    public Tensor Forward(Tensor speaker, Tensor phonemes, Tensor durations, Tensor codec)
        => Forward(speaker, LengthRegulator.Expand(phonemes, durations), codec);

    public CodecDecodeState StartDecode(Tensor speaker, Tensor text)
    {
        ArgumentNullException.ThrowIfNull(speaker);
        ArgumentNullException.ThrowIfNull(text);
        // The prefix must match ConditioningPrefix in Forward, or cached keys will differ from
        // what training saw.
        Tensor encoded = positional.EncodeInput(ConditioningPrefix(speaker, text));
        AttentionCache?[] cache = new AttentionCache?[decoder.NumLayers];
        int prefixLength = (int)encoded.Shape[1];
        for (int position = 0; position < prefixLength; position++)
            (_, cache) = decoder.Step(encoded.Narrow(1, position, 1), cache);
        // Position starts at prefixLength, the same offset where codec tokens begin in Forward.
        return new CodecDecodeState(cache, prefixLength);
    }

    /// <summary>Prefills from the same expanded conditioning as training.</summary>
    public CodecDecodeState StartDecode(Tensor speaker, Tensor phonemes, Tensor durations)
        => StartDecode(speaker, LengthRegulator.Expand(phonemes, durations));

    public (Tensor Logits, CodecDecodeState State) DecodeStep(Tensor codec, CodecDecodeState state)
    {
        ArgumentNullException.ThrowIfNull(codec);
        ArgumentNullException.ThrowIfNull(state);
        // Reshapes to [N, 1], so codec may hold one token per batch element in any shape with N
        // leading.
        Tensor one = codecEmbedding.Forward(codec.Reshape(codec.Shape[0], 1));
        // The explicit position offset lines the single step up with its place in the full
        // sequence.
        Tensor input = positional.EncodeInput(one, state.Position);
        (Tensor hidden, AttentionCache?[] cache) = decoder.Step(input, state.Layers);
        // Select drops the length-1 time axis, giving [N, codecVocab].
        Tensor logits = head.Forward(hidden).Select(1, 0);
        // Returns a new state one position further on. Pass it to the next DecodeStep.
        return (logits, new CodecDecodeState(cache, state.Position + 1));
    }

    private Tensor ConditioningPrefix(Tensor speaker, Tensor text)
    {
        // Reshapes to [N, 1, embedDim], so the speaker counts as one sequence step; this is why
        // PrefixLength adds 1.
        Tensor conditioning = speakerProjection.Forward(speaker)
            .Reshape(speaker.Shape[0], 1, embedDim);
        return Tensor.Cat([conditioning, textEmbedding.Forward(text)], 1);
    }

    private Tensor ConditionedSequence(Tensor speaker, Tensor text, Tensor acoustic) =>
        Tensor.Cat(
            [ConditioningPrefix(speaker, text), acoustic],
            1);

    // Speaker+text conditioning leads the sequence.
    private static int PrefixLength(Tensor text) => 1 + (int)text.Shape[1];
}
