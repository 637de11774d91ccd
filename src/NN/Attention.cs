using Axiom.Core;

namespace Axiom.NN;

/// <summary>Masks for attention.</summary>
public static class Attention
{
    /// <summary>
    /// The additive <c>[length, length]</c> causal mask: 0 on and below the diagonal and -infinity above,
    /// so that step <c>i</c> attends to steps <c>0..i</c> only.
    /// </summary>
    public static Tensor CausalMask(long length, Dtype dtype, Device? device)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        var values = new double[length * length];
        for (long row = 0; row < length; row++)
        {
            Array.Fill(values, double.NegativeInfinity, (int)((row * length) + row + 1), (int)(length - row - 1));
        }

        return Tensor.FromArray(values, [length, length], dtype, device);
    }
}

/// <summary>
/// The keys and values one attention layer has seen so far, each <c>[N, heads, steps, headDim]</c>.
/// A cache is never changed: each decoding step makes a new one.
/// </summary>
public sealed class AttentionCache
{
    internal AttentionCache(Tensor keys, Tensor values)
    {
        Keys = keys;
        Values = values;
    }

    internal Tensor Keys { get; }

    internal Tensor Values { get; }
}

/// <summary>Multi-head scaled dot-product self-attention over <c>[N, L, dim]</c>.</summary>
internal sealed class SelfAttention : Module
{
    private readonly int heads;
    private readonly int headDim;
    private readonly Linear query;
    private readonly Linear key;
    private readonly Linear value;
    private readonly Linear output;
    private readonly Dropout dropout;

    public SelfAttention(int dim, int heads, double dropout, Dtype dtype, Device? device)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dim);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(heads);
        if (dim % heads != 0)
        {
            throw new ArgumentException($"SelfAttention splits a width of {dim} into {heads} heads, so the width must be divisible by the head count.", nameof(heads));
        }

        this.heads = heads;
        this.headDim = dim / heads;
        this.query = RegisterModule("query", new Linear(dim, dim, dtype, device: device));
        this.key = RegisterModule("key", new Linear(dim, dim, dtype, device: device));
        this.value = RegisterModule("value", new Linear(dim, dim, dtype, device: device));
        this.output = RegisterModule("output", new Linear(dim, dim, dtype, device: device));
        this.dropout = RegisterModule("dropout", new Dropout(dropout));
    }

    /// <summary>Attends every step to every step, with an optional additive <c>[L, L]</c> mask.</summary>
    public Tensor Forward(Tensor input, Tensor? mask) =>
        Attend(input, SplitHeads(key.Forward(input)), SplitHeads(value.Forward(input)), mask);

    /// <summary>Attends new steps to the cached steps and themselves; returns a new cache holding both.</summary>
    public (Tensor Output, AttentionCache Cache) Step(Tensor input, AttentionCache? cache)
    {
        Tensor keys = SplitHeads(key.Forward(input));
        Tensor values = SplitHeads(value.Forward(input));
        if (cache is not null)
        {
            keys = Tensor.Cat([cache.Keys, keys], 2);
            values = Tensor.Cat([cache.Values, values], 2);
        }

        // Every cached step precedes the new one, so nothing needs masking.
        return (Attend(input, keys, values, null), new AttentionCache(keys, values));
    }

    private Tensor Attend(Tensor input, Tensor keys, Tensor values, Tensor? mask)
    {
        Tensor scores = SplitHeads(query.Forward(input)).Matmul(keys.Transpose(2, 3)).Div(Math.Sqrt(headDim));
        if (mask is not null)
        {
            scores = scores.Add(mask);
        }

        Tensor mixed = dropout.Forward(scores.Softmax(-1)).Matmul(values);

        // [N, heads, L, headDim] back to [N, L, heads * headDim], the heads side by side.
        return output.Forward(mixed.Transpose(1, 2).Reshape(input.Shape[0], input.Shape[1], heads * headDim));
    }

    private Tensor SplitHeads(Tensor projected) =>
        projected.Reshape(projected.Shape[0], projected.Shape[1], heads, headDim).Transpose(1, 2);
}
