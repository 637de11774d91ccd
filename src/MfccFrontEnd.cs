using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>A learnable preprocessing front-end that emits MFCC features.</summary>
/// <param name="sampleRate">Input audio sample rate in hertz. Must match the rate your
/// dataset was produced at.</param>
/// <param name="nFft">FFT window length in samples.</param>
/// <param name="hop">Hop between successive frames in samples. Defaults to
/// <paramref name="nFft"/> (no overlap).</param>
/// <param name="nMels">Intermediate mel bandcount. Must be at least
/// <paramref name="nMfcc"/>.</param>
/// <param name="nMfcc">Output MFCC coefficient count.</param>
public sealed class MfccFrontEnd : SpectralFrontEnd
{
    static MfccFrontEnd()
    {
        ModuleRegistry.Register(
            nameof(MfccFrontEnd),
            BuildFromSpec,
            DescribeSpec);
    }

    /// <summary>Creates a front-end that produces MFCC features.</summary>
    /// <param name="sampleRate">Input audio sample rate in hertz. Must match the rate your
    /// dataset was produced at.</param>
    /// <param name="nFft">FFT window length in samples.</param>
    /// <param name="hop">Hop between successive frames in samples. Defaults to
    /// <paramref name="nFft"/> (no overlap).</param>
    /// <param name="nMels">Intermediate mel band count. Must be at least
    /// <paramref name="nMfcc"/>.</param>
    /// <param name="nMfcc">Output MFCC coefficient count.</param>
    public MfccFrontEnd(int sampleRate, int nFft, int hop, int nMels, int nMfcc)
        : base(
            new Mfcc(sampleRate, nFft, hop, nMels, nMfcc),
            nFft,
            hop,
            nMfcc)
    {
        // The sample rate is validated only after the base constructor has already built the Mfcc
        // transform, which validates it as well.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        this.SampleRate = sampleRate;
        // nMels is stored only so that DescribeSpec can write it out; the base class holds nMfcc
        // alone.
        this.NMels = nMels;
    }

    public int SampleRate { get; }

    /// <summary>Intermediate mel bandcount carried into the strategy.</summary>
    public int NMels { get; }

    /// <summary>Number of MFCC coefficients in the output.</summary>
    public int NMfcc => this.FeatureBands;

    private static Module BuildFromSpec(ModuleSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // All five fields are required; the spec gives no defaults here, unlike the mel
        // front-end's logMel.
        return new MfccFrontEnd(
            spec.Get<int>("sampleRate"),
            spec.Get<int>("nFft"),
            spec.Get<int>("hop"),
            spec.Get<int>("nMels"),
            spec.Get<int>("nMfcc"));
    }

    private static ModuleSpec DescribeSpec(Module module)
    {
        var fe = (MfccFrontEnd)module;
        // Keys must match those read in BuildFromSpec exactly, because the comparer is ordinal and
        // case-sensitive.
        return new ModuleSpec(nameof(MfccFrontEnd), new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["sampleRate"] = (long)fe.SampleRate,
            ["nFft"] = (long)fe.NFft,
            ["hop"] = (long)fe.Hop,
            ["nMels"] = (long)fe.NMels,
            ["nMfcc"] = (long)fe.NMfcc,
        });
    }
}
