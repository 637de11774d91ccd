/*
 * Builds one transformer layer from registered submodules and runs it in two ways. Forward attends
 * over a whole [N, L, dim] sequence under an optional mask. Step attends through an AttentionCache
 * and returns the next cache, which the caller passes to its following Step. Both then take the
 * same residual-and-norm path into FeedForward, so only the attention call differs. CheckInput is
 * static so TransformerEncoder can check its input before any layer runs.
 */
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// A post-norm transformer layer on <c>[N, L, dim]</c>: <c>x = norm1(x + dropout(attention(x)))</c>, then
/// <c>x = norm2(x + dropout(feedForward(x)))</c>, the feed-forward being Linear, ReLU, dropout, Linear.
/// </summary>
internal sealed class TransformerLayer : Module
{
    private readonly SelfAttention attention;
    private readonly Sequential feedForward;
    private readonly LayerNorm norm1;
    private readonly LayerNorm norm2;
    private readonly Dropout dropout;

    public TransformerLayer(int dim, int heads, int feedForward, double dropout, Dtype dtype, Device? device)
    {
        this.attention = RegisterModule("attention", new SelfAttention(dim, heads, dropout, dtype, device));
        // Sequential registers its four modules as "0" to "3", so the two Linear layers appear at
        // feedForward.0 and feedForward.3 in parameter paths.
        this.feedForward = RegisterModule("feedForward", new Sequential(
            new Linear(dim, feedForward, dtype, device: device),
            new ReLU(),
            new Dropout(dropout),
            new Linear(feedForward, dim, dtype, device: device)));
        this.norm1 = RegisterModule("norm1", new LayerNorm([dim], 1e-5, dtype, device));
        this.norm2 = RegisterModule("norm2", new LayerNorm([dim], 1e-5, dtype, device));
        // This one Dropout instance serves every residual branch, in Forward, Step and FeedForward
        // alike.
        this.dropout = RegisterModule("dropout", new Dropout(dropout));
    }

    /// <summary>
    /// TransformerEncoder passes a null mask here, which lets every step attend to every step.
    /// </summary>
    public Tensor Forward(Tensor input, Tensor? mask) =>
        FeedForward(norm1.Forward(input.Add(dropout.Forward(attention.Forward(input, mask)))));

    public (Tensor Output, AttentionCache Cache) Step(Tensor input, AttentionCache? cache)
    {
        (Tensor attended, AttentionCache next) = attention.Step(input, cache);
        return (FeedForward(norm1.Forward(input.Add(dropout.Forward(attended)))), next);
    }

    /// <summary>Throws unless <paramref name="input"/> is <c>[N, L, dim]</c>; <paramref name="owner"/> names the caller.</summary>
    public static void CheckInput(string owner, Tensor input, int dim)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (input.Rank != 3 || input.Shape[2] != dim)
        {
            throw new ArgumentException($"{owner} expects [N, L, {dim}] input, got {input.Shape}.", nameof(input));
        }
    }

    private Tensor FeedForward(Tensor input) => norm2.Forward(input.Add(dropout.Forward(feedForward.Forward(input))));
}
