using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>
/// The ECAPA-TDNN speaker encoder: turns a reference recording's frame features into one fixed-width
/// speaker embedding per batch row.
/// </summary>
/// <remarks>
/// A <see cref="TdnnLayer"/> over the features, a chain of <see cref="SERes2NetBlock"/>s with growing
/// dilation, a kernel-1 <see cref="TdnnLayer"/> that aggregates their concatenated outputs, attentive
/// statistics pooling over time (a softmax over frames weights the mean and the standard deviation),
/// <see cref="BatchNorm1d"/>, and a <see cref="Linear"/> to the embedding width.
/// </remarks>
public sealed class EcapaTdnn : Module
{
    // Dilations 2, 3, 4 widen each block's temporal context in turn.
    private static readonly int[] Dilations = [2, 3, 4];

    private readonly TdnnLayer input;
    private readonly SERes2NetBlock[] blocks;
    private readonly TdnnLayer aggregate;
    private readonly TdnnLayer attentionHidden;
    private readonly Conv1d attentionScore;
    private readonly BatchNorm1d poolNorm;
    private readonly Linear embedding;

    /// <summary>Initialises an encoder under the framework's default precision.</summary>
    /// <param name="featureDim">The width of each input frame, such as the number of mel bands.</param>
    /// <param name="embeddingDim">The width of the speaker embedding.</param>
    /// <param name="channels">The width of every block; divisible by the Res2Net scale of 8.</param>
    /// <param name="attentionChannels">The hidden width of the attention that weights the frames.</param>
    /// <param name="device">Where the weights are placed; <see langword="null"/> for the framework default.</param>
    public EcapaTdnn(int featureDim, int embeddingDim = 192, int channels = 512, int attentionChannels = 128, Device? device = null)
        : this(featureDim, Dtype.Default, embeddingDim, channels, attentionChannels, device)
    {
    }

    /// <summary>Initialises an encoder at an explicit precision.</summary>
    /// <param name="featureDim">The width of each input frame, such as the number of mel bands.</param>
    /// <param name="dtype">The dtype of every weight and bias.</param>
    /// <param name="embeddingDim">The width of the speaker embedding.</param>
    /// <param name="channels">The width of every block; divisible by the Res2Net scale of 8.</param>
    /// <param name="attentionChannels">The hidden width of the attention that weights the frames.</param>
    /// <param name="device">Where the weights are placed; <see langword="null"/> for the framework default.</param>
    public EcapaTdnn(int featureDim, Dtype dtype, int embeddingDim = 192, int channels = 512, int attentionChannels = 128, Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(featureDim);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(embeddingDim);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(attentionChannels);

        FeatureDim = featureDim;
        EmbeddingDim = embeddingDim;
        input = RegisterModule("input", new TdnnLayer(featureDim, channels, 5, dtype, device: device));
        blocks = new SERes2NetBlock[Dilations.Length];
        for (int i = 0; i < blocks.Length; i++)
        {
            blocks[i] = RegisterModule($"block{i}", new SERes2NetBlock(channels, channels, dtype, 3, Dilations[i], device: device));
        }

        // Multi-layer feature aggregation: every block's output, side by side on the channel axis.
        int aggregated = channels * blocks.Length;
        aggregate = RegisterModule("aggregate", new TdnnLayer(aggregated, aggregated, 1, dtype, device: device));
        attentionHidden = RegisterModule("attentionHidden", new TdnnLayer(aggregated, attentionChannels, 1, dtype, device: device));
        attentionScore = RegisterModule("attentionScore", new Conv1d(attentionChannels, aggregated, 1, dtype, device: device));
        poolNorm = RegisterModule("poolNorm", new BatchNorm1d(2 * aggregated, 1e-5, 0.1, dtype, device));
        embedding = RegisterModule("embedding", new Linear(2 * aggregated, embeddingDim, dtype, device: device));
    }

    /// <summary>Gets the width of each input frame.</summary>
    public int FeatureDim { get; }

    /// <summary>Gets the width of the speaker embedding.</summary>
    public int EmbeddingDim { get; }

    /// <summary>Encodes <c>[N, T, FeatureDim]</c> frame features into <c>[N, EmbeddingDim]</c> embeddings.</summary>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ValidateInput(input.Shape);

        // The blocks convolve over time, so the features move to the channel axis: [N, F, T].
        Tensor x = this.input.Forward(input.Transpose(1, 2));
        var outputs = new Tensor[blocks.Length];
        for (int i = 0; i < blocks.Length; i++)
        {
            x = blocks[i].Forward(x);
            outputs[i] = x;
        }

        Tensor features = aggregate.Forward(Tensor.Cat(outputs, 1));

        // Attentive statistics pooling: per channel, a softmax over frames weights the mean and the
        // standard deviation, so informative frames count for more than silence.
        Tensor weights = attentionScore.Forward(attentionHidden.Forward(features).Map(Math.Tanh)).Softmax(2);
        Tensor mean = features.Mul(weights).Sum(2);
        Tensor variance = features.Mul(features).Mul(weights).Sum(2).Sub(mean.Mul(mean));
        // The floor keeps the square root finite where every weighted frame is the same.
        Tensor deviation = variance.ClampMin(1e-5).Sqrt();

        return embedding.Forward(poolNorm.Forward(Tensor.Cat([mean, deviation], 1)));
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape)
    {
        ValidateInput(inputShape);
        return new Shape(inputShape[0], EmbeddingDim);
    }

    private void ValidateInput(IReadOnlyList<long> shape)
    {
        if (shape.Count != 3)
        {
            throw new ArgumentException($"{nameof(EcapaTdnn)} expects rank-3 [N, T, {FeatureDim}] features, got rank {shape.Count}.", nameof(shape));
        }

        if (shape[2] != FeatureDim)
        {
            throw new ArgumentException($"{nameof(EcapaTdnn)} expects {FeatureDim} features on axis 2, got {shape[2]}.", nameof(shape));
        }
    }
}
