using System.Diagnostics.CodeAnalysis;
using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>
/// The emphasized channel and multi-scale backbone block of the ECAPA-TDNN speaker-verification lineage.
/// </summary>
/// <remarks>
/// A pointwise 1-D convolution (<see cref="TdnnLayer"/>), a Res2Net multi-hierarchical convolution
/// (<see cref="Res2NetBlock"/>), a second pointwise convolution (<see cref="TdnnLayer"/>), and a
/// squeeze-and-excitation gate, all added to a residual branch. The residual branch is a pointwise
/// (kernel-1) convolution when the input and output widths differ and the identity otherwise; Res2Net's
/// splits sit between the two pointwise layers, so the split constraint never applies to the outer input
/// width.
/// </remarks>
/// <param name="inChannels">Channel count of the block's input, the residual branch's input width.</param>
/// <param name="outChannels">
/// Channel count of every internal and output representation, the residual branch's output width.
/// Divisible by <paramref name="scale"/>.
/// </param>
/// <param name="kernelSize">
/// The temporal width of the Res2Net stage, the only layer here that sees past the current frame on the
/// time axis; the pointwise stages are kernel-1 throughout. Defaults to <c>3</c>.
/// </param>
/// <param name="dilation">The Res2Net stage's dilation.</param>
/// <param name="scale">The Res2Net split factor; defaults to <c>8</c>.</param>
/// <param name="seBottleneck">
/// The hidden width of the squeeze-excitation path; defaults to <c>128</c>.
/// </param>
/// <param name="device">Where the constituent layers are placed; <see langword="null"/> for the framework default.</param>
[RequiresUnreferencedCode("Scorch registers module adapters by discovering assemblies that reference Scorch.Bindings, a process the linker cannot follow.")]
[RequiresDynamicCode("Module construction invokes Scorch's structural-module adapter prewarm path, which builds generic types at runtime.")]
public sealed class SERes2NetBlock : Module
{
    /// <summary>
    /// The body runs tdnn1, res2net, tdnn2 and se in that order, and the result is added to the
    /// residual branch.
    /// </summary>
    private readonly TdnnLayer tdnn1;
    private readonly Res2NetBlock res2net;
    private readonly TdnnLayer tdnn2;
    private readonly SqueezeExcitation se;
    /// <summary>
    /// Null when the input and output widths match, in which case the residual is the input itself.
    /// </summary>
    private readonly TdnnLayer? shortcut;

    /// <summary>Initialises a block under the framework's default precision and device.</summary>
    /// <param name="inChannels">Channel count of the block's input.</param>
    /// <param name="outChannels">Channel count of every internal and output representation.</param>
    /// <param name="kernelSize">The temporal width of the Res2Net stage.</param>
    /// <param name="dilation">The Res2Net stage's dilation.</param>
    /// <param name="scale">The Res2Net split factor.</param>
    /// <param name="seBottleneck">The squeeze-excitation path's hidden width.</param>
    /// <param name="device">Where the weights are placed; <see langword="null"/> for the framework default.</param>
    public SERes2NetBlock(int inChannels, int outChannels, int kernelSize = 3, int dilation = 1, int scale = 8, int seBottleneck = 128, Device? device = null)
        : this(inChannels, outChannels, Dtype.Default, kernelSize, dilation, scale, seBottleneck, device)
    {
    }

    /// <summary>Initialises a block at an explicit precision.</summary>
    /// <param name="inChannels">Channel count of the block's input.</param>
    /// <param name="outChannels">Channel count of every internal and output representation.</param>
    /// <param name="dtype">The dtype of every constituent layer's weights and biases.</param>
    /// <param name="kernelSize">The temporal width of the Res2Net stage.</param>
    /// <param name="dilation">The Res2Net stage's dilation.</param>
    /// <param name="scale">The Res2Net split factor.</param>
    /// <param name="seBottleneck">The squeeze-excitation path's hidden width.</param>
    /// <param name="device">Where the weights are placed; <see langword="null"/> for the framework default.</param>
    public SERes2NetBlock(int inChannels, int outChannels, Dtype dtype, int kernelSize = 3, int dilation = 1, int scale = 8, int seBottleneck = 128, Device? device = null)
    {
        // Only the two widths are checked here; the kernel, dilation, scale and bottleneck are
        // handed on to the constituent layers.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inChannels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outChannels);

        this.InChannels = inChannels;
        this.OutChannels = outChannels;

        // Kernel 1 with dilation 1 and derived padding 0 changes the width without moving the time
        // axis, so the residual stays frame-aligned with the body.
        this.tdnn1 = RegisterModule("tdnn1", new TdnnLayer(inChannels, outChannels, kernelSize: 1, dtype, dilation: 1, padding: null, device));
        // Res2Net runs at outChannels, so the split by scale applies to outChannels and not to
        // inChannels; for example, 512 channels at scale 8 gives 64 per split.
        this.res2net = RegisterModule("res2net", new Res2NetBlock(outChannels, dtype, kernelSize, scale, dilation, device));
        this.tdnn2 = RegisterModule("tdnn2", new TdnnLayer(outChannels, outChannels, kernelSize: 1, dtype, dilation: 1, padding: null, device));
        // The gate re-weights the body channels just before the residual sum, so the shortcut path
        // is never gated.
        this.se = RegisterModule("se", new SqueezeExcitation(outChannels, dtype, seBottleneck, device));

        // A kernel-1 convolution widens or narrows the residual branch to the body's output width; a
        // block whose widths already agree passes its input straight through.
        if (inChannels != outChannels) {
            // The shortcut is registered only when the widths differ, so an identity block saves
            // no shortcut parameters.
            this.shortcut = RegisterModule("shortcut", new TdnnLayer(inChannels, outChannels, kernelSize: 1, dtype, dilation: 1, padding: null, device));
        }
    }

    /// <summary>Gets the channel count of the block's input.</summary>
    public int InChannels { get; }

    /// <summary>Gets the channel count of every internal and output representation.</summary>
    public int OutChannels { get; }

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // The residual branch reads the raw input, not the output of tdnn1.
        var residual = this.shortcut is null ? input : this.shortcut.Forward(input);
        var body = this.se.Forward(this.tdnn2.Forward(this.res2net.Forward(this.tdnn1.Forward(input))));

        // The sum requires the body and residual shapes to match; both are outChannels wide, and
        // the time length matches as long as the Res2Net stage keeps it.
        return body.Add(residual);
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) =>
        // The body determines the output shape; the residual branch is built to match it.
        this.se.OutputShape(this.tdnn2.OutputShape(this.res2net.OutputShape(this.tdnn1.OutputShape(inputShape))));
}
