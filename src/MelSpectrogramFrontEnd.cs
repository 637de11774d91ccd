using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>A learnable preprocessing front-end that emits a log-mel spectrogram.</summary>
/// <param name="sampleRate">Input audio sample rate in hertz. Must match the rate your
/// dataset was produced at.</param>
/// <param name="nFft">FFT window length in samples.</param>
/// <param name="hop">Hop between successive frames in samples. Defaults to
/// <paramref name="nFft"/> (no overlap).</param>
/// <param name="nMels">Number of mel bands in the output.</param>
/// <param name="logMel">Whether to output <c>log(mel + eps)</c> (true) or linear mel
/// power (false).</param>
public sealed partial class MelSpectrogramFrontEnd : SpectralFrontEnd
{
    static MelSpectrogramFrontEnd()
    {
        // Registration happens in the static constructor, so the type is registered once the type
        // itself is first touched.
        ModuleRegistry.Register(
            nameof(MelSpectrogramFrontEnd),
            BuildFromSpec,
            DescribeSpec);
    }

    /// <summary>Creates a front-end that emits a mel spectrogram.</summary>
    /// <param name="sampleRate">Input audio sample rate in hertz.</param>
    /// <param name="nFft">FFT window length in samples.</param>
    /// <param name="hop">Hop between successive frames in samples.</param>
    /// <param name="nMels">Number of mel bands in the output.</param>
    /// <param name="logMel">Whether to output <c>log(mel + eps)</c> (true) or linear mel power (false).</param>
    public MelSpectrogramFrontEnd(int sampleRate, int nFft, int hop, int nMels, bool logMel)
        : base(new MelSpectrogram(sampleRate, nFft, hop, nMels, logMel: logMel), nFft, hop, nMels)
    {
        // Both are stored only so that DescribeSpec can write them out; the MelSpectrogram
        // transform validates and applies them.
        this.SampleRate = sampleRate;
        this.LogMel = logMel;
    }

    /// <summary>Input audio sample rate in hertz.</summary>
    public int SampleRate { get; }

    /// <summary>Number of mel bands in the output.</summary>
    public int NMels => this.FeatureBands;

    /// <summary>Whether to output <c>log(mel + eps)</c> (true) or linear mel power (false).</summary>
    public bool LogMel { get; }

    private static Module BuildFromSpec(ModuleSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // logMel falls back to true when the spec omits it, while the other fields are read
        // without a default.
        return new MelSpectrogramFrontEnd(
            spec.Get<int>("sampleRate"),
            spec.Get<int>("nFft"),
            spec.Get<int>("hop"),
            spec.Get<int>("nMels"),
            spec.Get<bool>("logMel", true));
    }

    private static ModuleSpec DescribeSpec(Module module)
    {
        var fe = (MelSpectrogramFrontEnd)module;
        // Integers are written as long, so a spec stored this way matches the keys and types that
        // BuildFromSpec reads back.
        return new ModuleSpec(nameof(MelSpectrogramFrontEnd), new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["sampleRate"] = (long)fe.SampleRate,
            ["nFft"] = (long)fe.NFft,
            ["hop"] = (long)fe.Hop,
            ["nMels"] = (long)fe.NMels,
            ["logMel"] = fe.LogMel,
        });
    }
}
