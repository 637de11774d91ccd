namespace Axiom.Data;

/// <summary>A step of a data pipeline that turns one value into another.</summary>
/// <typeparam name="TIn">The type the step reads.</typeparam>
/// <typeparam name="TOut">The type the step produces.</typeparam>
public interface ITransform<in TIn, out TOut>
{
    /// <summary>Applies the step to <paramref name="input"/>.</summary>
    TOut Apply(TIn input);
}
