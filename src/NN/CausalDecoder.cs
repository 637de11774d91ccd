using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// A stack of post-norm self-attention layers on <c>[N, L, dim]</c> run under a causal mask, either over
/// a whole sequence or one step at a time against per-layer key/value caches.
/// </summary>
public sealed class CausalDecoder : Module
{
    private readonly TransformerLayer[] layers;
    private readonly int dim;

    /// <summary>Initialises <paramref name="layers"/> layers of width <paramref name="dim"/>.</summary>
    public CausalDecoder(int layers, int dim, int heads, int feedForward, double dropout, Dtype dtype, Device? device)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(layers);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(feedForward);
        this.dim = dim;
        this.layers = new TransformerLayer[layers];
        for (int i = 0; i < layers; i++)
        {
            this.layers[i] = RegisterModule($"layer{i}", new TransformerLayer(dim, heads, feedForward, dropout, dtype, device));
        }
    }

    /// <summary>Gets the number of layers, which is the length of a cache array.</summary>
    public int NumLayers => layers.Length;

    /// <summary>Runs <c>[N, L, dim]</c> input through every layer under an additive <c>[L, L]</c> mask.</summary>
    public Tensor Forward(Tensor x, Tensor mask)
    {
        TransformerLayer.CheckInput(nameof(CausalDecoder), x, dim);
        ArgumentNullException.ThrowIfNull(mask);
        long length = x.Shape[1];
        if (mask.Rank != 2 || mask.Shape[0] != length || mask.Shape[1] != length)
        {
            throw new ArgumentException($"CausalDecoder expects a [{length}, {length}] mask for input {x.Shape}, got {mask.Shape}.", nameof(mask));
        }

        foreach (TransformerLayer layer in layers)
        {
            x = layer.Forward(x, mask);
        }

        return x;
    }

    /// <summary>
    /// Runs one step <c>[N, 1, dim]</c> after the steps held in <paramref name="caches"/> (one entry per
    /// layer, null before the first step) and returns its output with a new cache array; the given array
    /// and caches are left as they were.
    /// </summary>
    public (Tensor Output, AttentionCache?[] Caches) Step(Tensor x, AttentionCache?[] caches)
    {
        TransformerLayer.CheckInput(nameof(CausalDecoder), x, dim);
        ArgumentNullException.ThrowIfNull(caches);
        if (x.Shape[1] != 1)
        {
            throw new ArgumentException($"CausalDecoder.Step takes one step [N, 1, {dim}], got {x.Shape}.", nameof(x));
        }

        if (caches.Length != layers.Length)
        {
            throw new ArgumentException($"CausalDecoder has {layers.Length} layers but was given {caches.Length} caches.", nameof(caches));
        }

        var next = new AttentionCache?[layers.Length];
        for (int i = 0; i < layers.Length; i++)
        {
            (x, next[i]) = layers[i].Step(x, caches[i]);
        }

        return (x, next);
    }
}
