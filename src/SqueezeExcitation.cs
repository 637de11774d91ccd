using System.Diagnostics.CodeAnalysis;
using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>
/// A channel re-weighting gate: a bottlenecked squeeze-excitation over a rank-3 representation.
/// </summary>
/// <remarks>
/// Globally average-pools the time axis, runs the pooled channel descriptor through a kernel-1
/// bottleneck (down, rectify, up) and a sigmoid gate, and re-weights the input channel-wise, so the block
/// amplifies informative channels and suppresses uninformative ones; the "emphasized channel attention"
/// of ECAPA-TDNN.
/// </remarks>
/// <param name="channels">
/// The expected channel count of the input; must be positive.
/// </param>
/// <param name="bottleneck">The hidden width of the squeeze path; defaults to <c>128</c>.</param>
/// <param name="device">Where the bottleneck convolutions are placed; <see langword="null"/> for the framework default.</param>
[RequiresUnreferencedCode("Scorch registers module adapters by discovering assemblies that reference Scorch.Bindings, a process the linker cannot follow.")]
[RequiresDynamicCode("Module construction invokes Scorch's structural-module adapter prewarm path, which builds generic types at runtime.")]
public sealed class SqueezeExcitation : Module
{
    /// <summary>
    /// Both convolutions are kernel 1, so they work on the pooled [N, C, 1] descriptor alone.
    /// </summary>
    private readonly Conv1d down;
    private readonly Conv1d up;

    /// <summary>Initialises a block under the framework's default precision and device.</summary>
    /// <param name="channels">The expected channel count of the block's input.</param>
    /// <param name="bottleneck">The squeeze path's hidden width.</param>
    /// <param name="device">Where the weights are placed; <see langword="null"/> for the framework default.</param>
    public SqueezeExcitation(int channels, int bottleneck = 128, Device? device = null)
        : this(channels, Dtype.Default, bottleneck, device)
    {
    }

    /// <summary>Initialises a block at an explicit precision.</summary>
    /// <param name="channels">The expected channel count of the block's input.</param>
    /// <param name="dtype">The dtype of both bottleneck convolutions' weights and biases.</param>
    /// <param name="bottleneck">The squeeze path's hidden width.</param>
    /// <param name="device">Where the weights are placed; <see langword="null"/> for the framework default.</param>
    public SqueezeExcitation(int channels, Dtype dtype, int bottleneck = 128, Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bottleneck);

        this.Channels = channels;
        this.Bottleneck = bottleneck;

        // A kernel-1 bottleneck: the pooled descriptor narrows to the squeeze path and back with no
        // temporal context, so the gate is a pure per-channel re-weighting.
        this.down = RegisterModule("down", new Conv1d(channels, bottleneck, 1, dtype, 1, 0, 1, 1, true, device));
        this.up = RegisterModule("up", new Conv1d(bottleneck, channels, 1, dtype, 1, 0, 1, 1, true, device));
    }

    /// <summary>Gets the expected channel count of the block's input.</summary>
    public int Channels { get; }

    /// <summary>Gets the squeeze path's hidden width.</summary>
    public int Bottleneck { get; }

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Validation runs before pooling so that a wrong rank or channel count fails with a clear
        // message and not inside the convolution.
        ValidateInput(input.Shape);

        // Squeeze: pool the time axis to one descriptor per channel ...
        var pooled = input.Mean(2, true);

        // ... excite: the bottleneck and sigmoid gate read only the channel axis ...
        var scale = this.up.Forward(this.down.Forward(pooled).Relu()).Sigmoid();

        // ... reweight: the gate broadcasts over every frame of its channel.
        return input.Mul(scale);
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape)
    {
        ValidateInput(inputShape);
        return inputShape;
    }

    private void ValidateInput(IReadOnlyList<long> shape)
    {
        if (shape.Count != 3) {
            throw new ArgumentException($"{nameof(SqueezeExcitation)} expects a rank-3 [N, C, L] input, got rank {shape.Count}.", nameof(shape));
        }

        if (shape[1] != this.Channels) {
            throw new ArgumentException($"{nameof(SqueezeExcitation)} expects {this.Channels} channels on axis 1, got {shape[1]}.", nameof(shape));
        }
    }
}
