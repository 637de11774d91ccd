using System.Globalization;
using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>
/// Res2Net's hierarchical-split block: the channels are split into <c>scale</c> groups; the first passes through
/// unchanged, and each later group is added to the previous group's output and run through its own TDNN
/// convolution. The groups are concatenated back to the original width.
/// </summary>
public sealed class Res2NetBlock : Module
{
    private readonly TdnnLayer[] convs;
    private readonly long width;

    public Res2NetBlock(
        int channels,
        int kernelSize = 3,
        int scale = 8,
        int dilation = 1,
        Device? device = null)
        : this(channels, Dtype.Default, kernelSize, scale, dilation, device)
    {
    }

    public Res2NetBlock(
        int channels,
        Dtype dtype,
        int kernelSize = 3,
        int scale = 8,
        int dilation = 1,
        Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kernelSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(scale);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dilation);
        if (channels % scale != 0)
        {
            throw new ArgumentException(
                $"{nameof(Res2NetBlock)} requires channels {channels} divisible by scale {scale}.",
                nameof(channels));
        }

        Channels = channels;
        Scale = scale;
        // Each group gets channels / scale channels; 512 channels at scale 8 gives groups of 64.
        width = channels / scale;
        // One fewer conv than groups because group 0 passes through untouched; scale 1 gives no
        // convs and an identity block.
        convs = new TdnnLayer[scale - 1];
        for (var index = 0; index < convs.Length; index++)
        {
            convs[index] = RegisterModule(index.ToString(CultureInfo.InvariantCulture), new TdnnLayer(
                (int)width,
                (int)width,
                kernelSize,
                dtype,
                dilation: dilation,
                device: device));
        }
    }

    public int Channels { get; }

    public int Scale { get; }

    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ValidateInput(input.Shape);
        var pieces = new Tensor[Scale];
        // Group 0 is also the initial carry, but it is never added to group 1, which is convolved
        // alone.
        var carry = input.Narrow(1, 0L, width);
        pieces[0] = carry;
        for (var index = 1; index < Scale; index++)
        {
            var slice = input.Narrow(1, index * width, width);
            // From group 2 on, the previous group's conv output is added in, so later groups see a
            // growing receptive field.
            var summed = index == 1 ? slice : slice.Add(carry);
            carry = convs[index - 1].Forward(summed);
            pieces[index] = carry;
        }
        return Tensor.Cat(pieces, 1);
    }

    /// <remarks>
    /// Every inner conv runs on a <c>width = channels / scale</c> slice, so the inner shape is derived on that
    /// width and the channel axis is then restored to the block's full width.
    /// </remarks>
    public override Shape OutputShape(Shape inputShape)
    {
        ValidateInput(inputShape);
        // With scale 1 Forward returns the input unchanged, so its shape is the answer.
        if (convs.Length == 0)
            return inputShape;

        // Only convs[0] is queried because all inner convs share width, kernel and dilation.
        var inner = convs[0].OutputShape(new Shape(inputShape[0], width, inputShape[2])).ToArray();
        inner[1] = Channels;
        return new Shape(inner);
    }

    private void ValidateInput(IReadOnlyList<long> shape)
    {
        // Rank is checked first so the channel axis lookup cannot throw an unrelated
        // IndexOutOfRangeException on a malformed shape.
        if (shape.Count != 3)
        {
            throw new ArgumentException(
                $"{nameof(Res2NetBlock)} expects a rank-3 [N, C, L] input, got rank {shape.Count}.",
                nameof(shape));
        }
        if (shape[1] != Channels)
        {
            throw new ArgumentException(
                $"{nameof(Res2NetBlock)} expects {Channels} channels on axis 1, got {shape[1]}.",
                nameof(shape));
        }
    }
}
