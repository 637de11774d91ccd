using Axiom.Core;
using Axiom.Data;

namespace Axiom.Audio;

/// <summary>
/// Mel-frequency cepstral coefficients: a log-mel spectrogram followed by a type II
/// discrete cosine transform, keeping the first <c>nMfcc</c> components.
///
/// <para>
/// The DCT decorrelates the filterbank energies and concentrates the spectral envelope in
/// the low-order coefficients, which is why the first handful are a compact, classic
/// feature vector for speech and a frequent preprocessing input for codec and text-to-speech
/// models.
/// </para>
/// </summary>
public sealed class Mfcc : ITransform<Tensor, Tensor>
{
    private readonly MelSpectrogram melSpectrogram;
    private readonly int nMels;
    private readonly int nMfcc;

    /// <param name="nMfcc">Cepstral coefficients to keep. Must not exceed
    /// <paramref name="nMels"/>.</param>
    public Mfcc(
        int sampleRate,
        int nFft,
        int? hopLength = null,
        int nMels = 128,
        int nMfcc = 40,
        double fMin = 0,
        double? fMax = null,
        WindowKind window = WindowKind.Hann)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(nMfcc);
        // The DCT keeps the first nMfcc of nMels components, so more coefficients than bands
        // cannot exist.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(nMfcc, nMels);

        // Power 2 with a log gives log power, which is the input the DCT expects for cepstral
        // coefficients.
        melSpectrogram = new MelSpectrogram(
            sampleRate,
            nFft,
            hopLength,
            nMels,
            fMin,
            fMax,
            power: 2,
            logMel: true,
            window: window);
        this.nMels = nMels;
        this.nMfcc = nMfcc;
    }

    /// <summary>Number of cepstral coefficients in the output.</summary>
    public int Coefficients => nMfcc;

    /// <summary>
    /// Applies the transform.
    /// </summary>
    /// <param name="input">A 2 D frame matrix <c>[N, frameLength]</c>.</param>
    /// <returns><c>[nMfcc, N]</c>.</returns>
    public Tensor Apply(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Log is applied before the DCT, so the coefficients describe the log spectral envelope.
        Tensor logMel = melSpectrogram.Apply(input);
        // nMfcc x nMels @ nMels x N: another single matmul, as for the mel projection.
        Tensor basis = Dct.Create(nMfcc, nMels, logMel.Dtype, logMel.Device);
        return basis.Matmul(logMel);
    }
}
