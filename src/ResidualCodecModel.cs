/*
 * Predicts the codes of one finer codebook from a speaker vector, text tokens and the codebooks
 * already known, with one transformer shared by every stage. Forward concatenates a projected
 * speaker token, the text embeddings and the acoustic memory from CoarseAcoustic, adds positional
 * encoding, and runs the shared encoder. It then keeps only the acoustic positions and passes them
 * through that stage's own head. The phoneme overload first expands phonemes by their durations
 * with LengthRegulator.
 */
using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>
/// Second stage of codec-based synthesis: given the speaker, the text, and every known coarser codebook,
/// predict one finer codebook's codes. One transformer is shared across stages, with a stage embedding and a
/// separate output head per stage.
/// </summary>
public sealed class ResidualCodecModel : Module
{
    private readonly int embedDim;
    private readonly int numStages;
    private readonly Linear speakerProjection;
    private readonly Embedding textEmbedding;
    /// <summary>
    /// Indexed by codebook level; numStages entries suffice because the last codebook is only ever
    /// predicted and never embedded as input.
    /// </summary>
    private readonly Embedding[] levelEmbeddings;
    private readonly Embedding stageEmbedding;
    private readonly PositionalEncoding positional;
    private readonly TransformerEncoder encoder;
    private readonly Linear[] heads;

    public ResidualCodecModel(
        int codecVocab,
        int numQuantizers,
        int textVocab,
        int speakerDim,
        int embedDim,
        int numHeads,
        int numLayers,
        int feedForwardDim,
        double dropout = 0.1,
        int maxLength = 5000,
        Device? device = null)
        : this(
            codecVocab,
            numQuantizers,
            textVocab,
            speakerDim,
            embedDim,
            numHeads,
            numLayers,
            feedForwardDim,
            dropout,
            maxLength,
            Dtype.Default,
            device)
    {
    }

    public ResidualCodecModel(
        int codecVocab,
        int numQuantizers,
        int textVocab,
        int speakerDim,
        int embedDim,
        int numHeads,
        int numLayers,
        int feedForwardDim,
        double dropout,
        int maxLength,
        Dtype dtype,
        Device? device = null)
    {
        // At least two quantizers are needed for one stage; with 8 quantizers, stages 0..6 predict
        // codebooks 1..7.
        ArgumentOutOfRangeException.ThrowIfLessThan(numQuantizers, 2);
        this.embedDim = embedDim;
        numStages = numQuantizers - 1;

        speakerProjection = RegisterModule("speakerProjection",
            new Linear(speakerDim, embedDim, dtype, device: device));
        textEmbedding = RegisterModule("textEmbedding", new Embedding(textVocab, embedDim, dtype, device: device));
        levelEmbeddings = new Embedding[numStages];
        // heads[s] produces logits for codebook s + 1.
        heads = new Linear[numStages];
        for (var index = 0; index < numStages; index++)
        {
            levelEmbeddings[index] = RegisterModule($"levelEmbedding{index}",
                new Embedding(codecVocab, embedDim, dtype, device: device));
            heads[index] = RegisterModule($"head{index}", new Linear(embedDim, codecVocab, dtype, device: device));
        }
        stageEmbedding = RegisterModule("stageEmbedding",
            new Embedding(numStages, embedDim, dtype, device: device));
        positional = RegisterModule("positional",
            new PositionalEncoding(embedDim, maxLength, dropout, dtype, device));
        encoder = RegisterModule("encoder",
            new TransformerEncoder(numLayers, embedDim, numHeads, feedForwardDim, dropout, dtype, device));
    }

    public int NumStages => numStages;

    /// <param name="coarseCodes">[N, stage + 1, AcousticLength] with axis 1 carrying codebooks 0..stage.</param>
    /// <returns>[N, AcousticLength, codecVocab] logits for codebook <c>stage + 1</c>.</returns>
    public Tensor Forward(Tensor speaker, Tensor text, Tensor coarseCodes, int stage)
    {
        ArgumentNullException.ThrowIfNull(speaker);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(coarseCodes);
        ArgumentOutOfRangeException.ThrowIfNegative(stage);
        // Keeping stage below numStages also keeps every levelEmbeddings[level] lookup in
        // CoarseAcoustic in range, since level never exceeds stage.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(stage, numStages);
        if (coarseCodes.Rank != 3)
        {
            throw new ArgumentException(
                $"{nameof(ResidualCodecModel)} requires rank-three [N, stage + 1, AcousticLength] coarse codes, got rank {coarseCodes.Rank}.",
                nameof(coarseCodes));
        }
        // Axis 1 must hold exactly codebooks 0..stage, matching the level embeddings that
        // CoarseAcoustic sums.
        if (coarseCodes.Shape[1] != stage + 1)
        {
            throw new ArgumentException(
                $"{nameof(ResidualCodecModel)} stage {stage} requires {stage + 1} known codebooks, got {coarseCodes.Shape[1]}.",
                nameof(coarseCodes));
        }

        var length = coarseCodes.Shape[2];
        var memory = CoarseAcoustic(coarseCodes, stage);
        // The speaker projection becomes a single leading token of shape [N, 1, embedDim], so its
        // output must hold exactly N * embedDim values.
        var speakerToken = speakerProjection.Forward(speaker).Reshape(speaker.Shape[0], 1L, embedDim);
        // Joined along the time axis, giving 1 + textLength + length positions; all three parts
        // must share the batch size N.
        var sequence = Tensor.Cat([speakerToken, textEmbedding.Forward(text), memory], 1L);
        // Drops the speaker token and the text positions so the output lines up with the
        // coarse-code frames; with 10 text tokens and 50 frames the sequence has 61 positions and
        // positions 11..60 are kept.
        var encoded = encoder.Forward(positional.EncodeInput(sequence, 0))
            .Narrow(1L, 1L + text.Shape[1], length);
        return heads[stage].Forward(encoded);
    }

    /// <summary>Expands the phonemes by their durations, then predicts as the text overload does.</summary>
    public Tensor Forward(Tensor speaker, Tensor phonemes, Tensor durations, Tensor coarseCodes, int stage)
        => Forward(speaker, LengthRegulator.Expand(phonemes, durations), coarseCodes, stage);

    /// <summary>Sums the embeddings of every known codebook 0..stage and adds the stage embedding.</summary>
    private Tensor CoarseAcoustic(Tensor coarseCodes, int stage)
    {
        Tensor? memory = null;
        for (var level = 0; level <= stage; level++)
        {
            // Select removes axis 1, leaving the [N, length] codes of one level, which are
            // embedded to [N, length, embedDim].
            var embedded = levelEmbeddings[level].Forward(coarseCodes.Select(1L, level));
            memory = memory is null ? embedded : memory.Add(embedded);
        }
        // Builds an [N, length] index filled with the stage number so every frame receives the
        // same stage embedding.
        var stageIndex = coarseCodes.Select(1L, 0L).FullLike(stage);
        // memory is never null here, because stage is at least zero and the loop runs at least
        // once.
        return memory!.Add(stageEmbedding.Forward(stageIndex));
    }
}
