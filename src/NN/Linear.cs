using Axiom.Core;

namespace Axiom.NN;

/// <summary>An affine map of the last axis, <c>[..., in]</c> to <c>[..., out]</c>.</summary>
public sealed class Linear : Module
{
    private readonly Parameter weight;
    private readonly Parameter? bias;
    private readonly int inFeatures;
    private readonly int outFeatures;

    /// <summary>Initialises the layer with a weight <c>[out, in]</c> drawn uniformly in ±1/sqrt(in).</summary>
    public Linear(int inFeatures, int outFeatures, Dtype dtype, bool bias = true, Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inFeatures);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outFeatures);
        this.inFeatures = inFeatures;
        this.outFeatures = outFeatures;
        this.weight = RegisterParameter("weight", new Parameter(Init.Uniform([outFeatures, inFeatures], inFeatures, dtype, device)));
        if (bias)
        {
            this.bias = RegisterParameter("bias", new Parameter(Init.Uniform([outFeatures], inFeatures, dtype, device)));
        }
    }

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        Shape output = OutputShape(input.Shape);

        // Flattening the leading axes makes one 2-D product whatever the input's rank.
        Tensor result = input.Reshape(-1, inFeatures).Matmul(weight.Value.Transpose(0, 1));
        if (bias is not null)
        {
            result = result.Add(bias.Value);
        }

        return result.Reshape([.. output]);
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape)
    {
        ArgumentNullException.ThrowIfNull(inputShape);
        if (inputShape.Rank == 0 || inputShape[^1] != inFeatures)
        {
            throw new ArgumentException($"Linear expects a last axis of {inFeatures}, got {inputShape}.", nameof(inputShape));
        }

        long[] dims = [.. inputShape];
        dims[^1] = outFeatures;
        return new Shape(dims);
    }
}
