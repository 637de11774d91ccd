using Axiom.Core;

namespace Axiom.NN;

/// <summary>A stack of post-norm self-attention layers on <c>[N, L, dim]</c> in which every step sees every step.</summary>
public sealed class TransformerEncoder : Module
{
    private readonly TransformerLayer[] layers;
    private readonly int dim;

    /// <summary>Initialises <paramref name="layers"/> layers of width <paramref name="dim"/>.</summary>
    public TransformerEncoder(int layers, int dim, int heads, int feedForward, double dropout, Dtype dtype, Device? device)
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

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        TransformerLayer.CheckInput(nameof(TransformerEncoder), input, dim);
        foreach (TransformerLayer layer in layers)
        {
            input = layer.Forward(input, null);
        }

        return input;
    }
}
