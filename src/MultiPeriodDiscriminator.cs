using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>
/// The multi-period discriminator (MPD) of HiFi-GAN: <see cref="PeriodDiscriminator"/>
/// members at pairwise coprime periods.
///
/// <para>
/// Coprime periods keep the members' sub-sampled views from overlapping, so each member
/// captures a distinct periodic structure of the waveform.
/// </para>
/// </summary>
public sealed class MultiPeriodDiscriminator : Module
{
    private readonly PeriodDiscriminator[] members;

    /// <param name="periods">Periods in <see cref="PeriodDiscriminator"/> coordinates.
    /// HiFi-GAN's paper uses <c>{2, 3, 5, 7, 11}</c>.</param>
    public MultiPeriodDiscriminator(
        int[]? periods = null,
        int[]? channels = null,
        double negativeSlope = 0.1,
        Device? device = null)
        : this(
            Dtype.Default,
            periods,
            channels,
            negativeSlope,
            device)
    {
    }

    /// <param name="periods">Periods in <see cref="PeriodDiscriminator"/> coordinates.
    /// HiFi-GAN's paper uses <c>{2, 3, 5, 7, 11}</c>.</param>
    public MultiPeriodDiscriminator(
        Dtype dtype,
        int[]? periods = null,
        int[]? channels = null,
        double negativeSlope = 0.1,
        Device? device = null)
    {
        // The spread copies the caller's array, so later changes to it do not affect the members.
        int[] selected = periods is null ? [2, 3, 5, 7, 11] : [.. periods];
        if (selected.Length == 0)
        {
            throw new ArgumentException("At least one period is required.", nameof(periods));
        }

        this.members = new PeriodDiscriminator[selected.Length];
        for (int i = 0; i < selected.Length; i++)
        {
            // Module names include the period, so two equal periods would register the same name.
            this.members[i] = this.RegisterModule(
                $"period{selected[i]}",
                new PeriodDiscriminator(selected[i], dtype, channels, negativeSlope: negativeSlope, device: device));
        }
    }

    /// <summary>The sub-sampling periods, in construction order.</summary>
    public IReadOnlyList<int> Periods => [.. this.members.Select(member => member.Period)];

    /// <inheritdoc cref="PeriodDiscriminator.Discriminate"/>
    public DiscriminatorOutput Discriminate(Tensor waveform)
    {
        ArgumentNullException.ThrowIfNull(waveform);
        // Member outputs are combined in construction order, the same order that Periods reports.
        return DiscriminatorOutput.Combine([.. this.members.Select(member => member.Discriminate(waveform))]);
    }
}
