using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// In training, zeroes each element with probability <c>p</c> and scales the rest by <c>1 / (1 - p)</c>,
/// so the expected value is unchanged; in inference, the identity.
/// </summary>
public sealed class Dropout : Module
{
    private readonly double p;

    /// <summary>Initialises the layer with its drop probability, in <c>[0, 1)</c>.</summary>
    public Dropout(double p)
    {
        // p = 1 would drop everything and leave nothing to rescale.
        ArgumentOutOfRangeException.ThrowIfNegative(p);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(p, 1);
        this.p = p;
    }

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!Training || p == 0)
        {
            // The identity hands back the input itself rather than a copy.
            return input;
        }

        double keep = 1 / (1 - p);
        return input.Map(v => Random.Shared.NextDouble() < p ? 0 : v * keep);
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => inputShape;
}
