using Axiom.Core;
using Scorch.Bindings;

namespace Axiom.Audio;

/// <summary>
/// The multi-resolution STFT loss of ParallelWaveGAN and UnivNet: spectral
/// convergence plus log-magnitude L1, averaged over several analysis resolutions.
///
/// <para>
/// A single long window is accurate in frequency but blurs transients; a single
/// short window resolves transients but smears the spectrum. Summing the loss over
/// resolutions penalises each error class at the scale where it is visible.
/// </para>
///
/// <para>
/// Every analysis is the same framing, window, and transform, parameterised only by
/// size, so the loss is differentiable end to end.
/// </para>
/// </summary>
public sealed class MultiResolutionStftLoss
{
    /// <summary>
    /// Lower bound on spectral magnitudes before taking logs and ratios.
    /// </summary>
    private const double Epsilon = 1e-7;

    private readonly Spectrogram[] resolutions;

    /// <summary>
    /// Creates a loss over the FFT sizes 512, 1024 and 2048, with default hops and
    /// window lengths.
    /// </summary>
    public MultiResolutionStftLoss()
        : this([512, 1024, 2048])
    {
    }

    /// <summary>
    /// Creates a multi-resolution STFT loss.
    /// </summary>
    /// <param name="fftSizes">FFT size per resolution.</param>
    /// <param name="hopSizes">Hop per resolution. Null uses the spectrogram's default hop.</param>
    /// <param name="winSizes">Window length per resolution. Null uses the spectrogram's
    /// default window length.</param>
    /// <param name="window">Analysis window kind.</param>
    public MultiResolutionStftLoss(int[] fftSizes, int[]? hopSizes = null, int[]? winSizes = null, WindowKind window = WindowKind.Hann)
    {
        ArgumentNullException.ThrowIfNull(fftSizes);

        if (fftSizes.Length == 0)
        {
            throw new ArgumentException("At least one resolution is required.", nameof(fftSizes));
        }

        // Hop and window arrays are optional, but when given they must supply one entry for each
        // FFT size.
        if ((hopSizes is not null && hopSizes.Length != fftSizes.Length) ||
            (winSizes is not null && winSizes.Length != fftSizes.Length))
        {
            throw new ArgumentException("Hop and window arrays must match the number of FFT sizes.");
        }

        this.resolutions = new Spectrogram[fftSizes.Length];
        for (int i = 0; i < fftSizes.Length; i++)
        {
            this.resolutions[i] = new Spectrogram(
                fftSizes[i],
                hopSizes is null ? null : hopSizes[i],
                winSizes is null ? null : winSizes[i],
                power: 1.0,
                window: window);
        }
    }

    /// <summary>
    /// Number of analysis resolutions.
    /// </summary>
    public int ResolutionCount => this.resolutions.Length;

    /// <summary>
    /// The loss between two waveforms, a scalar tensor ready to <c>Backward</c>.
    /// </summary>
    /// <param name="predicted">Generator output, any trailing length and rank 1 to 3.</param>
    /// <param name="target">Ground truth of the same shape.</param>
    /// <remarks>
    /// Rank 3 waveforms <c>[batch, channels, time]</c> are analysed as one continuous
    /// signal per row, framing within each row independently. Multichannel models
    /// normally score one channel at a time.
    /// </remarks>
    public Tensor Compute(Tensor predicted, Tensor target)
    {
        ArgumentNullException.ThrowIfNull(predicted);
        ArgumentNullException.ThrowIfNull(target);

        // Shapes must match exactly, because both signals are framed identically and compared
        // element by element.
        if (!predicted.Shape.SequenceEqual(target.Shape))
        {
            throw new ArgumentException(
                $"predicted and target must share a shape, got [{string.Join(", ", predicted.Shape)}] and [{string.Join(", ", target.Shape)}].");
        }

        Tensor flatPredicted = Flatten(predicted);
        Tensor flatTarget = Flatten(target);
        Tensor? sum = null;

        foreach (Spectrogram analysis in this.resolutions)
        {
            Tensor magnitudePredicted = analysis.Apply(flatPredicted);
            Tensor magnitudeTarget = analysis.Apply(flatTarget);

            // Spectral convergence is Frobenius-normalised; the log-magnitude term is
            // averaged over the whole tensor.
            Tensor scEnergy = magnitudeTarget.Sub(magnitudePredicted).Norm();
            // The Epsilon floor on the denominator keeps an all-silent target from dividing by
            // zero.
            Tensor convergence = scEnergy.Div(magnitudeTarget.Norm().ClampMin(Epsilon));
            // Both magnitudes are floored before the log, so silent bins give a finite log of 1e-7
            // rather than negative infinity.
            Tensor logMagnitude = magnitudeTarget.ClampMin(Epsilon).Log()
                .Sub(magnitudePredicted.ClampMin(Epsilon).Log())
                .Abs()
                .Mean();
            Tensor term = convergence.Add(logMagnitude);
            sum = sum is null ? term : sum.Add(term);
        }

        // The sum is divided by the resolution count, so adding resolutions does not change the
        // loss scale; at least one is guaranteed, so the sum is never null.
        return sum!.Div(this.resolutions.Length);
    }

    // Framing works on a 2 D matrix: fold leading axes together so the time axis stays last.
    private static Tensor Flatten(Tensor waveform)
    {
        return waveform.Rank <= 2
            ? waveform
            : waveform.Reshape([-1L, waveform.Shape[^1]]);
    }
}
