using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>
/// Encodec-style residual unit: a dilated causal convolution followed by a causal 1x1, each preceded by SiLU,
/// added back to the input. Causal convolutions preserve the length, so the residual add needs no cropping.
/// </summary>
public sealed class ResidualUnit : Module
{
    private readonly CausalConv1d conv1;
    private readonly CausalConv1d conv2;
    private readonly SiLU act1 = new();
    private readonly SiLU act2 = new();

    public ResidualUnit(
        int channels,
        int kernelSize = 3,
        int dilation = 1,
        Device? device = null)
        : this(channels, Dtype.Default, kernelSize, dilation, device)
    {
    }

    public ResidualUnit(
        int channels,
        Dtype dtype,
        int kernelSize = 3,
        int dilation = 1,
        Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        Channels = channels;
        conv1 = RegisterModule("conv1",
            new CausalConv1d(channels, channels, kernelSize, dtype, dilation, device: device));
        conv2 = RegisterModule("conv2",
            new CausalConv1d(channels, channels, 1, dtype, device: device));
    }

    public int Channels { get; }

    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Pre-activation order: SiLU runs before each convolution, never after the add.
        var residual = conv2.Forward(act2.Forward(conv1.Forward(act1.Forward(input))));
        return input.Add(residual);
    }

    /// <summary>
    /// The unit keeps channels and length, so the input shape passes through as conv1 reports it.
    /// </summary>
    public override Shape OutputShape(Shape inputShape) => conv1.OutputShape(inputShape);
}
