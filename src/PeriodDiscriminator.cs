using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>
/// The HiFi-GAN period sub-discriminator: folds the 1-D waveform into (T/p, p) 2-D and convolves over that
/// plane, so periodicity at exactly p samples lands in the convolution's own inductive bias rather than being
/// something the network has to infer from raw autocorrelation.
/// </summary>
public sealed class PeriodDiscriminator : Module
{
    private readonly int period;
    private readonly Conv2d[] convs;
    private readonly Conv2d post;
    private readonly LeakyReLU activation;

    /// <param name="channels">
    /// Optional widths for the convolution body; the default is {32, 128, 512, 1024}. <c>null</c> keeps that.
    /// </param>
    public PeriodDiscriminator(
        int period,
        int[]? channels = null,
        int kernelSize = 5,
        int stride = 3,
        double negativeSlope = 0.1,
        Device? device = null)
        : this(period, Dtype.Default, channels, kernelSize, stride, negativeSlope, device)
    {
    }

    public PeriodDiscriminator(
        int period,
        Dtype dtype,
        int[]? channels = null,
        int kernelSize = 5,
        int stride = 3,
        double negativeSlope = 0.1,
        Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(period);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kernelSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stride);

        // The caller's array is copied so later edits to it cannot desync from the built layers.
        var widths = channels is null ? new[] { 32, 128, 512, 1024 } : channels.ToArray();
        if (widths.Length == 0)
            throw new ArgumentOutOfRangeException(nameof(channels), "At least one convolution layer is required.");

        this.period = period;
        activation = new LeakyReLU(negativeSlope);
        // Half the kernel, so with an odd kernel and step one the folded row count is preserved.
        var padding = (kernelSize - 1) / 2;
        convs = new Conv2d[widths.Length];
        var previous = 1;
        for (var index = 0; index < widths.Length; index++)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(widths[index], nameof(widths) + "[i]");
            // The last body layer keeps stride one, so only the earlier layers shrink the T/p
            // axis.
            var step = index == widths.Length - 1 ? 1 : stride;
            convs[index] = RegisterModule($"conv{index.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                new Conv2d(
                    previous,
                    widths[index],
                    (kernelSize, 1),
                    dtype,
                    stride: (step, 1),
                    padding: (padding, 0),
                    device: device));
            previous = widths[index];
        }
        post = RegisterModule("post", new Conv2d(previous, 1, (3, 1), dtype, stride: (1, 1), padding: (1, 0), device: device));
    }

    public int Period => period;

    /// <param name="waveform">[N, 1, L] with any nonnegative length.</param>
    public DiscriminatorOutput Discriminate(Tensor waveform)
    {
        ArgumentNullException.ThrowIfNull(waveform);
        var folded = FoldToPeriod(waveform);
        var features = new List<Tensor>(convs.Length);
        var current = folded;
        foreach (var conv in convs)
        {
            current = activation.Forward(conv.Forward(current));
            // Every post-activation map is kept for feature-matching losses, not just the final
            // score.
            features.Add(current);
        }
        return new DiscriminatorOutput([post.Forward(current)], [features]);
    }

    private Tensor FoldToPeriod(Tensor waveform)
    {
        if (waveform.Rank != 3 || waveform.Shape[1] != 1L)
        {
            throw new ArgumentException(
                $"{nameof(PeriodDiscriminator)} expects a rank-3 [N, 1, L] waveform, got [{string.Join(", ", waveform.Shape)}].",
                nameof(waveform));
        }

        var batch = waveform.Shape[0];
        var length = waveform.Shape[2];
        var working = waveform;
        // Right zero padding to a multiple of period is required for the reshape below; L = 10
        // with period 3 pads 2, giving 4 rows of 3.
        var remainder = length % period;
        if (remainder != 0)
        {
            var pad = period - remainder;
            using var zeros = Tensor.Zeros([batch, 1L, pad], waveform.Dtype, waveform.Device);
            working = Tensor.Cat([waveform, zeros], 2L);
        }

        // [N, 1, T'] -> [N, 1, T'/p, p]: time becomes two spatial axes over which Conv2d runs, with the
        // period p on the last of them.
        return working.Reshape(batch, 1L, working.Shape[2] / period, period);
    }
}
