using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// Normalises each channel of <c>[N, C]</c> or <c>[N, C, L]</c> over the batch (and length), then scales
/// and shifts it per channel.
/// </summary>
/// <remarks>
/// In training the statistics are the batch's own, and the running mean and (unbiased) variance move
/// toward them by <c>momentum</c>; in inference the running statistics are used.
/// </remarks>
public sealed class BatchNorm1d : Module
{
    private readonly Parameter weight;
    private readonly Parameter bias;
    private readonly Tensor runningMean;
    private readonly Tensor runningVar;
    private readonly int features;
    private readonly double eps;
    private readonly double momentum;

    /// <summary>Initialises the norm with weight 1, bias 0, running mean 0 and running variance 1.</summary>
    public BatchNorm1d(int features, double eps, double momentum, Dtype dtype, Device? device)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(features);
        ArgumentOutOfRangeException.ThrowIfNegative(eps);
        ArgumentOutOfRangeException.ThrowIfNegative(momentum);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(momentum, 1);
        this.features = features;
        this.eps = eps;
        this.momentum = momentum;
        this.weight = RegisterParameter("weight", new Parameter(Tensor.Full([features], 1, dtype, device)));
        this.bias = RegisterParameter("bias", new Parameter(Tensor.Zeros([features], dtype, device)));
        this.runningMean = RegisterBuffer("running_mean", Tensor.Zeros([features], dtype, device));
        this.runningVar = RegisterBuffer("running_var", Tensor.Full([features], 1, dtype, device));
    }

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        OutputShape(input.Shape);

        // Per-channel tensors are shaped [C] for [N, C] and [C, 1] for [N, C, L], so they
        // broadcast over the batch and the length.
        long[] channelShape = input.Rank == 2 ? [features] : [features, 1];
        Tensor mean;
        Tensor variance;
        if (Training)
        {
            long count = input.Shape.Elements / features;
            if (count < 2)
            {
                throw new ArgumentException($"BatchNorm1d in training needs more than one value per channel, got {input.Shape}.", nameof(input));
            }

            Tensor batchMean = ReduceBatch(input);
            mean = batchMean.Reshape(channelShape);
            Tensor batchVariance = ReduceBatch(input.Sub(mean).Pow(2));
            variance = batchVariance.Reshape(channelShape);

            // The batch is normalised by its biased variance, but the running estimate takes the
            // unbiased one, as PyTorch does.
            Update(runningMean, batchMean);
            Update(runningVar, batchVariance.Map(v => v * count / (count - 1)));
        }
        else
        {
            mean = runningMean.Reshape(channelShape);
            variance = runningVar.Reshape(channelShape);
        }

        Tensor scale = variance.Map(v => 1 / Math.Sqrt(v + eps));
        return input.Sub(mean).Mul(scale).Mul(weight.Value.Reshape(channelShape)).Add(bias.Value.Reshape(channelShape));
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape)
    {
        ArgumentNullException.ThrowIfNull(inputShape);
        if ((inputShape.Rank != 2 && inputShape.Rank != 3) || inputShape[1] != features)
        {
            throw new ArgumentException($"BatchNorm1d expects [N, {features}] or [N, {features}, L], got {inputShape}.", nameof(inputShape));
        }

        return inputShape;
    }

    /// <summary>The mean over every axis but the channel one, as <c>[C]</c>, the shape of the running buffers.</summary>
    private static Tensor ReduceBatch(Tensor values)
    {
        Tensor mean = values.Mean(0, false);
        return mean.Rank == 2 ? mean.Mean(1, false) : mean;
    }

    /// <summary>Moves a running statistic toward the batch's, in place: the buffer is the module's own state.</summary>
    private void Update(Tensor running, Tensor batch)
    {
        Tensor updated = running.Map(v => (1 - momentum) * v).Add(batch.Map(v => momentum * v));
        updated.Data.CopyTo(running.Data, 0);
    }
}
