using Axiom.Core;
using Axiom.Data;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>
/// The shared frame-geometry of a module that converts a time-domain signal to a magnitude spectrogram:
/// an STFT size, a hop, and the resulting frequency-band count.
/// </summary>
/// <remarks>
/// The tensor work is done by a transform supplied at construction; this base only holds the frame
/// geometry. A signal of <c>L</c> trailing samples frames into <c>1 + (L - nFft) / hop</c> columns along
/// the spectrogram's time axis, which is what <see cref="OutputShape"/> reports.
/// </remarks>
public abstract class SpectralFrontEnd : Module
{
    /// <summary>
    /// Forward hands all tensor work to this transform; the geometry fields only feed OutputShape
    /// and are not checked against it.
    /// </summary>
    private readonly ITransform<Tensor, Tensor> transform;

    /// <summary>
    /// Initialises the shared front-end state around a transform that performs the actual STFT.
    /// </summary>
    /// <param name="transform">The transform <see cref="Forward"/> delegates to; it owns the tensor work.</param>
    /// <param name="nFft">The FFT size, so the spectrogram has <see cref="FeatureBands"/> <c>= nFft / 2 + 1</c>.</param>
    /// <param name="hop">The frame hop, in samples.</param>
    /// <param name="featureBands">The spectrogram's frequency-band count.</param>
    /// <exception cref="ArgumentNullException"><paramref name="transform"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="nFft"/>, <paramref name="hop"/>, or <paramref name="featureBands"/> is not positive.</exception>
    private protected SpectralFrontEnd(ITransform<Tensor, Tensor> transform, int nFft, int hop, int featureBands)
    {
        // FeatureBands is taken as given and not checked against nFft / 2 + 1; the caller keeps
        // the two consistent.
        ArgumentNullException.ThrowIfNull(transform);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(nFft);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(hop);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(featureBands);

        this.transform = transform;
        this.NFft = nFft;
        this.Hop = hop;
        this.FeatureBands = featureBands;
    }

    /// <summary>
    /// Gets the FFT size, so the spectrogram has <see cref="FeatureBands"/> <c>= nFft / 2 + 1</c>.
    /// </summary>
    public int NFft { get; }

    /// <summary>
    /// Gets the frame hop, in samples.
    /// </summary>
    public int Hop { get; }

    /// <summary>
    /// Gets the spectrogram's frequency-band count.
    /// </summary>
    public int FeatureBands { get; }

    /// <inheritdoc />
    /// <remarks>Delegates to <see cref="ITransform{TIn, TOut}.Apply"/> of the transform supplied at construction.</remarks>
    public sealed override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        return this.transform.Apply(input);
    }

    /// <inheritdoc />
    /// <remarks>
    /// The trailing sample axis is replaced by <c>[FeatureBands, frames]</c>, where a signal of <c>L</c>
    /// trailing samples frames into <c>1 + (L - nFft) / hop</c> columns.
    /// </remarks>
    public sealed override Shape OutputShape(Shape inputShape)
    {
        if (inputShape.Rank == 0) {
            throw new ArgumentException("A spectral front-end requires a trailing sample axis.", nameof(inputShape));
        }

        long length = inputShape[inputShape.Rank - 1];

        // A signal shorter than one frame would give a non-positive frame count, so it is
        // rejected.
        if (length < this.NFft) {
            throw new ArgumentException($"A spectral front-end needs at least nFft={this.NFft} samples, got {length}.", nameof(inputShape));
        }

        // No centring or padding is assumed: for example, L = 1024, nFft = 400, hop = 100 gives 1
        // + 624/100 = 7 frames under integer division.
        long frames = 1 + ((length - this.NFft) / this.Hop);

        // One more dimension than the input: the sample axis is replaced by two axes, bands and
        // frames.
        var dims = new long[inputShape.Rank + 1];

        for (int i = 0; i < inputShape.Rank - 1; i++) {
            dims[i] = inputShape[i];
        }

        dims[inputShape.Rank - 1] = this.FeatureBands;
        dims[inputShape.Rank] = frames;

        return new Shape(dims);
    }
}
