using Axiom.Core;
using Axiom.Data;

namespace Axiom.Audio;

/// <summary>
/// Maps a waveform to a mel-scaled power spectrogram:
/// <c>frames[N, T] -> spectrogram[nFft / 2 + 1, T] -> mel[nMels, T]</c>.
/// </summary>
/// <remarks>
/// <para>
/// The projection is a fixed, non-learnable <see cref="MelFilterbank"/> applied as one
/// matrix multiply, so a mel spectrogram costs one spectrogram pass plus one matmul rather
/// than many small operations.
/// </para>
///
/// <para>
/// The filterbank's dtype follows the spectrogram, so <c>float16</c> and <c>bfloat16</c>
/// inputs stay single-kind.
/// </para>
/// </remarks>
public sealed class MelSpectrogram : ITransform<Tensor, Tensor>
{
    // log(0) is -inf, which poisons both the loss and its gradient. Silence is floored to a
    // finite, very negative log-power instead.
    private const double LogFloor = 1e-10;

    private readonly Spectrogram spectrogram;
    private readonly int sampleRate;
    private readonly int nFft;
    private readonly int nMels;
    private readonly double fMin;
    private readonly double fMax;
    private readonly bool logMel;

    /// <param name="fMax">Defaults to the Nyquist frequency, <c>sampleRate / 2</c>.</param>
    /// <param name="logMel">Returns <c>log(mel + eps)</c> rather than linear mel power.</param>
    public MelSpectrogram(
        int sampleRate,
        int nFft,
        int? hopLength = null,
        int nMels = 128,
        double fMin = 0,
        double? fMax = null,
        double power = 2,
        bool logMel = false,
        WindowKind window = WindowKind.Hann)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(nMels);

        // The default top is computed before validation, so fMin is checked against the resolved
        // upper bound.
        double top = fMax ?? (sampleRate / 2.0);
        ArgumentOutOfRangeException.ThrowIfNegative(fMin);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(top, fMin);

        // The window length equals nFft, so each frame is windowed over the full FFT size without
        // padding.
        spectrogram = new Spectrogram(nFft, hopLength, nFft, power, window);
        this.sampleRate = sampleRate;
        this.nFft = nFft;
        this.nMels = nMels;
        this.fMin = fMin;
        this.fMax = top;
        this.logMel = logMel;
    }

    /// <summary>Number of mel bands in the output.</summary>
    public int MelBands => nMels;

    /// <summary>
    /// Applies the transform.
    /// </summary>
    /// <param name="input">A 2 D frame matrix <c>[N, frameLength]</c>.</param>
    /// <returns><c>[nMels, N]</c>.</returns>
    public Tensor Apply(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        Tensor spec = spectrogram.Apply(input);
        // The filterbank is rebuilt on every call in the spectrogram's dtype and device, so the
        // matmul never mixes kinds or devices.
        Tensor filterbank = MelFilterbank.Create(
            sampleRate,
            nFft,
            nMels,
            fMin,
            fMax,
            spec.Dtype,
            spec.Device);

        // [nMels, bins] times [bins, N] gives [nMels, N]; spec therefore has frequency on its
        // first axis.
        Tensor mel = filterbank.Matmul(spec);
        return logMel
            ? mel.ClampMin(LogFloor).Log()
            : mel;
    }
}
