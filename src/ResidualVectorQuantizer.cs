using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>What one pass of a <see cref="ResidualVectorQuantizer"/> gives.</summary>
/// <param name="Quantized">Sum of every stage's chosen code vectors, <c>[N, T, D]</c>.</param>
/// <param name="Codes">Each stage's chosen code, <c>[N, T, Q]</c> Int64.</param>
/// <param name="Loss">Commitment loss summed over the stages, a rank-0 tensor.</param>
public readonly record struct ResidualVectorQuantizerOutput(Tensor Quantized, Tensor Codes, Tensor Loss);

/// <summary>
/// A residual vector quantizer over <c>[N, T, D]</c> latents: each of Q stages replaces what the stages before
/// it left unexplained by the nearest of its codes. The codebooks learn by exponential moving averages in
/// training, not by gradients, and stay fixed in inference.
/// </summary>
public sealed class ResidualVectorQuantizer : Module
{
    private readonly int dim;
    private readonly int numQuantizers;
    private readonly int codebookSize;
    private readonly double decay;
    private readonly double commitmentWeight;
    private readonly double epsilon;
    private readonly double deadCodeThreshold;
    private readonly Tensor codebooks;
    private readonly Tensor clusterSizes;
    private readonly Tensor embeddingSums;

    /// <summary>Initialises Q codebooks of <paramref name="codebookSize"/> random codes of width <paramref name="dim"/>.</summary>
    /// <param name="decay">Weight the moving averages keep of their past at each training step.</param>
    /// <param name="commitmentWeight">Factor of each stage's squared error in the loss.</param>
    /// <param name="epsilon">Laplace smoothing of the cluster sizes.</param>
    /// <param name="deadCodeThreshold">Average use per step below which a code is re-seeded from the batch.</param>
    public ResidualVectorQuantizer(
        int dim,
        int numQuantizers,
        int codebookSize,
        double decay,
        double commitmentWeight,
        double epsilon,
        double deadCodeThreshold,
        Dtype dtype,
        Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dim);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(numQuantizers);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(codebookSize);
        ArgumentOutOfRangeException.ThrowIfNegative(decay);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(decay, 1.0);
        this.dim = dim;
        this.numQuantizers = numQuantizers;
        this.codebookSize = codebookSize;
        this.decay = decay;
        this.commitmentWeight = commitmentWeight;
        this.epsilon = epsilon;
        this.deadCodeThreshold = deadCodeThreshold;

        codebooks = RegisterBuffer("codebooks", Init.Uniform([numQuantizers, codebookSize, dim], dim, dtype, device));
        // Every code starts as one use of its initial vector, so the averages agree with the codebooks and a
        // code unused from the first step on falls below a threshold of one at once.
        clusterSizes = RegisterBuffer("cluster_sizes", Tensor.Full([numQuantizers, codebookSize], 1, dtype, device));
        embeddingSums = RegisterBuffer("embedding_sums", Tensor.FromArray(codebooks.Data, [numQuantizers, codebookSize, dim], dtype, device));
    }

    /// <summary>Quantizes <c>[N, T, D]</c> latents; in training this also moves the codebooks one EMA step.</summary>
    public ResidualVectorQuantizerOutput ForwardWithLoss(Tensor latent) => Run(latent, Training);

    /// <summary>Codes <c>[N, T, Q]</c> of <c>[N, T, D]</c> latents; the codebooks never move here.</summary>
    public Tensor Quantize(Tensor latent) => Run(latent, false).Codes;

    /// <summary>The sum over stages of the code vectors that <c>[N, T, Q]</c> codes name, <c>[N, T, D]</c>.</summary>
    public Tensor Dequantize(Tensor codes)
    {
        ArgumentNullException.ThrowIfNull(codes);
        if (codes.Rank != 3 || codes.Shape[2] != numQuantizers)
        {
            throw new ArgumentException($"ResidualVectorQuantizer expects rank-3 [N, T, {numQuantizers}] codes, got {codes.Shape}.", nameof(codes));
        }

        foreach (double id in codes.Data)
        {
            if (id < 0 || id >= codebookSize)
            {
                throw new ArgumentOutOfRangeException(nameof(codes), $"ResidualVectorQuantizer codes must lie in [0, {codebookSize}), got {id}.");
            }
        }

        var sum = Tensor.Zeros([codes.Shape[0], codes.Shape[1], dim], codebooks.Dtype);
        for (int stage = 0; stage < numQuantizers; stage++)
        {
            sum = sum.Add(codebooks.Select(0, stage).IndexRows(codes.Select(2, stage)));
        }

        return sum;
    }

    private ResidualVectorQuantizerOutput Run(Tensor latent, bool update)
    {
        ArgumentNullException.ThrowIfNull(latent);
        if (latent.Rank != 3 || latent.Shape[2] != dim)
        {
            throw new ArgumentException($"ResidualVectorQuantizer expects a rank-3 [N, T, {dim}] latent, got {latent.Shape}.", nameof(latent));
        }

        long batch = latent.Shape[0];
        long frames = latent.Shape[1];
        Tensor residual = latent.Reshape(-1, dim);
        var quantized = Tensor.Zeros([batch * frames, dim], latent.Dtype);
        var loss = Tensor.Zeros([], latent.Dtype);
        var codes = new Tensor[numQuantizers];
        double weight = commitmentWeight;
        for (int stage = 0; stage < numQuantizers; stage++)
        {
            Tensor codebook = codebooks.Select(0, stage);
            // |r - c|² = |r|² - 2 r·c + |c|² and |r|² is the same for every code, so the nearest code is the
            // one with the largest 2 r·c - |c|².
            Tensor scores = residual.Matmul(codebook.Transpose(0, 1)).Map(static v => 2 * v)
                .Sub(codebook.Mul(codebook).Sum(1));
            Tensor ids = scores.Argmax(1);
            Tensor chosen = codebook.IndexRows(ids);
            loss = loss.Add(residual.Sub(chosen).Pow(2).Mean().Map(v => weight * v));
            if (update)
            {
                // The codes, output and loss of this pass use the codebook as it was; the step serves the next pass.
                Update(stage, residual, ids);
            }

            codes[stage] = ids.Reshape(batch, frames, 1);
            quantized = quantized.Add(chosen);
            residual = residual.Sub(chosen);
        }

        return new ResidualVectorQuantizerOutput(quantized.Reshape(batch, frames, dim), Tensor.Cat(codes, 2), loss);
    }

    /// <summary>One EMA step of a stage's codebook toward the mean of the residuals each code was chosen for.</summary>
    private void Update(int stage, Tensor residual, Tensor ids)
    {
        double[] rows = residual.Data;
        long count = ids.Shape[0];
        var uses = new double[codebookSize];
        var sums = new double[codebookSize * dim];
        for (long i = 0; i < count; i++)
        {
            long code = (long)ids.Data[i];
            uses[code]++;
            for (int d = 0; d < dim; d++)
            {
                sums[(code * dim) + d] += rows[(i * dim) + d];
            }
        }

        // The buffers are updated in place, each value rounded to their dtype as a new tensor would be.
        Dtype dtype = codebooks.Dtype;
        double[] sizes = clusterSizes.Data;
        double[] embedding = embeddingSums.Data;
        double[] book = codebooks.Data;
        int sizeAt = stage * codebookSize;
        long bookAt = (long)stage * codebookSize * dim;
        double total = 0;
        for (int k = 0; k < codebookSize; k++)
        {
            sizes[sizeAt + k] = Tensor.Round((decay * sizes[sizeAt + k]) + ((1 - decay) * uses[k]), dtype);
            total += sizes[sizeAt + k];
            for (int d = 0; d < dim; d++)
            {
                long at = bookAt + ((long)k * dim) + d;
                embedding[at] = Tensor.Round((decay * embedding[at]) + ((1 - decay) * sums[((long)k * dim) + d]), dtype);
            }
        }

        for (int k = 0; k < codebookSize; k++)
        {
            long at = bookAt + ((long)k * dim);
            if (sizes[sizeAt + k] < deadCodeThreshold && count > 0)
            {
                // A code the data has stopped choosing is moved onto a residual of this batch, where it will be
                // chosen, and restarts its averages as one use of that vector.
                long row = Random.Shared.NextInt64(count);
                sizes[sizeAt + k] = 1;
                for (int d = 0; d < dim; d++)
                {
                    book[at + d] = embedding[at + d] = Tensor.Round(rows[(row * dim) + d], dtype);
                }

                continue;
            }

            // Laplace smoothing keeps the divisor of a rarely chosen code away from zero; the sizes keep their total.
            double size = (sizes[sizeAt + k] + epsilon) / (total + (codebookSize * epsilon)) * total;
            for (int d = 0; d < dim; d++)
            {
                book[at + d] = Tensor.Round(embedding[at + d] / size, dtype);
            }
        }
    }
}
