namespace Axiom.NN;

/// <summary>How a loss over a batch is reduced.</summary>
public enum Reduction
{
    /// <summary>One loss per batch element.</summary>
    None,

    /// <summary>The mean of the per-element losses.</summary>
    Mean,

    /// <summary>The sum of the per-element losses.</summary>
    Sum,
}
