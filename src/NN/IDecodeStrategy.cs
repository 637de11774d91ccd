using Axiom.Core;

namespace Axiom.NN;

/// <summary>How the next token is chosen from a step's logits.</summary>
public interface IDecodeStrategy
{
    /// <summary>Chooses one token per batch row.</summary>
    /// <param name="logits">The <c>[N, vocab]</c> scores of the next token.</param>
    /// <returns>The <c>[N]</c> Int64 token ids.</returns>
    Tensor Next(Tensor logits);
}

/// <summary>The built-in decode strategies.</summary>
public static class DecodeStrategy
{
    /// <summary>Gets the strategy that always takes the highest-scoring token.</summary>
    public static IDecodeStrategy Greedy { get; } = new GreedyStrategy();

    private sealed class GreedyStrategy : IDecodeStrategy
    {
        public Tensor Next(Tensor logits)
        {
            ArgumentNullException.ThrowIfNull(logits);
            if (logits.Rank != 2)
            {
                throw new ArgumentException($"Greedy decoding expects [N, vocab] logits, got {logits.Shape}.", nameof(logits));
            }

            return logits.Argmax(1);
        }
    }
}
