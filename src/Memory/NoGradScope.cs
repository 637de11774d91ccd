namespace Axiom.Memory;

/// <summary>
/// Marks a region of inference code in which no gradient is recorded, ended by <see cref="Dispose"/>.
/// </summary>
/// <remarks>
/// The tensor here records no gradients anywhere, so inside and outside the scope compute alike; the
/// scope keeps inference paths written as they are for a framework that does record them.
/// </remarks>
public sealed class NoGradScope : IDisposable
{
    /// <summary>Ends the scope.</summary>
    public void Dispose()
    {
    }
}
