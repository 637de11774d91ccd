using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// A transposed 1-D convolution over <c>[N, in, L]</c>, giving <c>[N, out, L']</c> with
/// <c>L' = (L - 1) · stride - 2 · padding + kernel + outputPadding</c>: the upsampling inverse of a strided Conv1d.
/// </summary>
public sealed class ConvTranspose1d : Module
{
    private readonly Parameter weight;
    private readonly Parameter bias;
    private readonly int inChannels;
    private readonly int outChannels;
    private readonly int kernelSize;
    private readonly int stride;
    private readonly int padding;
    private readonly int outputPadding;

    /// <summary>Initialises the layer with weights <c>[in, out, kernel]</c> drawn uniformly in ±1/sqrt(out · kernel).</summary>
    public ConvTranspose1d(int inChannels, int outChannels, int kernelSize, Dtype dtype, int stride, int padding, int outputPadding, Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inChannels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outChannels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kernelSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stride);
        ArgumentOutOfRangeException.ThrowIfNegative(padding);
        ArgumentOutOfRangeException.ThrowIfNegative(outputPadding);
        // An output padding of a whole stride or more would add samples no input position reaches.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(outputPadding, stride);
        this.inChannels = inChannels;
        this.outChannels = outChannels;
        this.kernelSize = kernelSize;
        this.stride = stride;
        this.padding = padding;
        this.outputPadding = outputPadding;

        // PyTorch takes the fan-in of a transposed weight from its second axis, out · kernel; the bound follows it.
        long fanIn = (long)outChannels * kernelSize;
        weight = RegisterParameter("weight", new Parameter(Init.Uniform([inChannels, outChannels, kernelSize], fanIn, dtype, device)));
        bias = RegisterParameter("bias", new Parameter(Init.Uniform([outChannels], fanIn, dtype, device)));
    }

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        OutputShape(input.Shape);
        return input.ConvTranspose1d(weight.Value, bias.Value, stride, padding, outputPadding);
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape)
    {
        ArgumentNullException.ThrowIfNull(inputShape);
        if (inputShape.Rank != 3 || inputShape[1] != inChannels)
        {
            throw new ArgumentException($"ConvTranspose1d expects a rank-3 [N, {inChannels}, L] input, got {inputShape}.", nameof(inputShape));
        }

        long length = ((inputShape[2] - 1) * stride) - (2L * padding) + kernelSize + outputPadding;
        if (length < 1)
        {
            throw new ArgumentException($"ConvTranspose1d input {inputShape} gives no output samples after a padding of {padding}.", nameof(inputShape));
        }

        return new Shape(inputShape[0], outChannels, length);
    }
}
