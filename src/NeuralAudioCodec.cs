using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>
/// A fully convolutional RVQ codec, decoupled from any acoustic model. Waveform in, waveform out, with a
/// quantized latent between.
/// </summary>
/// <remarks>
/// The encoder and decoder are a mirror pair (strides {2, 4, 5, 8} by default, hop 320). The loss reported by
/// <see cref="ForwardWithLoss"/> is the quantizer's own loss; there is no discriminator.
/// </remarks>
public sealed class NeuralAudioCodec : Module
{
    private readonly Sequential encoder;
    private readonly ResidualVectorQuantizer quantizer;
    private readonly Sequential decoder;
    private readonly int[] strides;

    public NeuralAudioCodec(
        int baseChannels = 32,
        int[]? strides = null,
        int latentDim = 128,
        int numQuantizers = 8,
        int codebookSize = 1024,
        int[]? residualDilations = null,
        Device? device = null)
        : this(Dtype.Default, baseChannels, strides, latentDim, numQuantizers, codebookSize, residualDilations, device)
    {
    }

    public NeuralAudioCodec(
        Dtype dtype,
        int baseChannels = 32,
        int[]? strides = null,
        int latentDim = 128,
        int numQuantizers = 8,
        int codebookSize = 1024,
        int[]? residualDilations = null,
        Device? device = null)
    {
        // The strides are copied so a caller mutating its array later cannot change
        // DownsampleFactor after the layers were built.
        this.strides = (strides ?? [2, 4, 5, 8]).ToArray();
        var dilations = (residualDilations ?? [1, 3]).ToArray();
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(baseChannels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(latentDim);
        foreach (var stride in this.strides)
        {
            // A stride of one would make the kernel 2 and the padding 1, so the encoder
            // convolution would not map length L to L / stride.
            if (stride < 2)
                throw new ArgumentException("Every stride must be at least two.", nameof(strides));
        }
        BaseChannels = baseChannels;
        LatentDim = latentDim;
        NumQuantizers = numQuantizers;

        var encoders = new List<Module> { new CausalConv1d(1, baseChannels, 7, dtype, device: device) };
        var channels = baseChannels;
        foreach (var stride in this.strides)
        {
            foreach (var dilation in dilations)
                encoders.Add(new ResidualUnit(channels, dtype, dilation: dilation, device: device));
            encoders.Add(new SiLU());
            // Kernel 2 * stride with padding (stride + 1) / 2 divides the length by exactly stride
            // once it is a multiple of it; for stride 5, L = 10 gives (10 + 6 - 10) / 5 + 1 = 2.
            encoders.Add(new Conv1d(
                channels, channels * 2, 2 * stride, dtype, stride, (stride + 1) / 2, device: device));
            // Channels double per stage, so with the default four strides and base 32 the
            // bottleneck has 512 channels, which the decoder then halves back.
            channels *= 2;
        }
        encoders.Add(new SiLU());
        encoders.Add(new CausalConv1d(channels, latentDim, 3, dtype, device: device));
        encoder = RegisterModule("encoder", new Sequential(encoders.ToArray()));

        quantizer = RegisterModule("quantizer", new ResidualVectorQuantizer(
            latentDim, numQuantizers, codebookSize, 0.99, 0.25, 1e-5, 1.0, dtype, device));

        var decoders = new List<Module> { new CausalConv1d(latentDim, channels, 3, dtype, device: device) };
        // Walked in reverse so each transpose convolution undoes the encoder stage at the same
        // depth.
        for (var index = this.strides.Length - 1; index >= 0; index--)
        {
            var stride = this.strides[index];
            decoders.Add(new SiLU());
            // ConvTranspose output = (len - 1) * stride - 2p + (k - 1) + 1 + op; with k = 2 * stride,
            // p = (stride + 1) / 2 and op = stride % 2 this gives exactly len * stride, the inverse of the encoder.
            decoders.Add(new ConvTranspose1d(
                channels, channels / 2, 2 * stride, dtype, stride,
                (stride + 1) / 2, stride % 2, device: device));
            channels /= 2;
            foreach (var dilation in dilations)
                decoders.Add(new ResidualUnit(channels, dtype, dilation: dilation, device: device));
        }
        decoders.Add(new SiLU());
        decoders.Add(new CausalConv1d(channels, 1, 7, dtype, device: device));
        decoder = RegisterModule("decoder", new Sequential(decoders.ToArray()));
    }

    public int BaseChannels { get; }

    public int LatentDim { get; }

    public int NumQuantizers { get; }

    public IReadOnlyList<int> Strides => strides;

    /// <summary>Samples per latent frame; waveforms are right-padded to a multiple of it.</summary>
    public int DownsampleFactor
    {
        get
        {
            // Product of the strides; the default {2, 4, 5, 8} gives 320 samples per latent frame.
            var factor = 1;
            foreach (var stride in strides)
                factor *= stride;
            return factor;
        }
    }

    public NeuralAudioCodecOutput ForwardWithLoss(Tensor waveform)
    {
        ArgumentNullException.ThrowIfNull(waveform);
        var length = ValidateWaveform(waveform);
        var padded = PadToFactor(waveform);
        // The quantizer works on [N, T', D], so the channel axis is moved last here and back
        // before decoding.
        var latent = encoder.Forward(padded).Transpose(1L, 2L);
        var vq = quantizer.ForwardWithLoss(latent);
        // The decoder returns the padded length, so it is trimmed back to the caller's L; padding
        // added by PadToFactor never reaches the output.
        var reconstruction = decoder.Forward(vq.Quantized.Transpose(1L, 2L))
            .Narrow(2L, 0L, length);
        return new NeuralAudioCodecOutput(reconstruction, vq.Codes, vq.Loss);
    }

    public override Tensor Forward(Tensor input) => ForwardWithLoss(input).Reconstruction;

    /// <summary>Waveform [N, 1, L] in, codes [N, T', Q] out.</summary>
    public Tensor Encode(Tensor waveform)
    {
        ArgumentNullException.ThrowIfNull(waveform);
        ValidateWaveform(waveform);
        var latent = encoder.Forward(PadToFactor(waveform)).Transpose(1L, 2L);
        // Unlike ForwardWithLoss, the padded tail is encoded too, so T' is ceil(L / hop) frames.
        return quantizer.Quantize(latent);
    }

    /// <summary>Codes [N, T', Q] in, waveform [N, 1, T' * hop] out — lossy only through the codebooks.</summary>
    public Tensor Decode(Tensor codes)
    {
        ArgumentNullException.ThrowIfNull(codes);
        var quantized = quantizer.Dequantize(codes);
        // No trimming: the original length is not carried in the codes, so the output is T' * hop
        // samples.
        return decoder.Forward(quantized.Transpose(1L, 2L));
    }

    public override Shape OutputShape(Shape inputShape)
    {
        // Encoder and decoder round-trip the declared length only after PadToFactor, which keeps the declared
        // shape: OutputShape(X) == X.
        ValidateWaveform(inputShape);
        return inputShape;
    }

    private Tensor PadToFactor(Tensor waveform)
    {
        var length = waveform.Shape[^1];
        var factor = DownsampleFactor;
        var remainder = length % factor;
        if (remainder == 0)
            return waveform;
        // For hop 320 and L = 1000 the remainder is 40, so 280 zeros make 1280 samples, 4 frames.
        var pad = factor - remainder;
        // Channel axis is fixed at 1 because ValidateWaveform has already required [N, 1, L].
        var zeros = Tensor.Zeros([waveform.Shape[0], 1L, pad], waveform.Dtype, waveform.Device);
        return Tensor.Cat([waveform, zeros], 2L);
    }

    private static long ValidateWaveform(Tensor waveform) => ValidateWaveform(waveform.Shape);

    private static long ValidateWaveform(IReadOnlyList<long> shape)
    {
        if (shape.Count != 3 || shape[1] != 1L)
        {
            throw new ArgumentException(
                $"{nameof(NeuralAudioCodec)} expects a rank-3 [N, 1, L] waveform, got [{string.Join(", ", shape)}].",
                nameof(shape));
        }
        return shape[^1];
    }
}
