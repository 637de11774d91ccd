/*
 * Tests the signal helpers. It covers AudioClip resampling, window values, spectrogram, mel and
 * MFCC transforms with and without a batch axis, the mel filterbank and DCT matrices, and the
 * multi-resolution STFT loss. Sine builds the test tones here and in the SincConv tests.
 */
using Axiom.Audio;
using Axiom.Core;

namespace Axiom.Audio.Tests;

public class SignalTests
{
    /// <summary>
    /// Sample i is amplitude · sin(2π · cyclesPerSample · i), so cyclesPerSample is frequency over
    /// sample rate: 1000.0 / 44100 is 1 kHz at 44.1 kHz.
    /// </summary>
    internal static double[] Sine(int length, double cyclesPerSample, double amplitude = 1) =>
        Enumerable.Range(0, length).Select(i => amplitude * Math.Sin(2 * Math.PI * cyclesPerSample * i)).ToArray();

    [Fact]
    public void ResamplingKeepsTheToneAndScalesTheFrames()
    {
        // 44100 / 10 samples is 0.1 s, which is 1600 frames at 16 kHz.
        float[] samples = Sine(44100 / 10, 1000.0 / 44100).Select(v => (float)v).ToArray();
        var clip = Resampler.Resample(new AudioClip(samples, 1, 44100), 16000);

        Assert.Equal(16000, clip.SampleRate);
        Assert.Equal(1600, clip.FrameCount);
        double[] expected = Sine(1600, 1000.0 / 16000);
        // The edges lose half their kernel; the middle is the same 1 kHz tone at the new rate.
        for (int i = 100; i < 1500; i++)
        {
            Assert.Equal(expected[i], clip.Samples[i], 0.01);
        }
    }

    [Fact]
    public void WindowsArePeriodicAndRectangularIsNull()
    {
        // The periodic Hann of length 4 is 0.5 - 0.5 · cos(2πn / 4), giving 0, 0.5, 1, 0.5.
        Assert.Equal(new[] { 0, 0.5, 1, 0.5 }, Windows.Create(WindowKind.Hann, 4, Dtype.Default)!.ToArray());
        // Hamming starts at 0.54 - 0.46 = 0.08.
        Assert.Equal(0.08, Windows.Create(WindowKind.Hamming, 4, Dtype.Float64)!.ToArray()[0], 12);
        Assert.Null(Windows.Create(WindowKind.Rectangular, 4, Dtype.Default));
    }

    [Fact]
    public void SpectrogramPeaksOnTheSineBinAndPowerOneIsTheMagnitude()
    {
        // 8 cycles per 64 samples puts the tone exactly on bin 8 of a 64-point FFT.
        var signal = Tensor.FromArray(Sine(640, 8 / 64.0), [640], Dtype.Float64);
        Tensor power = new Spectrogram(64, 16).Apply(signal);
        Tensor magnitude = new Spectrogram(64, 16, power: 1).Apply(signal);

        // 64 / 2 + 1 = 33 bins and 1 + (640 - 64) / 16 = 37 frames, so there is no centring.
        Assert.Equal(new long[] { 33, 37 }, power.Shape);
        Assert.All(power.Argmax(0).ToArray(), bin => Assert.Equal(8, bin));
        // Power 1 is the magnitude, so it equals the square root of the default output.
        Assert.Equal(power.ToArray().Select(Math.Sqrt), magnitude.ToArray(), (a, b) => Math.Abs(a - b) < 1e-9);
        Tensor batch = new Spectrogram(64, 16).Apply(Tensor.Zeros([3, 640], Dtype.Default));
        Assert.Equal(new long[] { 3, 33, 37 }, batch.Shape);
    }

    [Fact]
    public void MelAndMfccKeepTheBatchAxisAndFloorTheLogOfSilence()
    {
        var single = Tensor.FromArray(Sine(640, 0.1), [640], Dtype.Default);
        var batch = Tensor.Zeros([2, 640], Dtype.Default);

        // 10 mel bands replace the 33 frequency bins, and the 37 frames stay.
        Assert.Equal(new long[] { 10, 37 }, new MelSpectrogram(16000, 64, 16, nMels: 10).Apply(single).Shape);
        Tensor logSilence = new MelSpectrogram(16000, 64, 16, nMels: 10, logMel: true).Apply(batch);
        Assert.Equal(new long[] { 2, 10, 37 }, logSilence.Shape);
        // All-zero input has no energy in any band, so every log-mel value is the floor,
        // log(1e-10).
        Assert.All(logSilence.ToArray(), value => Assert.Equal(Math.Log(1e-10), value, 5));
        var mfcc = new Mfcc(16000, 64, 16, nMels: 10, nMfcc: 5);
        // 5 coefficients per frame, with or without the leading batch axis of 2.
        Assert.Equal(new long[] { 5, 37 }, mfcc.Apply(single).Shape);
        Assert.Equal(new long[] { 2, 5, 37 }, mfcc.Apply(batch).Shape);
    }

    [Fact]
    public void MelFilterbankAndDctFollowTheirDefinitions()
    {
        // HzToMel and MelToHz must invert each other, checked at 1000 Hz to 9 places.
        Assert.Equal(1000, MelFilterbank.MelToHz(MelFilterbank.HzToMel(1000)), 9);
        double[] weights = MelFilterbank.Weights(16000, 512, 20, 0, 8000);
        Assert.All(weights, w => Assert.InRange(w, 0, 1));
        // The weights are read as a 4 × 4 row-major matrix, with row i at offsets i · 4 to i · 4 +
        // 3.
        double[] dct = Dct.Weights(4, 4);
        // Orthonormal rows: D·Dᵀ is the identity.
        for (int i = 0; i < 4; i++)
        {
            for (int j = 0; j < 4; j++)
            {
                double dot = Enumerable.Range(0, 4).Sum(k => dct[(i * 4) + k] * dct[(j * 4) + k]);
                Assert.Equal(i == j ? 1 : 0, dot, 12);
            }
        }
    }

    [Fact]
    public void StftLossIsZeroForEqualSignalsAndGrowsWithTheError()
    {
        var loss = new MultiResolutionStftLoss([64, 128], [16, 32], [64, 128]);
        double[] clean = Sine(1024, 0.05);
        Tensor target = Tensor.FromArray(clean, [1, 1, 1024], Dtype.Default);
        // Adds a sine of amplitude level at 0.37 radians per sample, so the error grows with
        // level.
        Tensor Noisy(double level) => Tensor.FromArray(clean.Select((v, i) => v + (level * Math.Sin(i * 0.37))).ToArray(), [1, 1, 1024], Dtype.Default);

        Assert.Equal(0, loss.Compute(target, target).ToArray()[0], 9);
        double small = loss.Compute(Noisy(0.1), target).ToArray()[0];
        double large = loss.Compute(Noisy(0.5), target).ToArray()[0];
        // The loss for the smaller error must be at least 1e-3 and no larger than the loss for the
        // larger one.
        Assert.InRange(small, 1e-3, large);
        // A rank-2 target against a rank-3 prediction is rejected.
        Assert.Throws<ArgumentException>(() => loss.Compute(target, Tensor.Zeros([1, 1024], Dtype.Default)));
    }
}
