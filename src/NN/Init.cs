using Axiom.Core;

namespace Axiom.NN;

/// <summary>The random starting values of layer weights.</summary>
internal static class Init
{
    /// <summary>
    /// Values drawn uniformly from <c>[-1/sqrt(fanIn), 1/sqrt(fanIn)]</c>: the bound that PyTorch's
    /// Kaiming-uniform default (a = sqrt(5)) gives conv and linear weights, and the one it gives their biases.
    /// </summary>
    public static Tensor Uniform(long[] shape, long fanIn, Dtype dtype, Device? device)
    {
        double bound = 1 / Math.Sqrt(fanIn);
        var values = new double[new Shape(shape).Elements];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = ((2 * Random.Shared.NextDouble()) - 1) * bound;
        }

        return Tensor.FromArray(values, shape, dtype, device);
    }
}
