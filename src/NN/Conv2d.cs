/*
 * Validates and stores a two-axis kernel, stride and padding, then builds a weight [out, in, kH,
 * kW] and a bias drawn by Init.Uniform with a bound from in · kH · kW; unlike Conv1d, the bias is
 * always present. Forward calls OutputShape only to reject a wrong rank, channel count or
 * too-small input before Tensor.Conv2d runs. OutputShape applies the undilated output-size formula
 * to height and width independently.
 */
using Axiom.Core;

namespace Axiom.NN;

/// <summary>A 2-D convolution over <c>[N, in, H, W]</c>, giving <c>[N, out, H', W']</c>.</summary>
public sealed class Conv2d : Module
{
    private readonly Parameter weight;
    private readonly Parameter bias;
    private readonly int inChannels;
    private readonly (int Height, int Width) kernel;
    private readonly (int Height, int Width) stride;
    private readonly (int Height, int Width) padding;

    /// <summary>Initialises the layer with weights <c>[out, in, kH, kW]</c> and a bias drawn uniformly in ±1/sqrt(fanIn).</summary>
    public Conv2d(int inChannels, int outChannels, (int Height, int Width) kernelSize, Dtype dtype, (int Height, int Width) stride, (int Height, int Width) padding, Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inChannels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outChannels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kernelSize.Height, nameof(kernelSize));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kernelSize.Width, nameof(kernelSize));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stride.Height, nameof(stride));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stride.Width, nameof(stride));
        ArgumentOutOfRangeException.ThrowIfNegative(padding.Height, nameof(padding));
        ArgumentOutOfRangeException.ThrowIfNegative(padding.Width, nameof(padding));

        this.inChannels = inChannels;
        this.kernel = kernelSize;
        this.stride = stride;
        this.padding = padding;

        // Computed in long so that large channel and kernel sizes do not overflow int; e.g. in 3
        // with a 3×3 kernel gives 27, a bound of about 0.19.
        long fanIn = (long)inChannels * kernelSize.Height * kernelSize.Width;
        this.weight = RegisterParameter("weight", new Parameter(Init.Uniform([outChannels, inChannels, kernelSize.Height, kernelSize.Width], fanIn, dtype, device)));
        this.bias = RegisterParameter("bias", new Parameter(Init.Uniform([outChannels], fanIn, dtype, device)));
    }

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The returned shape is discarded; the call only validates the input.
        OutputShape(input.Shape);
        return input.Conv2d(weight.Value, bias.Value, [stride.Height, stride.Width], [padding.Height, padding.Width]);
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape)
    {
        ArgumentNullException.ThrowIfNull(inputShape);
        if (inputShape.Rank != 4 || inputShape[1] != inChannels)
        {
            throw new ArgumentException($"Conv2d expects a rank-4 [N, {inChannels}, H, W] input, got {inputShape}.", nameof(inputShape));
        }

        // Each axis uses (size + 2 · padding - kernel) / stride + 1 with integer division; e.g. H
        // 32, padding 1, kernel 3, stride 2 gives 31 / 2 + 1 = 16.
        long height = ((inputShape[2] + (2L * padding.Height) - kernel.Height) / stride.Height) + 1;
        long width = ((inputShape[3] + (2L * padding.Width) - kernel.Width) / stride.Width) + 1;
        if (height < 1 || width < 1)
        {
            throw new ArgumentException($"Conv2d input {inputShape} is smaller than its kernel ({kernel.Height}, {kernel.Width}).", nameof(inputShape));
        }

        // The output channel count comes from the weight's first axis, as no field stores it.
        return new Shape(inputShape[0], weight.Value.Shape[0], height, width);
    }
}
