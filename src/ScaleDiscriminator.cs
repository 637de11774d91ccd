using System.Diagnostics.CodeAnalysis;
using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>A strided convolutional probe operating on one resolution of a waveform.</summary>
/// <remarks>
/// A scale discriminator works on the waveform itself rather than on a spectrogram. Each stage is a
/// convolution with a small kernel (<c>15</c> by default) followed by a leaky rectifier, and every stage
/// after the first strides the signal down. A kernel-5 tail and a kernel-3 head then emit a single patch
/// score per time location. A bank instantiates one probe per resolution of the waveform.
/// </remarks>
/// <param name="channels">
/// The output width of each strided stage, ordered input-most. The first stage reads the waveform's
/// single channel regardless of this choice. Defaults to <c>16, 64, 256, 512</c>.
/// </param>
/// <param name="kernelSize">
/// The time extent of every strided stage, odd so "same" padding keeps frames aligned. Defaults to
/// <c>15</c>.
/// </param>
/// <param name="stride">
/// The time stride of every stage after the first, at least <c>1</c> and <c>2</c> by default.
/// </param>
/// <param name="negativeSlope">The negative slope of every leaky rectifier, forwarded to <see cref="LeakyReLU"/>.</param>
/// <param name="device">
/// Where the freshly initialised weights are placed; <see langword="null"/> for the framework default.
/// </param>
/// <remarks>
/// The first stage keeps stride <c>1</c> and every later stage uses <paramref name="stride"/>, all with
/// <c>padding = (kernel - 1) / 2</c> and no grouping. The <c>stride = 1, kernel = 5</c> tail and the
/// single-channel head carry no grouping either. Every weight and bias uses the <see cref="Conv1d"/>
/// default initialisation.
/// </remarks>
/// <exception cref="ArgumentOutOfRangeException">
/// <paramref name="kernelSize"/> or <paramref name="stride"/> is not positive, <paramref name="channels"/>
/// is empty, or <paramref name="channels"/> holds a non-positive width.
/// </exception>
[RequiresUnreferencedCode("Scorch registers module adapters by discovering assemblies that reference Scorch.Bindings, a process the linker cannot follow.")]
[RequiresDynamicCode("Module construction invokes Scorch's structural-module adapter prewarm path, which builds generic types at runtime.")]
public sealed class ScaleDiscriminator : Module
{
    /// <summary>
    /// One stride-1 stage followed by stages that each stride by the configured factor; with the
    /// defaults the four widths give three halvings, so an input of 8000 samples reaches the tail
    /// at 1000 frames.
    /// </summary>
    private readonly Conv1d[] convs;
    private readonly Conv1d tail;
    private readonly Conv1d post;
    private readonly LeakyReLU activation;

    /// <summary>Initialises a discriminator under the framework's default precision and device.</summary>
    /// <param name="channels">The output width of each strided stage, or <see langword="null"/> for the default.</param>
    /// <param name="kernelSize">The kernel of every strided stage.</param>
    /// <param name="stride">The stride of every stage after the first.</param>
    /// <param name="negativeSlope">The leaky rectifier's negative slope.</param>
    /// <param name="device">Where the weights are placed; <see langword="null"/> for the framework default.</param>
    public ScaleDiscriminator(int[]? channels = null, int kernelSize = 15, int stride = 2, double negativeSlope = 0.1, Device? device = null)
        : this(Dtype.Default, channels, kernelSize, stride, negativeSlope, device)
    {
    }

    /// <summary>Initialises a discriminator at an explicit precision.</summary>
    /// <param name="dtype">The dtype of every weight and bias.</param>
    /// <param name="channels">The output width of each strided stage, or <see langword="null"/> for the default.</param>
    /// <param name="kernelSize">The kernel of every strided stage.</param>
    /// <param name="stride">The stride of every stage after the first.</param>
    /// <param name="negativeSlope">The leaky rectifier's negative slope.</param>
    /// <param name="device">Where the weights are placed; <see langword="null"/> for the framework default.</param>
    public ScaleDiscriminator(Dtype dtype, int[]? channels = null, int kernelSize = 15, int stride = 2, double negativeSlope = 0.1, Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kernelSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stride);

        // The caller's array is copied so later edits to it cannot change the widths this module
        // was built from.
        var widths = channels is null ? new[] { 16, 64, 256, 512 } : channels.ToArray();

        // An empty width list would leave the tail and head with a single input channel and no
        // strided stage at all, so it is rejected up front.
        if (widths.Length == 0) {
            throw new ArgumentOutOfRangeException(nameof(channels), "At least one convolution layer is required.");
        }

        // "Same" padding for an odd kernel, so every strided stage lands on the floor((L - 1) / stride) + 1
        // frame count.
        int pad = (kernelSize - 1) / 2;

        // One activation instance is reused after every stage; it holds no weights, so sharing it
        // leaves the parameter set unchanged.
        activation = new LeakyReLU(negativeSlope);

        this.convs = new Conv1d[widths.Length];

        // The first stage always reads one channel, whatever the first configured width is.
        int inChannels = 1;

        for (int i = 0; i < widths.Length; i++) {
            // Each width is checked as the loop reaches it, so a bad width further down throws
            // only after the earlier stages are built.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(widths[i]);

            // The first stage keeps the waveform's full resolution; every later stage strides it down.
            int stageStride = i == 0 ? 1 : stride;

            // Registration names run conv0, conv1 and so on in stage order; renaming or reordering
            // them changes the parameter keys a saved model is loaded by.
            this.convs[i] = RegisterModule($"conv{i}", new Conv1d(inChannels, widths[i], kernelSize, dtype, stageStride, pad, 1, 1, true, device));
            inChannels = widths[i];
        }

        // The tail keeps both the width and the frame count: a kernel of 5 with padding 2 at
        // stride 1 maps L frames to L frames.
        this.tail = RegisterModule("tail", new Conv1d(inChannels, inChannels, 5, dtype, 1, 2, 1, 1, true, device));
        // The head collapses the channels to one score per frame; a kernel of 3 with padding 1
        // leaves the frame count as it is.
        this.post = RegisterModule("post", new Conv1d(inChannels, 1, 3, dtype, 1, 1, 1, 1, true, device));
    }

    /// <summary>Discriminates one rank-3 waveform at a single temporal resolution.</summary>
    /// <param name="waveform">A rank-3 <c>[N, 1, L]</c> waveform.</param>
    /// <returns>
    /// The patch score map, together with every activation the score was read from.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="waveform"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="waveform"/> is not rank-3 with a single channel.</exception>
    public DiscriminatorOutput Discriminate(Tensor waveform)
    {
        ArgumentNullException.ThrowIfNull(waveform);

        if (waveform.Rank != 3 || waveform.Shape[1] != 1) {
            throw new ArgumentException(
                $"{nameof(ScaleDiscriminator)} expects a rank-3 [N, 1, L] waveform, got [{string.Join(", ", waveform.Shape)}].",
                nameof(waveform));
        }

        // The list holds every stage output plus the tail output but not the head score, so it has
        // one entry per width plus one.
        var activations = new List<Tensor>(convs.Length + 1);
        var current = waveform;

        foreach (var conv in convs) {
            // Each stage output is recorded after its activation, so every entry is a rectified
            // feature map.
            current = activation.Forward(conv.Forward(current));
            activations.Add(current);
        }

        current = activation.Forward(tail.Forward(current));
        activations.Add(current);

        // The score is taken straight from the head with no rectifier after it, so it may be
        // negative.
        var score = post.Forward(current);

        return new DiscriminatorOutput([score], [activations]);
    }
}
