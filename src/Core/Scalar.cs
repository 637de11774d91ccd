namespace Axiom.Core;

/// <summary>A single number handed to a tensor op, convertible from the integer and floating types.</summary>
public readonly record struct Scalar(double Value)
{
    public static implicit operator Scalar(int value) => new(value);

    public static implicit operator Scalar(long value) => new(value);

    public static implicit operator Scalar(double value) => new(value);
}
