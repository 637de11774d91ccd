using Axiom.Core;

namespace Axiom.NN;

/// <summary>Autoregressive generation: feed a token, read the next token's logits, choose, repeat.</summary>
public static class Decode
{
    /// <summary>
    /// Generates <paramref name="steps"/> tokens per batch row, starting by feeding <paramref name="startTokens"/>.
    /// </summary>
    /// <typeparam name="TState">The model's decode state, handed from one step to the next.</typeparam>
    /// <param name="startTokens">The <c>[N]</c> Int64 tokens fed first; they are not part of the result.</param>
    /// <param name="state">The state the first step continues from.</param>
    /// <param name="step">Feeds <c>[N]</c> tokens and returns the <c>[N, vocab]</c> logits of the next ones with the new state.</param>
    /// <param name="strategy">Chooses each next token from its logits.</param>
    /// <param name="steps">The number of tokens to generate, at least one.</param>
    /// <returns>The generated <c>[N, steps]</c> Int64 tokens.</returns>
    public static Tensor Generate<TState>(
        Tensor startTokens,
        TState state,
        Func<Tensor, TState, (Tensor Logits, TState State)> step,
        IDecodeStrategy strategy,
        int steps)
    {
        ArgumentNullException.ThrowIfNull(startTokens);
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(strategy);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(steps);
        if (startTokens.Rank != 1)
        {
            throw new ArgumentException($"Generation expects [N] start tokens, got {startTokens.Shape}.", nameof(startTokens));
        }

        Tensor token = startTokens;
        var generated = new Tensor[steps];
        for (int i = 0; i < steps; i++)
        {
            (Tensor logits, state) = step(token, state);
            token = strategy.Next(logits);
            generated[i] = token.Reshape(token.Shape[0], 1);
        }

        return Tensor.Cat(generated, 1);
    }
}
