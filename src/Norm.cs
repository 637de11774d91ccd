using Axiom.Core;

namespace Scorch.Bindings;

/// <summary>Tensor reductions that the loss code reaches as extension methods.</summary>
public static class TensorNormExtensions
{
    /// <summary>The Frobenius norm, the square root of the sum of squares, as a rank-0 tensor.</summary>
    public static Tensor Norm(this Tensor tensor)
    {
        ArgumentNullException.ThrowIfNull(tensor);
        double sum = tensor.Data.Sum(value => value * value);
        return Tensor.FromArray([Math.Sqrt(sum)], [], tensor.Dtype, tensor.Device);
    }
}
