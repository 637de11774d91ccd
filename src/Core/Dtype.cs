namespace Axiom.Core;

/// <summary>The element type of a tensor; values are rounded to it when a tensor is made.</summary>
public enum Dtype
{
    /// <summary>32-bit IEEE float.</summary>
    Float32,

    /// <summary>64-bit IEEE float.</summary>
    Float64,

    /// <summary>16-bit IEEE half.</summary>
    Float16,

    /// <summary>Brain float: float32's exponent with an 8-bit mantissa.</summary>
    BFloat16,

    /// <summary>64-bit signed integers, for ids and codes.</summary>
    Int64,

    /// <summary>The framework's default floating precision, float32.</summary>
    Default = Float32,
}
