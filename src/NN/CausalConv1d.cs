using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// A stride-one 1-D convolution over <c>[N, in, L]</c> that sees only the present and the past: the input is
/// left-padded with <c>dilation · (kernel - 1)</c> zeros, so the output keeps the length L.
/// </summary>
public sealed class CausalConv1d : Module
{
    private readonly Conv1d conv;
    private readonly int leftPadding;

    /// <summary>Initialises the layer over an inner unpadded <see cref="Conv1d"/>, registered as <c>conv</c>.</summary>
    public CausalConv1d(int inChannels, int outChannels, int kernelSize, Dtype dtype, int dilation = 1, Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kernelSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dilation);
        conv = RegisterModule("conv", new Conv1d(inChannels, outChannels, kernelSize, dtype, dilation: dilation, device: device));
        leftPadding = dilation * (kernelSize - 1);
    }

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        OutputShape(input.Shape);
        if (leftPadding == 0)
        {
            return conv.Forward(input);
        }

        // Padding only on the left keeps output t a function of inputs up to t; the inner layer pads nothing.
        var zeros = Tensor.Zeros([input.Shape[0], input.Shape[1], leftPadding], input.Dtype, input.Device);
        return conv.Forward(Tensor.Cat([zeros, input], 2));
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape)
    {
        ArgumentNullException.ThrowIfNull(inputShape);
        if (inputShape.Rank != 3)
        {
            throw new ArgumentException($"CausalConv1d expects a rank-3 [N, C, L] input, got {inputShape}.", nameof(inputShape));
        }

        // The inner layer checks the channels and sees the padded length, which it maps back to L.
        return conv.OutputShape(new Shape(inputShape[0], inputShape[1], inputShape[2] + leftPadding));
    }
}
