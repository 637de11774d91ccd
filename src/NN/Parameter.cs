using Axiom.Core;

namespace Axiom.NN;

/// <summary>A learnable tensor of a module.</summary>
public sealed class Parameter
{
    /// <summary>Wraps <paramref name="value"/> as a parameter.</summary>
    public Parameter(Tensor value)
    {
        ArgumentNullException.ThrowIfNull(value);
        Value = value;
    }

    /// <summary>Gets the parameter's tensor.</summary>
    public Tensor Value { get; }
}
