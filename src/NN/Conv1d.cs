/*
 * Validates and stores the convolution's settings, then builds a weight of [out, in / groups,
 * kernel] and an optional bias through Init.Uniform. Forward first runs OutputShape purely as a
 * check, so a wrong rank, wrong channel count or too-short input throws before Tensor.Conv1d is
 * called. OutputShape works out the output length from the stored stride, padding, dilation and
 * kernel size.
 */
using Axiom.Core;

namespace Axiom.NN;

/// <summary>A 1-D convolution over <c>[N, in, L]</c>, giving <c>[N, out, L']</c>.</summary>
public sealed class Conv1d : Module
{
    private readonly Parameter weight;
    private readonly Parameter? bias;
    private readonly int inChannels;
    private readonly int kernelSize;
    private readonly int stride;
    private readonly int padding;
    private readonly int dilation;
    private readonly int groups;

    /// <summary>Initialises the layer with weights <c>[out, in / groups, kernel]</c> drawn uniformly in ±1/sqrt(fanIn).</summary>
    public Conv1d(int inChannels, int outChannels, int kernelSize, Dtype dtype, int stride = 1, int padding = 0, int dilation = 1, int groups = 1, bool bias = true, Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inChannels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outChannels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kernelSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stride);
        ArgumentOutOfRangeException.ThrowIfNegative(padding);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dilation);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(groups);
        // Each group convolves in / groups input channels into out / groups output channels, so
        // both counts must split evenly; e.g. in 6, out 4, groups 3 fails on the output side.
        if (inChannels % groups != 0 || outChannels % groups != 0)
        {
            throw new ArgumentException($"Conv1d needs in {inChannels} and out {outChannels} channels divisible by {groups} groups.", nameof(groups));
        }

        this.inChannels = inChannels;
        this.kernelSize = kernelSize;
        this.stride = stride;
        this.padding = padding;
        this.dilation = dilation;
        this.groups = groups;

        // One output value sees in / groups channels times kernel taps, e.g. in 8, groups 2,
        // kernel 3 gives fanIn 12. The long cast keeps the product from overflowing int, and the
        // division is exact because of the check above.
        long fanIn = (long)inChannels / groups * kernelSize;
        this.weight = RegisterParameter("weight", new Parameter(Init.Uniform([outChannels, inChannels / groups, kernelSize], fanIn, dtype, device)));
        if (bias)
        {
            this.bias = RegisterParameter("bias", new Parameter(Init.Uniform([outChannels], fanIn, dtype, device)));
        }
    }

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The returned shape is discarded; the call only validates the input before the
        // convolution runs.
        OutputShape(input.Shape);
        return input.Conv1d(weight.Value, bias?.Value, [stride], [padding], [dilation], groups);
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape)
    {
        ArgumentNullException.ThrowIfNull(inputShape);
        if (inputShape.Rank != 3 || inputShape[1] != inChannels)
        {
            throw new ArgumentException($"Conv1d expects a rank-3 [N, {inChannels}, L] input, got {inputShape}.", nameof(inputShape));
        }

        // Long arithmetic over the dilated kernel span dilation · (kernel - 1) + 1; e.g. L 10,
        // padding 0, dilation 2, kernel 3, stride 2 gives (10 - 4 - 1) / 2 + 1 = 3.
        long length = ((inputShape[2] + (2L * padding) - ((long)dilation * (kernelSize - 1)) - 1) / stride) + 1;
        if (length < 1)
        {
            throw new ArgumentException($"Conv1d input {inputShape} is shorter than its dilated kernel of {(dilation * (kernelSize - 1)) + 1}.", nameof(inputShape));
        }

        // The output channel count is read from the weight's first axis, since no field keeps it.
        return new Shape(inputShape[0], weight.Value.Shape[0], length);
    }
}
