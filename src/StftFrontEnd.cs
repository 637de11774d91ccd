using System.Diagnostics.CodeAnalysis;
using Axiom.Core;
using Axiom.Data;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>
/// A <see cref="Module"/>-wrapped short-time Fourier transform that converts a time-domain signal to a
/// magnitude or power spectrogram.
/// </summary>
/// <remarks>
/// Wraps <see cref="Spectrogram"/>, the <c>Tensor.Stft</c> STFT-then-magnitude pass, so the transform can
/// sit inside a network and be serialized with it. The transform has no weights; gradients flow through
/// it to whatever precedes it. The analysis window is built on each call, on the input's device and in
/// the input's <see cref="Dtype"/>, so the spectrogram comes out in the precision the waveform went in.
/// </remarks>
[RequiresUnreferencedCode("Scorch registers module adapters by discovering assemblies that reference Scorch.Bindings, a process the linker cannot follow.")]
[RequiresDynamicCode("Module construction invokes Scorch's structural-module adapter prewarm path, which builds generic types at runtime.")]
public sealed partial class StftFrontEnd : SpectralFrontEnd
{
    /// <summary>
    /// Registration happens once, when the type is first used; a saved pipeline can rebuild this
    /// kind only after that.
    /// </summary>
    static StftFrontEnd()
    {
        // Registering the kind lets a serialized pipeline rebuild this front-end through ModuleRegistry.
        ModuleRegistry.Register(
            nameof(StftFrontEnd),
            BuildFromSpec,
            DescribeSpec);
    }

    /// <summary>Creates a front-end that emits a magnitude or power spectrogram of <c>nFft / 2 + 1</c> bins.</summary>
    /// <param name="nFft">FFT size, also the window length.</param>
    /// <param name="hop">Hop between successive frames, in samples.</param>
    /// <param name="power">Exponent applied after the magnitude: <c>1</c> for magnitude, <c>2</c> for power.</param>
    public StftFrontEnd(int nFft, int hop, double power = 2)
        : base(new Spectrogram(nFft, hop, nFft, power), nFft, hop, (nFft / 2) + 1)
    {
        // Stored so that DescribeSpec can write it out; the Spectrogram transform applies it.
        this.Power = power;
    }

    /// <summary>Gets the number of frequency bins per frame — the spectrogram's feature-band count.</summary>
    public int FrequencyBins => FeatureBands;

    /// <summary>Gets the exponent applied after the magnitude: <c>1</c> for magnitude, <c>2</c> for power.</summary>
    public double Power { get; }

    private static Module BuildFromSpec(ModuleSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // Only nFft, hop and power are read from the spec; power falls back to 2 when the spec
        // does not hold it.
        return new StftFrontEnd(spec.Get<int>("nFft"), spec.Get<int>("hop"), spec.Get<double>("power", 2));
    }

    private static ModuleSpec DescribeSpec(Module module)
    {
        var spec = (StftFrontEnd)module;

        // The integers are written as long, which is why BuildFromSpec reads them back through
        // Get<int>; changing these keys breaks older saved specs.
        return new ModuleSpec(
            nameof(StftFrontEnd),
            new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["nFft"] = (long)spec.NFft,
                ["hop"] = (long)spec.Hop,
                ["power"] = spec.Power,
            },
            null);
    }
}
