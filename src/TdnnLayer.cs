using System.Diagnostics.CodeAnalysis;
using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>
/// A 1-D dilated convolution along a tensor's trailing sample axis, followed by a configurable activation
/// and batch normalization.
/// </summary>
/// <remarks>
/// The temporal-delay-neural-network (TDNN) layer of the ECAPA-TDNN speaker-verification lineage: a
/// <see cref="Conv1d"/> along the input's trailing sample axis, an activation (ReLU by default), and a
/// <see cref="BatchNorm1d"/> over the channel axis. The input is a sequence of frequency-band vectors,
/// <c>[N, inChannels, T]</c>, and the output is the transformed representation <c>[N, outChannels, T]</c>
/// when the padding keeps the sample axis "same"-aligned.
/// </remarks>
/// <remarks>
/// It holds its three constituent layers — <c>Conv1d</c>, <paramref name="activation"/>,
/// <c>BatchNorm1d</c> — in one <see cref="Sequential"/>, registered under <c>layers</c>, so its parameter
/// keys are stable across serialization round-trips; the inner position path is <c>layers.0.weight</c>
/// and so on.
/// </remarks>
/// <param name="inChannels">
/// Channel count of the input representation, the convolution's <c>in_channels</c>.
/// </param>
/// <param name="outChannels">The convolution's <c>out_channels</c>, also <see cref="BatchNorm1d"/>'s feature count.</param>
/// <param name="kernelSize">The temporal width of the dilated kernel.</param>
/// <param name="dilation">Stride between the kernel's consecutive taps; defaults to <c>1</c>.</param>
/// <param name="padding">
/// The sample padding applied to each side of the trailing axis. <see langword="null"/> derives
/// <c>(dilation * (kernelSize - 1)) / 2</c>, which keeps an odd kernel "same"-aligned.
/// </param>
/// <param name="device">Where the layer is materialized; <see langword="null"/> for the framework default device.</param>
/// <param name="activation">A factory for the layer's activation module; <see langword="null"/> for a fresh <see cref="ReLU"/>.</param>
[RequiresUnreferencedCode("Scorch registers module adapters by discovering assemblies that reference Scorch.Bindings, a process the linker cannot follow.")]
[RequiresDynamicCode("Module construction invokes Scorch's structural-module adapter prewarm path, which builds generic types at runtime.")]
public sealed class TdnnLayer : Module
{
    /// <summary>
    /// Registered under "layers", so the parameter keys read layers.0.*, layers.2.* and so on;
    /// changing the order or the name breaks saved weights.
    /// </summary>
    private readonly Sequential layers;

    /// <summary>Initializes a 1-D convolution layer under the framework's default precision.</summary>
    /// <param name="inChannels">Channel count of the input representation, the convolution's <c>in_channels</c>.</param>
    /// <param name="outChannels">The convolution's <c>out_channels</c>, also <see cref="BatchNorm1d"/>'s feature count.</param>
    /// <param name="kernelSize">The temporal width of the dilated kernel.</param>
    /// <param name="dilation">Stride between the kernel's consecutive taps.</param>
    /// <param name="padding">
    /// The sample padding per side; <see langword="null"/> derives <c>(dilation * (kernelSize - 1)) / 2</c>.
    /// </param>
    /// <param name="device">Where the layer is materialized; <see langword="null"/> for the framework default device.</param>
    /// <param name="activation">A factory for the layer's activation module; <see langword="null"/> for a fresh <see cref="ReLU"/>.</param>
    public TdnnLayer(int inChannels, int outChannels, int kernelSize, int dilation = 1, int? padding = null, Device? device = null, Func<Module>? activation = null)
        : this(inChannels, outChannels, kernelSize, Dtype.Default, dilation, padding, device, activation)
    {
    }

    /// <summary>Initializes a 1-D convolution layer at an explicit precision.</summary>
    /// <param name="inChannels">Channel count of the input representation, the convolution's <c>in_channels</c>.</param>
    /// <param name="outChannels">The convolution's <c>out_channels</c>, also <see cref="BatchNorm1d"/>'s feature count.</param>
    /// <param name="kernelSize">The temporal width of the dilated kernel.</param>
    /// <param name="dtype">The dtype of every constituent layer's weights and biases.</param>
    /// <param name="dilation">Stride between the kernel's consecutive taps.</param>
    /// <param name="padding">
    /// The sample padding per side; <see langword="null"/> derives <c>(dilation * (kernelSize - 1)) / 2</c>.
    /// </param>
    /// <param name="device">Where the layer is materialized; <see langword="null"/> for the framework default device.</param>
    /// <param name="activation">A factory for the layer's activation module; <see langword="null"/> for a fresh <see cref="ReLU"/>.</param>
    public TdnnLayer(int inChannels, int outChannels, int kernelSize, Dtype dtype, int dilation = 1, int? padding = null, Device? device = null, Func<Module>? activation = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kernelSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dilation);

        // The default padding d(k−1)/2 keeps the length "same" only for odd k; for example, k = 3,
        // d = 2 gives padding 2.
        int pad = padding ?? ((dilation * (kernelSize - 1)) / 2);

        // Only an explicitly negative padding can fail this check, since the derived value is
        // never negative.
        ArgumentOutOfRangeException.ThrowIfNegative(pad);

        this.InChannels = inChannels;
        this.OutChannels = outChannels;

        // A factory rather than an instance, so no two layers share one activation module; a factory that
        // yields null fails loudly.
        var act = activation is null ? new ReLU() : activation() ?? throw new ArgumentNullException(nameof(activation), "The activation factory produced a null module.");

        this.layers = RegisterModule(
            "layers",
            new Sequential(
                new Conv1d(inChannels, outChannels, kernelSize, dtype, 1, pad, dilation, 1, true, device),
                act,
                new BatchNorm1d(outChannels, 1e-5, 0.1, dtype, device)));
    }

    /// <summary>Gets the channel count of the input representation, the convolution's <c>in_channels</c>.</summary>
    public int InChannels { get; }

    /// <summary>Gets the convolution's <c>out_channels</c>, also <see cref="BatchNorm1d"/>'s feature count.</summary>
    public int OutChannels { get; }

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return this.layers.Forward(input);
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => this.layers.OutputShape(inputShape);
}
