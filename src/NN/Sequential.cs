using System.Globalization;
using Axiom.Core;

namespace Axiom.NN;

/// <summary>Modules run one after another, each fed the previous one's output.</summary>
public sealed class Sequential : Module
{
    private readonly Module[] layers;

    /// <summary>Chains <paramref name="layers"/>, registered as <c>"0"</c>, <c>"1"</c>, ... in order.</summary>
    public Sequential(params Module[] layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        this.layers = [.. layers];
        for (int i = 0; i < this.layers.Length; i++)
        {
            // The positional names give parameter paths such as "layers.0.weight".
            RegisterModule(i.ToString(CultureInfo.InvariantCulture), this.layers[i]);
        }
    }

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        Tensor value = input;
        foreach (Module layer in layers)
        {
            value = layer.Forward(value);
        }

        return value;
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape)
    {
        ArgumentNullException.ThrowIfNull(inputShape);
        Shape shape = inputShape;
        foreach (Module layer in layers)
        {
            shape = layer.OutputShape(shape);
        }

        return shape;
    }
}
