using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// Adds the fixed sinusoidal encoding of each step's absolute position to <c>[N, L, dim]</c> inputs,
/// then applies dropout.
/// </summary>
public sealed class PositionalEncoding : Module
{
    private readonly Tensor table;
    private readonly Dropout dropout;
    private readonly int dim;
    private readonly int maxLength;

    /// <summary>
    /// Initialises the <c>[maxLength, dim]</c> table: feature <c>2i</c> of position <c>p</c> is
    /// <c>sin(p / 10000^(2i / dim))</c> and feature <c>2i + 1</c> the cosine of the same angle.
    /// </summary>
    public PositionalEncoding(int dim, int maxLength, double dropout, Dtype dtype, Device? device)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dim);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxLength);
        this.dim = dim;
        this.maxLength = maxLength;
        var values = new double[(long)maxLength * dim];
        for (int position = 0; position < maxLength; position++)
        {
            for (int feature = 0; feature < dim; feature++)
            {
                // Sine and cosine pairs share a frequency, so each pair is a rotation of the position.
                double angle = position / Math.Pow(10000, (feature - (feature % 2)) / (double)dim);
                values[((long)position * dim) + feature] = feature % 2 == 0 ? Math.Sin(angle) : Math.Cos(angle);
            }
        }

        this.table = RegisterBuffer("table", Tensor.FromArray(values, [maxLength, dim], dtype, device));
        this.dropout = RegisterModule("dropout", new Dropout(dropout));
    }

    /// <summary>Encodes <c>[N, L, dim]</c> input whose first step is position 0.</summary>
    public Tensor EncodeInput(Tensor input) => EncodeInput(input, 0);

    /// <summary>Encodes <c>[N, L, dim]</c> input whose first step is at absolute position <paramref name="offset"/>.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="offset"/> is negative, or the steps run past the table.</exception>
    public Tensor EncodeInput(Tensor input, int offset)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        if (input.Rank != 3 || input.Shape[2] != dim)
        {
            throw new ArgumentException($"PositionalEncoding expects [N, L, {dim}] input, got {input.Shape}.", nameof(input));
        }

        long length = input.Shape[1];
        if (offset + length > maxLength)
        {
            throw new ArgumentOutOfRangeException(
                nameof(offset),
                $"PositionalEncoding holds {maxLength} positions, so {length} steps from offset {offset} do not fit.");
        }

        return dropout.Forward(input.Add(table.Narrow(0, offset, length)));
    }
}
