using Axiom.Core;

namespace Axiom.Audio;

/// <summary>Structured result from a neural audio codec round trip.</summary>
/// <param name="Reconstruction">Audio returned by the decoder.</param>
/// <param name="Codes">Codebook symbols.</param>
/// <param name="CommitmentLoss">Commitment loss between encoder output and codebook.</param>
public readonly record struct NeuralAudioCodecOutput(
    Tensor Reconstruction,
    Tensor Codes,
    Tensor CommitmentLoss);
