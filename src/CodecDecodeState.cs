using Axiom.NN;

namespace Axiom.Audio;

/// <summary>
/// Where incremental decoding of a <see cref="CodecLanguageModel"/> stands: the decoder's per-layer
/// key/value caches and the absolute position of the next step.
/// </summary>
public sealed class CodecDecodeState
{
    /// <summary>Initialises the state; the array is kept, not copied, and never changed by decoding.</summary>
    public CodecDecodeState(AttentionCache?[] layers, int position)
    {
        ArgumentNullException.ThrowIfNull(layers);
        ArgumentOutOfRangeException.ThrowIfNegative(position);
        Layers = layers;
        Position = position;
    }

    /// <summary>Gets one cache per decoder layer.</summary>
    public AttentionCache?[] Layers { get; }

    /// <summary>Gets the absolute position of the next step.</summary>
    public int Position { get; }
}
