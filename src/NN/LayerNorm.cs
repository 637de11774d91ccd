using Axiom.Core;

namespace Axiom.NN;

/// <summary>Normalises the last axis to zero mean and unit variance, then scales and shifts it per feature.</summary>
public sealed class LayerNorm : Module
{
    private readonly Parameter weight;
    private readonly Parameter bias;
    private readonly long features;
    private readonly double eps;

    /// <summary>Initialises the norm over a last axis of <c>shape[0]</c> features, with weight 1 and bias 0.</summary>
    /// <param name="shape">The normalised shape; only a single (last) axis is supported.</param>
    /// <param name="eps">Added to the variance before the square root.</param>
    public LayerNorm(long[] shape, double eps, Dtype dtype, Device? device)
    {
        ArgumentNullException.ThrowIfNull(shape);
        if (shape.Length != 1)
        {
            throw new ArgumentException($"LayerNorm normalises the last axis only, so it takes a one-axis shape, got [{string.Join(", ", shape)}].", nameof(shape));
        }

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(shape[0], nameof(shape));
        ArgumentOutOfRangeException.ThrowIfNegative(eps);
        this.features = shape[0];
        this.eps = eps;
        this.weight = RegisterParameter("weight", new Parameter(Tensor.Full(shape, 1, dtype, device)));
        this.bias = RegisterParameter("bias", new Parameter(Tensor.Zeros(shape, dtype, device)));
    }

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        OutputShape(input.Shape);
        long last = input.Rank - 1;
        Tensor centred = input.Sub(input.Mean(last, true));

        // The biased variance, as layer normalisation defines it.
        Tensor variance = centred.Pow(2).Mean(last, true);
        Tensor scale = variance.Map(v => 1 / Math.Sqrt(v + eps));
        return centred.Mul(scale).Mul(weight.Value).Add(bias.Value);
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape)
    {
        ArgumentNullException.ThrowIfNull(inputShape);
        if (inputShape.Rank == 0 || inputShape[^1] != features)
        {
            throw new ArgumentException($"LayerNorm expects a last axis of {features}, got {inputShape}.", nameof(inputShape));
        }

        return inputShape;
    }
}
