using Axiom.Core;

namespace Axiom.NN;

/// <summary>The rectifier <c>max(x, 0)</c>, elementwise.</summary>
public sealed class ReLU : Module
{
    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return input.Relu();
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => inputShape;
}

/// <summary>The leaky rectifier: <c>x</c> for <c>x ≥ 0</c>, <c>slope · x</c> below.</summary>
public sealed class LeakyReLU : Module
{
    private readonly double slope;

    /// <summary>Initialises the rectifier with the slope of its negative side.</summary>
    public LeakyReLU(double slope)
    {
        this.slope = slope;
    }

    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return input.Map(v => v >= 0 ? v : slope * v);
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => inputShape;
}

/// <summary>The sigmoid-weighted linear unit <c>x · sigmoid(x)</c>, elementwise.</summary>
public sealed class SiLU : Module
{
    /// <inheritdoc/>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return input.Map(static v => v / (1 + Math.Exp(-v)));
    }

    /// <inheritdoc/>
    public override Shape OutputShape(Shape inputShape) => inputShape;
}
