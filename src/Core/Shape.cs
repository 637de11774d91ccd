using System.Collections;

namespace Axiom.Core;

/// <summary>The sizes of a tensor's axes, outermost first.</summary>
public sealed class Shape : IReadOnlyList<long>
{
    private readonly long[] dims;

    /// <summary>Initialises a shape from its axis sizes; the array is copied.</summary>
    public Shape(params long[] dims)
    {
        ArgumentNullException.ThrowIfNull(dims);
        foreach (long dim in dims)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(dim, nameof(dims));
        }

        this.dims = (long[])dims.Clone();
    }

    /// <summary>Gets the number of axes.</summary>
    public int Rank => dims.Length;

    /// <summary>Gets the number of elements, the product of the sizes.</summary>
    public long Elements
    {
        get
        {
            long count = 1;
            foreach (long dim in dims)
            {
                count *= dim;
            }

            return count;
        }
    }

    public int Count => dims.Length;

    public long this[int index] => dims[index];

    public IEnumerator<long> GetEnumerator() => ((IEnumerable<long>)dims).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Formats the shape as <c>[a, b, c]</c>.</summary>
    public override string ToString() => $"[{string.Join(", ", dims)}]";
}
