namespace Axiom.Core;

/// <summary>The signal and network ops: the STFT, convolutions, pooling, CTC and embedding look-up.</summary>
public sealed partial class Tensor
{
    /// <summary>
    /// The short-time Fourier transform of the trailing axis: input <c>[..., L]</c>, output
    /// <c>[..., bins, frames, 2]</c> holding the real and imaginary parts.
    /// </summary>
    /// <param name="nFft">The frame and FFT size.</param>
    /// <param name="hopLength">The samples between frame starts.</param>
    /// <param name="winLength">The window's length, centred within <paramref name="nFft"/>.</param>
    /// <param name="window">The analysis window of <paramref name="winLength"/> values; <see langword="null"/> is all ones.</param>
    /// <param name="center">Reflect-pads <c>nFft / 2</c> samples on each side so frame <c>t</c> centres on sample <c>t · hop</c>.</param>
    /// <param name="onesided">Keeps the <c>nFft / 2 + 1</c> non-negative frequencies instead of all <c>nFft</c>.</param>
    /// <param name="normalized">Scales the transform by <c>1 / sqrt(nFft)</c>.</param>
    public Tensor Stft(long nFft, long hopLength, long winLength, Tensor? window, bool center, bool onesided, bool normalized)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(nFft);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(hopLength);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(winLength);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(winLength, nFft);
        if (Rank == 0)
        {
            throw new ArgumentException("Tensor.Stft needs a trailing sample axis.");
        }

        if (window is not null && window.Data.Length != winLength)
        {
            throw new ArgumentException($"Tensor.Stft window of shape {window.Shape} does not hold winLength={winLength} values.", nameof(window));
        }

        int fft = (int)nFft;
        long length = dims[^1];
        long pad = center ? nFft / 2 : 0;
        if (center && pad >= length)
        {
            throw new ArgumentException($"Tensor.Stft reflect padding of {pad} needs more than {length} samples.");
        }

        long padded = length + (2 * pad);
        if (padded < nFft)
        {
            throw new ArgumentException($"Tensor.Stft needs at least nFft={nFft} samples, got {length} in {Shape}.");
        }

        long frames = 1 + ((padded - nFft) / hopLength);
        int bins = onesided ? (fft / 2) + 1 : fft;
        long signals = Data.Length / Math.Max(length, 1);

        // The window sits centred in the nFft frame, zero outside it.
        var taper = new double[fft];
        long offset = (nFft - winLength) / 2;
        for (long i = 0; i < winLength; i++)
        {
            taper[offset + i] = window is null ? 1 : window.Data[i];
        }

        var cos = new double[fft];
        var sin = new double[fft];
        for (int i = 0; i < fft; i++)
        {
            cos[i] = Math.Cos(2 * Math.PI * i / fft);
            sin[i] = Math.Sin(2 * Math.PI * i / fft);
        }

        double scale = normalized ? 1 / Math.Sqrt(nFft) : 1;
        var data = new double[signals * bins * frames * 2];
        Parallel.For(0, signals * frames, job =>
        {
            long signal = job / frames;
            long frame = job % frames;
            var samples = new double[fft];
            for (int i = 0; i < fft; i++)
            {
                // Positions before the start or past the end mirror back into the signal.
                long at = (frame * hopLength) + i - pad;
                at = at < 0 ? -at : at >= length ? (2 * (length - 1)) - at : at;
                samples[i] = Data[(signal * length) + at] * taper[i];
            }

            for (int k = 0; k < bins; k++)
            {
                double real = 0;
                double imaginary = 0;
                for (int i = 0; i < fft; i++)
                {
                    int phase = (int)((long)k * i % fft);
                    real += samples[i] * cos[phase];
                    imaginary -= samples[i] * sin[phase];
                }

                long at = (((signal * bins) + k) * frames + frame) * 2;
                data[at] = real * scale;
                data[at + 1] = imaginary * scale;
            }
        });

        return new Tensor(data, [.. dims[..^1], bins, frames, 2], Dtype);
    }

    /// <summary>
    /// A 1-D convolution (cross-correlation) of <c>[N, Cin, L]</c> with <paramref name="weight"/>
    /// <c>[Cout, Cin / groups, K]</c>, giving <c>[N, Cout, L']</c>.
    /// </summary>
    public Tensor Conv1d(Tensor weight, Tensor? bias, long[] stride, long[] padding, long[] dilation, long groups)
    {
        ArgumentNullException.ThrowIfNull(weight);
        if (Rank != 3 || weight.Rank != 3)
        {
            throw new ArgumentException($"Tensor.Conv1d expects a rank-3 [N, C, L] input and [Cout, Cin, K] weight, got {Shape} and {weight.Shape}.");
        }

        // A 1-D convolution is the 2-D one over a height of one.
        return Unsqueeze(2)
            .Conv2d(weight.Unsqueeze(2), bias, [1, stride[0]], [0, padding[0]], [1, dilation[0]], groups)
            .Squeeze(2);
    }

    /// <summary>
    /// A 2-D convolution of <c>[N, Cin, H, W]</c> with <paramref name="weight"/> <c>[Cout, Cin / groups, kH, kW]</c>.
    /// </summary>
    internal Tensor Conv2d(Tensor weight, Tensor? bias, long[] stride, long[] padding, long[]? dilation = null, long groups = 1)
    {
        dilation ??= [1, 1];
        long batch = dims[0];
        long inChannels = dims[1];
        long outChannels = weight.dims[0];
        if (Rank != 4 || weight.Rank != 4 || groups < 1 || inChannels % groups != 0 || outChannels % groups != 0
            || weight.dims[1] != inChannels / groups)
        {
            throw new ArgumentException(
                $"Tensor convolution of {Shape} with weight {weight.Shape} in {groups} groups does not fit [N, C, ...] by [Cout, C / groups, ...].");
        }

        long[] size = [dims[2], dims[3]];
        long[] kernel = [weight.dims[2], weight.dims[3]];
        var output = new long[2];
        for (int i = 0; i < 2; i++)
        {
            output[i] = ((size[i] + (2 * padding[i]) - (dilation[i] * (kernel[i] - 1)) - 1) / stride[i]) + 1;
            if (output[i] < 1)
            {
                throw new ArgumentException($"Tensor convolution input {Shape} is shorter than the dilated kernel {weight.Shape}.");
            }
        }

        long groupIn = inChannels / groups;
        long groupOut = outChannels / groups;
        int rows = (int)(groupIn * kernel[0] * kernel[1]);
        int columns = (int)(output[0] * output[1]);
        var data = new double[batch * outChannels * columns];
        var patches = new double[rows * (long)columns];
        for (long n = 0; n < batch; n++)
        {
            for (long g = 0; g < groups; g++)
            {
                // im2col: each column holds the receptive field of one output position.
                Array.Clear(patches);
                for (int row = 0; row < rows; row++)
                {
                    long channel = (g * groupIn) + (row / (kernel[0] * kernel[1]));
                    long ky = row / kernel[1] % kernel[0];
                    long kx = row % kernel[1];
                    for (long oy = 0; oy < output[0]; oy++)
                    {
                        long y = (oy * stride[0]) - padding[0] + (ky * dilation[0]);
                        if (y < 0 || y >= size[0])
                        {
                            continue;
                        }

                        for (long ox = 0; ox < output[1]; ox++)
                        {
                            long x = (ox * stride[1]) - padding[1] + (kx * dilation[1]);
                            if (x >= 0 && x < size[1])
                            {
                                patches[((long)row * columns) + (oy * output[1]) + ox] =
                                    Data[((((n * inChannels) + channel) * size[0]) + y) * size[1] + x];
                            }
                        }
                    }
                }

                Gemm(weight.Data, g * groupOut * rows, patches, 0, data, ((n * outChannels) + (g * groupOut)) * columns, (int)groupOut, rows, columns);
            }
        }

        AddChannelBias(data, bias, batch, outChannels, columns);
        return new Tensor(data, [batch, outChannels, output[0], output[1]], Promote(Dtype, weight.Dtype));
    }

    /// <summary>
    /// The transposed 1-D convolution of <c>[N, Cin, L]</c> with <paramref name="weight"/> <c>[Cin, Cout, K]</c>:
    /// <c>L' = (L - 1) · stride - 2 · padding + K + outputPadding</c>.
    /// </summary>
    internal Tensor ConvTranspose1d(Tensor weight, Tensor? bias, long stride, long padding, long outputPadding)
    {
        if (Rank != 3 || weight.Rank != 3 || weight.dims[0] != dims[1])
        {
            throw new ArgumentException($"Tensor.ConvTranspose1d of {Shape} with weight {weight.Shape} does not fit [N, Cin, L] by [Cin, Cout, K].");
        }

        long batch = dims[0];
        long inChannels = dims[1];
        long length = dims[2];
        long outChannels = weight.dims[1];
        long kernel = weight.dims[2];
        long outLength = ((length - 1) * stride) - (2 * padding) + kernel + outputPadding;
        var data = new double[batch * outChannels * outLength];
        // Every input sample scatters its kernel-wide contribution into the output.
        Parallel.For(0, batch * outChannels, job =>
        {
            long n = job / outChannels;
            long co = job % outChannels;
            for (long ci = 0; ci < inChannels; ci++)
            {
                for (long l = 0; l < length; l++)
                {
                    double value = Data[(((n * inChannels) + ci) * length) + l];
                    for (long k = 0; k < kernel; k++)
                    {
                        long at = (l * stride) - padding + k;
                        if (at >= 0 && at < outLength)
                        {
                            data[(job * outLength) + at] += value * weight.Data[(((ci * outChannels) + co) * kernel) + k];
                        }
                    }
                }
            }
        });

        AddChannelBias(data, bias, batch, outChannels, outLength);
        return new Tensor(data, [batch, outChannels, outLength], Promote(Dtype, weight.Dtype));
    }

    /// <summary>
    /// 2-D average pooling of <c>[N, C, H, W]</c>; zero padding counts toward every window's divisor.
    /// </summary>
    public Tensor AvgPool2d(long[] kernel, long[] stride, long[] padding)
    {
        if (Rank != 4)
        {
            throw new ArgumentException($"Tensor.AvgPool2d expects a rank-4 [N, C, H, W] input, got {Shape}.");
        }

        long channels = dims[0] * dims[1];
        long height = dims[2];
        long width = dims[3];
        long outHeight = ((height + (2 * padding[0]) - kernel[0]) / stride[0]) + 1;
        long outWidth = ((width + (2 * padding[1]) - kernel[1]) / stride[1]) + 1;
        double divisor = kernel[0] * kernel[1];
        var data = new double[channels * outHeight * outWidth];
        for (long c = 0; c < channels; c++)
        {
            for (long oy = 0; oy < outHeight; oy++)
            {
                for (long ox = 0; ox < outWidth; ox++)
                {
                    double sum = 0;
                    for (long ky = 0; ky < kernel[0]; ky++)
                    {
                        long y = (oy * stride[0]) - padding[0] + ky;
                        for (long kx = 0; kx < kernel[1]; kx++)
                        {
                            long x = (ox * stride[1]) - padding[1] + kx;
                            if (y >= 0 && y < height && x >= 0 && x < width)
                            {
                                sum += Data[(((c * height) + y) * width) + x];
                            }
                        }
                    }

                    data[(((c * outHeight) + oy) * outWidth) + ox] = sum / divisor;
                }
            }
        }

        return new Tensor(data, [dims[0], dims[1], outHeight, outWidth], Dtype);
    }

    /// <summary>
    /// The connectionist temporal classification loss of <c>[T, N, C]</c> log-probabilities against
    /// <paramref name="targets"/>, the label sequences concatenated as <c>[ΣL]</c>.
    /// </summary>
    /// <param name="reduction">0 keeps the <c>[N]</c> losses, 1 averages each over its target length and then the batch, 2 sums.</param>
    /// <param name="zeroInfinity">Turns the infinite loss of an impossible alignment into zero.</param>
    public Tensor CtcLoss(Tensor targets, long[] inputLengths, long[] targetLengths, long blank, long reduction, bool zeroInfinity)
    {
        ArgumentNullException.ThrowIfNull(targets);
        long time = dims[0];
        long batch = dims[1];
        long classes = dims[2];
        if (targetLengths.Sum() != targets.Data.Length)
        {
            throw new ArgumentException(
                $"CTC target lengths add up to {targetLengths.Sum()}, but the targets {targets.Shape} hold {targets.Data.Length} labels.",
                nameof(targetLengths));
        }

        var losses = new double[batch];
        long start = 0;
        for (long n = 0; n < batch; n++)
        {
            long steps = inputLengths[n];
            if (steps < 0 || steps > time)
            {
                throw new ArgumentException($"CTC input length {steps} is out of range for {time} timesteps.", nameof(inputLengths));
            }

            // The extended label sequence puts a blank before, between and after the labels.
            int labels = (int)targetLengths[n];
            var extended = new long[(2 * labels) + 1];
            for (int s = 0; s < extended.Length; s++)
            {
                extended[s] = s % 2 == 0 ? blank : (long)targets.Data[start + (s / 2)];
            }

            start += labels;
            double Emission(long t, long label) => Data[(((t * batch) + n) * classes) + label];
            var alpha = new double[extended.Length];
            Array.Fill(alpha, double.NegativeInfinity);
            if (steps > 0)
            {
                alpha[0] = Emission(0, blank);
                if (extended.Length > 1)
                {
                    alpha[1] = Emission(0, extended[1]);
                }
            }

            for (long t = 1; t < steps; t++)
            {
                var next = new double[extended.Length];
                for (int s = 0; s < extended.Length; s++)
                {
                    double sum = LogAdd(alpha[s], s > 0 ? alpha[s - 1] : double.NegativeInfinity);
                    // A label may skip the blank before it unless it repeats the label two back.
                    if (s > 1 && extended[s] != blank && extended[s] != extended[s - 2])
                    {
                        sum = LogAdd(sum, alpha[s - 2]);
                    }

                    next[s] = sum + Emission(t, extended[s]);
                }

                alpha = next;
            }

            double last = steps == 0
                ? (labels == 0 ? 0 : double.NegativeInfinity)
                : LogAdd(alpha[^1], extended.Length > 1 ? alpha[^2] : double.NegativeInfinity);
            losses[n] = -last;
            if (zeroInfinity && double.IsInfinity(losses[n]))
            {
                losses[n] = 0;
            }
        }

        return reduction switch
        {
            0 => new Tensor(losses, [batch], Dtype),
            1 => new Tensor([losses.Select((loss, n) => loss / Math.Max(targetLengths[n], 1)).Average()], [], Dtype),
            2 => new Tensor([losses.Sum()], [], Dtype),
            _ => throw new ArgumentOutOfRangeException(nameof(reduction), reduction, "CTC reduction must be 0 (none), 1 (mean) or 2 (sum)."),
        };
    }

    /// <summary>Rows of this <c>[V, D]</c> table picked by the Int64 <paramref name="ids"/>, giving <c>[..., D]</c>.</summary>
    internal Tensor IndexRows(Tensor ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        long rows = dims[0];
        long width = dims[1];
        var data = new double[ids.Data.Length * width];
        for (long i = 0; i < ids.Data.Length; i++)
        {
            long id = (long)ids.Data[i];
            if (id < 0 || id >= rows)
            {
                throw new ArgumentOutOfRangeException(nameof(ids), $"Id {id} is out of range for a table of {rows} rows.");
            }

            Array.Copy(Data, id * width, data, i * width, width);
        }

        return new Tensor(data, [.. ids.dims, width], Dtype);
    }

    private static void AddChannelBias(double[] data, Tensor? bias, long batch, long channels, long positions)
    {
        if (bias is null)
        {
            return;
        }

        for (long n = 0; n < batch; n++)
        {
            for (long c = 0; c < channels; c++)
            {
                double value = bias.Data[c];
                long at = ((n * channels) + c) * positions;
                for (long p = 0; p < positions; p++)
                {
                    data[at + p] += value;
                }
            }
        }
    }

    private static double LogAdd(double a, double b)
    {
        if (double.IsNegativeInfinity(a))
        {
            return b;
        }

        if (double.IsNegativeInfinity(b))
        {
            return a;
        }

        double max = Math.Max(a, b);
        return max + Math.Log(Math.Exp(a - max) + Math.Exp(b - max));
    }
}
