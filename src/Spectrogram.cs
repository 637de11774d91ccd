using Axiom.Core;
using Axiom.Data;

namespace Axiom.Audio;

/// <summary>
/// The magnitude of a signal's short-time Fourier transform: a transform that turns a waveform into its
/// magnitude or power spectrogram.
/// </summary>
/// <remarks>
/// A windowed STFT followed by the squared magnitude summed over the STFT's trailing axis, raised to
/// <c>power / 2</c>; with no filterbank or phase branch, the output is sized by the FFT.
/// </remarks>
public sealed class Spectrogram : ITransform<Tensor, Tensor>
{
    private readonly int nFft;
    private readonly int hopLength;
    private readonly int winLength;
    private readonly double power;
    private readonly WindowKind window;

    /// <summary>
    /// Initialises a spectrogram.
    /// </summary>
    /// <param name="nFft">The FFT size — the frequency bins per frame, <c>nFft / 2 + 1</c> of them.</param>
    /// <param name="hopLength">
    /// The samples between frames; <see langword="null"/> makes it <c>nFft / 4</c>.
    /// </param>
    /// <param name="winLength">The analysis window's length; <see langword="null"/> makes it <paramref name="nFft"/>.</param>
    /// <param name="power">The exponent applied after the magnitude: <c>1</c> for magnitude, <c>2</c> for power.</param>
    /// <param name="window">The window family tapered over each frame, of length <paramref name="winLength"/>.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="nFft"/>, <paramref name="hopLength"/>, or <paramref name="winLength"/> is not positive,
    /// <paramref name="winLength"/> exceeds <paramref name="nFft"/>, or <paramref name="power"/> is not positive.
    /// </exception>
    public Spectrogram(int nFft, int? hopLength = null, int? winLength = null, double power = 2, WindowKind window = WindowKind.Hann)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(nFft);

        int win = winLength ?? nFft;
        // With nFft below 4 the default hop truncates to 0 and the check below throws.
        int hop = hopLength ?? (nFft / 4);

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(hop);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(win);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(win, nFft);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(power);

        this.nFft = nFft;
        this.hopLength = hop;
        this.winLength = win;
        this.power = power;
        this.window = window;
    }

    /// <summary>
    /// Gets the number of frequency bins per frame — half the FFT plus one.
    /// </summary>
    public int FrequencyBins => this.nFft / 2 + 1;

    /// <inheritdoc />
    public Tensor Apply(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // The window is rebuilt on every call so it always matches the input's dtype and device.
        var winTensor = Windows.Create(this.window, this.winLength, input.Dtype, input.Device);
        // The boolean flags are passed by position, so their order must follow the Stft signature;
        // the result has a trailing pair of axes, which the next line squares and sums.
        var stftResult = input.Stft(this.nFft, this.hopLength, this.winLength, winTensor, false, true, false);
        // Summing squared components over the trailing axis gives |X|², the power spectrum.
        var magnitude = stftResult.Mul(stftResult).Sum(-1);

        // Power 2 skips the Pow because |X|² is already the result; any other p uses (|X|²)^(p/2),
        // so p = 1 gives the magnitude.
        return this.power == 2 ? magnitude : magnitude.Pow(this.power / 2);
    }
}
