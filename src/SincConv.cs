using System.Diagnostics.CodeAnalysis;
using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>
/// A learnable sinc band-pass convolution: every output channel is the difference of two learned ideal
/// low-pass impulse responses, Hamming-windowed.
/// </summary>
/// <remarks>
/// Each output channel is parameterised by a low cutoff <c>f1</c> and a band width <c>f2</c> in hertz, so a
/// channel's effective passband is <c>[f1, f1 + f2]</c>. The two values are folded to non-negative, the
/// low cutoff is held at least <see cref="MinLowHz"/> and the band at least <see cref="MinBandHz"/> wide,
/// and the high cutoff is capped at the Nyquist frequency, so a gradient descent can neither collapse a
/// filter nor make it vanish. The convolution has a single input channel, so it slots beneath a stack of
/// <see cref="Conv1d"/> layers.
/// </remarks>
/// <remarks>
/// The cutoffs are initialised from a mel-spaced bank whose band edges span
/// <c>[MinLowHz, Nyquist - MinBandHz]</c>.
/// </remarks>
[RequiresUnreferencedCode("Scorch registers module adapters by discovering assemblies that reference Scorch.Bindings, a process the linker cannot follow.")]
[RequiresDynamicCode("Module construction invokes Scorch's structural-module adapter prewarm path, which builds generic types at runtime.")]
public sealed class SincConv : Module
{
    /// <summary>
    /// Both parameters have shape [outChannels, 1] and hold raw values; Forward folds them through
    /// an absolute value plus a minimum before use.
    /// </summary>
    private readonly Parameter lowHz;
    private readonly Parameter bandHz;
    /// <summary>
    /// These four buffers have shape [1, kernelSize], so multiplying a [C, 1] cutoff by one of them
    /// gives a [C, kernelSize] grid of filters.
    /// </summary>
    private readonly Tensor timeScaled;
    private readonly Tensor invDenominator;
    private readonly Tensor window;
    private readonly Tensor centerGain;
    private readonly long[] stride;
    private readonly long[] padding;
    private readonly int sampleRate;
    private readonly double minLowHz;
    private readonly double minBandHz;

    /// <summary>Initialises a convolution under the framework's default precision and device.</summary>
    /// <param name="outChannels">The number of learned filters, at least <c>1</c>.</param>
    /// <param name="kernelSize">The filter length in samples; odd keeps the response symmetric about its centre.</param>
    /// <param name="sampleRate">The sampling rate, in Hz, of the signal being filtered.</param>
    /// <param name="stride">The convolution stride, at least <c>1</c>.</param>
    /// <param name="padding">Zero samples added to each side of the time axis.</param>
    /// <param name="minLowHz">The smallest permitted low cutoff, in Hz.</param>
    /// <param name="minBandHz">The smallest permitted band width, in Hz.</param>
    /// <param name="device">Where the parameters are placed; <see langword="null"/> for the framework default.</param>
    public SincConv(int outChannels, int kernelSize, int sampleRate, int stride = 1, int padding = 0, double minLowHz = 50, double minBandHz = 50, Device? device = null)
        : this(outChannels, kernelSize, sampleRate, Dtype.Default, stride, padding, minLowHz, minBandHz, device)
    {
    }

    /// <summary>Initialises a convolution at an explicit precision.</summary>
    /// <param name="outChannels">The number of learned filters, at least <c>1</c>.</param>
    /// <param name="kernelSize">The filter length in samples; odd keeps the response symmetric about its centre.</param>
    /// <param name="sampleRate">The sampling rate, in Hz, of the signal being filtered.</param>
    /// <param name="dtype">The dtype of the filter parameters.</param>
    /// <param name="stride">The convolution stride, at least <c>1</c>.</param>
    /// <param name="padding">Zero samples added to each side of the time axis.</param>
    /// <param name="minLowHz">The smallest permitted low cutoff, in Hz.</param>
    /// <param name="minBandHz">The smallest permitted band width, in Hz.</param>
    /// <param name="device">Where the parameters are placed; <see langword="null"/> for the framework default.</param>
    public SincConv(int outChannels, int kernelSize, int sampleRate, Dtype dtype, int stride = 1, int padding = 0, double minLowHz = 50, double minBandHz = 50, Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outChannels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kernelSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stride);
        ArgumentOutOfRangeException.ThrowIfNegative(padding);
        ArgumentOutOfRangeException.ThrowIfNegative(minLowHz);
        ArgumentOutOfRangeException.ThrowIfNegative(minBandHz);

        // An odd length puts one tap at t = 0, which the centre-gain and zero-denominator handling
        // depend on.
        if (kernelSize % 2 == 0) {
            throw new ArgumentException($"{nameof(SincConv)} requires an odd {nameof(kernelSize)}, got {kernelSize}.", nameof(kernelSize));
        }

        double nyquist = sampleRate / 2.0;

        // Even at the minimum cutoffs the top edge must sit below Nyquist; otherwise the initial
        // mel span would be empty or reversed.
        if (minLowHz + minBandHz >= nyquist) {
            throw new ArgumentOutOfRangeException(nameof(minBandHz), $"{nameof(minLowHz)} ({minLowHz}) + {nameof(minBandHz)} ({minBandHz}) must be below the Nyquist frequency ({nyquist}).");
        }

        this.OutChannels = outChannels;
        this.KernelSize = kernelSize;
        this.sampleRate = sampleRate;
        this.minLowHz = minLowHz;
        this.minBandHz = minBandHz;
        // Stored as single-element arrays, the form the Conv1d call in Forward takes.
        this.stride = [stride];
        this.padding = [padding];

        // The initial values have the minima subtracted, since Forward adds them back after taking
        // the absolute value.
        var (low, band) = MelInitialization(outChannels, nyquist);

        this.lowHz = RegisterParameter("low_hz", new Parameter(Tensor.FromArray(low, [outChannels, 1], dtype, device)));
        this.bandHz = RegisterParameter("band_hz", new Parameter(Tensor.FromArray(band, [outChannels, 1], dtype, device)));

        int half = (kernelSize - 1) / 2;
        var timeScaled = new double[kernelSize];
        var invDenominator = new double[kernelSize];
        var window = new double[kernelSize];
        var centerGain = new double[kernelSize];

        for (int i = 0; i < kernelSize; i++) {
            int t = i - half;

            // Multiplying by a cutoff f gives 2πft/sr, so the sine of that product is the ideal
            // low-pass numerator at tap t.
            timeScaled[i] = 2 * Math.PI * t / sampleRate;
            // The ideal low-pass at tap t is sin(2πft/sr)·sr/(πt); at t = 0 this factor is set to
            // 0 and the limit value comes in through centerGain.
            invDenominator[i] = t == 0 ? 0 : sampleRate / (Math.PI * t);
            // A Hamming window spanning the whole kernel. A single tap has no span to taper, so it
            // keeps a weight of 1 rather than dividing zero by zero.
            window[i] = kernelSize == 1 ? 1 : 0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (kernelSize - 1));
            // At t = 0 the band-pass limit is 2(high − low), so multiplying band by this 2 fills
            // the centre tap that invDenominator left at 0.
            centerGain[i] = t == 0 ? 2 : 0;
        }

        this.timeScaled = RegisterBuffer("time_scaled", Tensor.FromArray(timeScaled, [1, kernelSize], dtype, device));
        this.invDenominator = RegisterBuffer("inv_denominator", Tensor.FromArray(invDenominator, [1, kernelSize], dtype, device));
        this.window = RegisterBuffer("window", Tensor.FromArray(window, [1, kernelSize], dtype, device));
        this.centerGain = RegisterBuffer("center_gain", Tensor.FromArray(centerGain, [1, kernelSize], dtype, device));
    }

    /// <summary>Gets the number of learned filters — the output channel count.</summary>
    public int OutChannels { get; }

    /// <summary>Gets the filter length, in samples.</summary>
    public int KernelSize { get; }

    /// <summary>Gets the smallest permitted low cutoff, in Hz.</summary>
    public double MinLowHz => this.minLowHz;

    /// <summary>Gets the smallest permitted band width, in Hz.</summary>
    public double MinBandHz => this.minBandHz;

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // The absolute value plus the floor keeps the low cutoff at or above minLowHz however far
        // training pushes the raw value.
        var low = this.lowHz.Value.Abs().Add(this.lowHz.Value.FullLike(this.minLowHz));
        var band = this.bandHz.Value.Abs().Add(this.bandHz.Value.FullLike(this.minBandHz));
        // Capping the high edge at Nyquist and then recomputing band from it keeps the centre tap
        // and the normaliser consistent with the clamped edge.
        var high = low.Add(band).ClampMax(this.sampleRate / 2.0);
        band = high.Sub(low);

        var lowSin = low.Matmul(this.timeScaled).Sin();
        var filters = high.Matmul(this.timeScaled).Sin()
            .Sub(lowSin)
            .Mul(this.invDenominator)
            .Add(band.Mul(this.centerGain))
            .Mul(this.window)
            .Div(band.Mul(band.FullLike(2)).ClampMin(1e-9))
            .Reshape([this.OutChannels, 1, this.KernelSize]);

        // No bias, stride and padding as stored, dilation 1, and one group; the input must have
        // exactly one channel to match the [C, 1, K] filters.
        return input.Conv1d(filters, null, this.stride, this.padding, [1], 1);
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape)
    {
        if (inputShape.Rank != 3 || inputShape[1] != 1) {
            throw new ArgumentException($"{nameof(SincConv)} expects a rank-3 [N, 1, L] input, got {inputShape}.", nameof(inputShape));
        }

        // The standard convolution length: for example, L = 16000, padding 0, K = 251, stride 1
        // gives 15750 frames.
        long frames = (inputShape[^1] + (2 * this.padding[0]) - this.KernelSize) / this.stride[0] + 1;

        return new Shape(inputShape[0], this.OutChannels, frames);
    }

    /// <summary>
    /// Splits [minLowHz, Nyquist − minBandHz] into `filters` equal mel steps, giving filters + 1
    /// edges, and makes adjacent edges each filter's band.
    /// </summary>
    private (double[] Low, double[] Band) MelInitialization(int filters, double nyquist)
    {
        // Mel-spaced band edges spanning [minLowHz, nyquist - minBandHz].
        double melMin = HzToMel(this.minLowHz);
        double melMax = HzToMel(nyquist - this.minBandHz);

        var hz = new double[filters + 1];

        for (int i = 0; i <= filters; i++) {
            // With i = 0 the edge is minLowHz and with i = filters it is Nyquist − minBandHz, up
            // to floating-point rounding.
            hz[i] = MelToHz(melMin + ((melMax - melMin) * i / filters));
        }

        var low = new double[filters];
        var band = new double[filters];

        for (int i = 0; i < filters; i++) {
            // Stored relative to the floor, so the edge at minLowHz starts with a raw low value of
            // 0.
            low[i] = hz[i] - this.minLowHz;
            // The raw band is the mel gap minus minBandHz, and can be negative when the gap is
            // narrower than the minimum; Forward folds it through an absolute value.
            band[i] = hz[i + 1] - hz[i] - this.minBandHz;
        }

        return (low, band);
    }

    private static double HzToMel(double hz) => 2595 * Math.Log10(1 + (hz / 700));

    private static double MelToHz(double mel) => 700 * (Math.Pow(10, mel / 2595) - 1);
}
