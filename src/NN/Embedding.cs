using Axiom.Core;

namespace Axiom.NN;

/// <summary>A lookup table of learned vectors: Int64 ids of any shape <c>[...]</c> give <c>[..., dim]</c>.</summary>
public sealed class Embedding : Module
{
    private readonly Parameter weight;

    /// <summary>Initialises <paramref name="count"/> vectors of <paramref name="dim"/> values drawn from a standard normal.</summary>
    public Embedding(int count, int dim, Dtype dtype, Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dim);
        var values = new double[(long)count * dim];
        for (int i = 0; i < values.Length; i++)
        {
            // Box-Muller; 1 - NextDouble() lies in (0, 1], so the logarithm stays finite.
            values[i] = Math.Sqrt(-2 * Math.Log(1 - Random.Shared.NextDouble())) * Math.Cos(2 * Math.PI * Random.Shared.NextDouble());
        }

        this.weight = RegisterParameter("weight", new Parameter(Tensor.FromArray(values, [count, dim], dtype, device)));
    }

    /// <summary>Looks up the vector of every id.</summary>
    /// <exception cref="ArgumentException">The ids are not Int64.</exception>
    /// <exception cref="ArgumentOutOfRangeException">An id is outside the table.</exception>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (input.Dtype != Dtype.Int64)
        {
            throw new ArgumentException($"Embedding takes Int64 ids, got {input.Dtype} of shape {input.Shape}.", nameof(input));
        }

        return weight.Value.IndexRows(input);
    }
}
