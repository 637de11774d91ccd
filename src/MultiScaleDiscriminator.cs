using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>
/// The multi-scale discriminator (MSD) of MelGAN and HiFi-GAN: several
/// <see cref="ScaleDiscriminator"/> members, the later ones fed progressively
/// downsampled waveforms.
///
/// <para>
/// Member <c>k</c> sees the input average-pooled by <c>2^k</c>, so member 0 judges
/// sample-level texture and the last member judges the coarse envelope.
/// </para>
/// </summary>
public sealed class MultiScaleDiscriminator : Module
{
    private readonly ScaleDiscriminator[] members;

    /// <param name="scales">Number of members. HiFi-GAN's V1, V2 and V3 all use 3.</param>
    public MultiScaleDiscriminator(
        int scales = 3,
        int[]? channels = null,
        double negativeSlope = 0.1,
        Device? device = null)
        : this(
            Dtype.Default,
            scales,
            channels,
            negativeSlope,
            device)
    {
    }

    /// <param name="scales">Number of members. HiFi-GAN's V1, V2 and V3 all use 3.</param>
    /// <param name="channels">Early channel widths for every member, as in
    /// <see cref="ScaleDiscriminator"/>.</param>
    /// <param name="negativeSlope">LeakyReLU slope.</param>
    /// <param name="device">Device for parameters. Null is the CPU.</param>
    public MultiScaleDiscriminator(
        Dtype dtype,
        int scales = 3,
        int[]? channels = null,
        double negativeSlope = 0.1,
        Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(scales);

        this.members = new ScaleDiscriminator[scales];
        for (int i = 0; i < scales; i++)
        {
            this.members[i] = this.RegisterModule(
                $"scale{i}",
                new ScaleDiscriminator(dtype, channels, negativeSlope: negativeSlope, device: device));
        }
    }

    /// <summary>Number of members.</summary>
    public int Scales => this.members.Length;

    /// <inheritdoc cref="ScaleDiscriminator.Discriminate"/>
    public DiscriminatorOutput Discriminate(Tensor waveform)
    {
        ArgumentNullException.ThrowIfNull(waveform);

        var outputs = new DiscriminatorOutput[this.members.Length];
        Tensor input = waveform;
        for (int scale = 0; scale < this.members.Length; scale++)
        {
            // The pooling compounds, so member k sees a signal halved k times; with three scales,
            // member 2 runs at a quarter rate.
            if (scale > 0)
            {
                input = Downsample(input);
            }

            outputs[scale] = this.members[scale].Discriminate(input);
        }

        return DiscriminatorOutput.Combine(outputs);
    }

    // Average pooling along time with kernel 4, stride 2 and padding 1; the divisor counts
    // padded positions.
    private static Tensor Downsample(Tensor waveform)
    {
        using Tensor unsqueezed = waveform.Unsqueeze(2);
        // Kernel 4, stride 2 and padding 1 take T to floor(T/2); for T of 8192 the output is 4096.
        // The unsqueeze lets the 2-D pool act on time alone.
        return unsqueezed.AvgPool2d([1, 4], [1, 2], [0, 1]).Squeeze(2);
    }
}
