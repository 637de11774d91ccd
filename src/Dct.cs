/*
 * Builds a DCT-II matrix as a row-major flat array; Create wraps it as an [nOutput, nInput]
 * tensor.
 */
using System;
using Axiom.Core;

namespace Axiom.Audio;

/// <summary>The orthonormal DCT-II analysis transform.</summary>
public static class Dct
{
    /// <summary>Returns an `nOutput × nInput` DCT-II matrix with orthonormal rows.</summary>
    public static double[] Weights(int nOutput, int nInput)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(nOutput);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(nInput);

        // Row 0 uses sqrt(1/N) and the others sqrt(2/N), so each row has unit norm: with nInput 4,
        // row 0 is all 0.5, and 4 × 0.25 = 1.
        double dcScale = Math.Sqrt(1.0 / nInput);
        double acScale = Math.Sqrt(2.0 / nInput);
        var matrix = new double[nOutput * nInput];
        for (int k = 0; k < nOutput; k++)
        {
            double scale = k == 0 ? dcScale : acScale;
            for (int i = 0; i < nInput; i++)
                matrix[k * nInput + i] = scale * Math.Cos(Math.PI / nInput * (i + 0.5) * k);
        }
        return matrix;
    }

    public static Tensor Create(int nOutput, int nInput, Dtype dtype, Device? device = null) =>
        Tensor.FromArray(Weights(nOutput, nInput), [nOutput, nInput], dtype, device);
}
