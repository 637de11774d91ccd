using System.Numerics;

namespace Axiom.Core;

/// <summary>
/// An n-dimensional array of numbers on the CPU: one contiguous, row-major <see cref="double"/> buffer,
/// its values rounded to the tensor's <see cref="Core.Dtype"/> when it is made.
/// </summary>
/// <remarks>
/// Every op returns a new tensor and leaves its operands as they were; there are no views and no
/// gradient recording. Binary arithmetic broadcasts as NumPy does: trailing axes are aligned, and an
/// axis of size one stretches to its partner's size.
/// </remarks>
public sealed partial class Tensor : IDisposable
{
    private readonly long[] dims;

    /// <summary>Takes ownership of <paramref name="data"/> and rounds it in place to <paramref name="dtype"/>.</summary>
    internal Tensor(double[] data, long[] shape, Dtype dtype)
    {
        long count = 1;
        foreach (long dim in shape)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(dim, nameof(shape));
            count *= dim;
        }

        if (count != data.Length)
        {
            throw new ArgumentException(
                $"Tensor data of {data.Length} values does not fill shape [{string.Join(", ", shape)}].",
                nameof(data));
        }

        if (dtype != Dtype.Float64)
        {
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = Round(data[i], dtype);
            }
        }

        this.Data = data;
        this.dims = shape;
        this.Dtype = dtype;
        this.Shape = new Shape(shape);
    }

    /// <summary>Gets the tensor's own storage, row major; ops inside the framework may update it in place.</summary>
    internal double[] Data { get; }

    /// <summary>Gets the sizes of the tensor's axes.</summary>
    public Shape Shape { get; }

    /// <summary>Gets the number of axes.</summary>
    public int Rank => dims.Length;

    /// <summary>Gets the element type.</summary>
    public Dtype Dtype { get; }

    /// <summary>Gets the device: always <see langword="null"/>, the CPU.</summary>
    public Device? Device => null;

    /// <summary>Makes a tensor from row-major values, rounded to <paramref name="dtype"/>.</summary>
    public static Tensor FromArray(ReadOnlySpan<double> data, ReadOnlySpan<long> shape, Dtype dtype, Device? device = null) =>
        new(data.ToArray(), shape.ToArray(), dtype);

    /// <summary>Makes a tensor of zeros.</summary>
    public static Tensor Zeros(ReadOnlySpan<long> shape, Dtype dtype, Device? device = null) =>
        new(new double[new Shape(shape.ToArray()).Elements], shape.ToArray(), dtype);

    /// <summary>Makes a tensor with every element equal to <paramref name="value"/>.</summary>
    public static Tensor Full(ReadOnlySpan<long> shape, Scalar value, Dtype dtype, Device? device = null)
    {
        var data = new double[new Shape(shape.ToArray()).Elements];
        Array.Fill(data, value.Value);
        return new Tensor(data, shape.ToArray(), dtype);
    }

    /// <summary>Joins tensors along <paramref name="dim"/>; every other axis must agree.</summary>
    public static Tensor Cat(IReadOnlyList<Tensor> tensors, long dim)
    {
        ArgumentNullException.ThrowIfNull(tensors);
        if (tensors.Count == 0)
        {
            throw new ArgumentException("Tensor.Cat needs at least one tensor.", nameof(tensors));
        }

        Tensor first = tensors[0];
        int axis = first.Axis(dim);
        long total = 0;
        foreach (Tensor tensor in tensors)
        {
            bool fits = tensor.Rank == first.Rank;
            for (int i = 0; fits && i < first.Rank; i++)
            {
                fits = i == axis || tensor.dims[i] == first.dims[i];
            }

            if (!fits)
            {
                throw new ArgumentException(
                    $"Tensor.Cat along axis {axis} cannot join {first.Shape} and {tensor.Shape}.",
                    nameof(tensors));
            }

            total += tensor.dims[axis];
        }

        long[] shape = (long[])first.dims.Clone();
        shape[axis] = total;
        long outer = Product(shape, 0, axis);
        long inner = Product(shape, axis + 1, shape.Length);
        var data = new double[outer * total * inner];
        long offset = 0;
        foreach (Tensor tensor in tensors)
        {
            long block = tensor.dims[axis] * inner;
            for (long o = 0; o < outer; o++)
            {
                Array.Copy(tensor.Data, o * block, data, (o * total * inner) + offset, block);
            }

            offset += block;
        }

        return new Tensor(data, shape, first.Dtype);
    }

    /// <summary>Copies the values out, row major.</summary>
    public double[] ToArray() => (double[])Data.Clone();

    /// <summary>Nothing to release: the storage is managed memory.</summary>
    public void Dispose()
    {
    }

    /// <summary>Returns the same values under another shape; one size may be <c>-1</c> and is inferred.</summary>
    public Tensor Reshape(params long[] shape)
    {
        ArgumentNullException.ThrowIfNull(shape);
        long[] resolved = (long[])shape.Clone();
        int inferred = Array.IndexOf(resolved, -1L);
        if (inferred >= 0)
        {
            long known = 1;
            for (int i = 0; i < resolved.Length; i++)
            {
                known *= i == inferred ? 1 : resolved[i];
            }

            resolved[inferred] = known == 0 ? 0 : Data.Length / known;
        }

        if (new Shape(resolved).Elements != Data.Length)
        {
            throw new ArgumentException(
                $"Tensor.Reshape cannot view {Shape} as [{string.Join(", ", shape)}].",
                nameof(shape));
        }

        return new Tensor((double[])Data.Clone(), resolved, Dtype);
    }

    /// <summary>Swaps two axes.</summary>
    public Tensor Transpose(long dim0, long dim1)
    {
        int[] order = Enumerable.Range(0, Rank).ToArray();
        (order[Axis(dim0)], order[Axis(dim1)]) = (order[Axis(dim1)], order[Axis(dim0)]);
        return Permute(order);
    }

    /// <summary>Keeps <paramref name="length"/> positions of <paramref name="dim"/> from <paramref name="start"/>.</summary>
    public Tensor Narrow(long dim, long start, long length)
    {
        int axis = Axis(dim);
        if (start < 0 || length < 0 || start + length > dims[axis])
        {
            throw new ArgumentOutOfRangeException(
                nameof(length),
                $"Tensor.Narrow of {length} from {start} exceeds axis {axis} of {Shape}.");
        }

        long[] shape = (long[])dims.Clone();
        shape[axis] = length;
        long outer = Product(dims, 0, axis);
        long inner = Product(dims, axis + 1, dims.Length);
        var data = new double[outer * length * inner];
        for (long o = 0; o < outer; o++)
        {
            Array.Copy(Data, ((o * dims[axis]) + start) * inner, data, o * length * inner, length * inner);
        }

        return new Tensor(data, shape, Dtype);
    }

    /// <summary>Takes position <paramref name="index"/> of <paramref name="dim"/> and drops that axis.</summary>
    public Tensor Select(long dim, long index)
    {
        int axis = Axis(dim);
        long[] shape = dims.Where((_, i) => i != axis).ToArray();
        return Narrow(axis, index, 1).Reshape(shape);
    }

    /// <summary>Drops <paramref name="dim"/> when its size is one; otherwise returns the same values.</summary>
    public Tensor Squeeze(long dim)
    {
        int axis = Axis(dim);
        return dims[axis] != 1 ? Reshape(dims) : Reshape(dims.Where((_, i) => i != axis).ToArray());
    }

    /// <summary>Inserts an axis of size one before position <paramref name="dim"/>.</summary>
    public Tensor Unsqueeze(long dim)
    {
        int axis = (int)(dim < 0 ? dim + Rank + 1 : dim);
        var shape = dims.ToList();
        shape.Insert(axis, 1);
        return Reshape(shape.ToArray());
    }

    public Tensor Add(Tensor other) => Broadcast(other, static (a, b) => a + b);

    public Tensor Sub(Tensor other) => Broadcast(other, static (a, b) => a - b);

    public Tensor Mul(Tensor other) => Broadcast(other, static (a, b) => a * b);

    public Tensor Div(Tensor other) => Broadcast(other, static (a, b) => a / b);

    public Tensor Div(double divisor) => Map(value => value / divisor);

    public Tensor Pow(double exponent) => Map(value => Math.Pow(value, exponent));

    public Tensor Log() => Map(Math.Log);

    public Tensor Abs() => Map(Math.Abs);

    public Tensor Sin() => Map(Math.Sin);

    public Tensor ClampMin(double min) => Map(value => Math.Max(value, min));

    public Tensor ClampMax(double max) => Map(value => Math.Min(value, max));

    public Tensor Relu() => Map(static value => Math.Max(value, 0));

    public Tensor Sigmoid() => Map(static value => 1 / (1 + Math.Exp(-value)));

    /// <summary>A tensor of this one's shape and dtype, every element <paramref name="value"/>.</summary>
    public Tensor FullLike(Scalar value) => Full(dims, value, Dtype);

    internal Tensor Exp() => Map(Math.Exp);

    internal Tensor Sqrt() => Map(Math.Sqrt);

    /// <summary>Applies <paramref name="function"/> to every element.</summary>
    internal Tensor Map(Func<double, double> function)
    {
        var data = new double[Data.Length];
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = function(Data[i]);
        }

        return new Tensor(data, (long[])dims.Clone(), Dtype);
    }

    /// <summary>The mean of every element, as a rank-0 tensor.</summary>
    public Tensor Mean() => new([Data.Length == 0 ? double.NaN : Data.Sum() / Data.Length], [], Dtype);

    /// <summary>The mean along <paramref name="dim"/>.</summary>
    public Tensor Mean(long dim, bool keepDim)
    {
        long count = dims[Axis(dim)];
        return Reduce(dim, keepDim, Dtype, values => values.Sum() / count);
    }

    /// <summary>The sum along <paramref name="dim"/>; negative dims count from the end.</summary>
    public Tensor Sum(long dim, bool keepDim = false) => Reduce(dim, keepDim, Dtype, values => values.Sum());

    /// <summary>The index of the largest value along <paramref name="dim"/>, the first on ties, as Int64.</summary>
    public Tensor Argmax(long dim) => Reduce(dim, false, Dtype.Int64, values =>
    {
        int best = 0;
        for (int i = 1; i < values.Count; i++)
        {
            if (values[i] > values[best])
            {
                best = i;
            }
        }

        return best;
    });

    /// <summary>The largest value along <paramref name="dim"/>.</summary>
    internal Tensor Max(long dim, bool keepDim) => Reduce(dim, keepDim, Dtype, values => values.Max());

    /// <summary>Exponentials normalised to sum to one along <paramref name="dim"/>.</summary>
    internal Tensor Softmax(long dim)
    {
        // Subtracting the maximum first keeps the exponentials from overflowing.
        Tensor exponentials = Sub(Max(dim, true)).Exp();
        return exponentials.Div(exponentials.Sum(dim, true));
    }

    /// <summary>
    /// Matrix product over the last two axes, <c>[..., m, k] @ [..., k, n]</c>; leading axes broadcast.
    /// </summary>
    public Tensor Matmul(Tensor other)
    {
        ArgumentNullException.ThrowIfNull(other);
        if (Rank < 2 || other.Rank < 2 || dims[^1] != other.dims[^2])
        {
            throw new ArgumentException($"Tensor.Matmul cannot multiply {Shape} by {other.Shape}.", nameof(other));
        }

        int m = (int)dims[^2];
        int k = (int)dims[^1];
        int n = (int)other.dims[^1];
        long[] batch = BroadcastShape(dims[..^2], other.dims[..^2]);
        long count = Product(batch, 0, batch.Length);
        long[] left = BatchOffsets(dims[..^2], batch, (long)m * k);
        long[] right = BatchOffsets(other.dims[..^2], batch, (long)k * n);
        var data = new double[count * m * n];
        for (long b = 0; b < count; b++)
        {
            Gemm(Data, left[b], other.Data, right[b], data, b * m * n, m, k, n);
        }

        return new Tensor(data, [.. batch, m, n], Promote(Dtype, other.Dtype));
    }

    /// <summary>Rounds a value to what <paramref name="dtype"/> can hold.</summary>
    internal static double Round(double value, Dtype dtype) => dtype switch
    {
        Dtype.Float32 => (float)value,
        Dtype.Float16 => (double)(Half)value,
        Dtype.BFloat16 => RoundBFloat16(value),
        Dtype.Int64 => double.IsFinite(value) ? Math.Truncate(value) : value,
        _ => value,
    };

    /// <summary>Accumulates <c>C[m, n] += A[m, k] · B[k, n]</c> on flat row-major buffers.</summary>
    internal static void Gemm(double[] a, long aOffset, double[] b, long bOffset, double[] c, long cOffset, int m, int k, int n)
    {
        void Row(int i)
        {
            Span<double> target = c.AsSpan((int)(cOffset + ((long)i * n)), n);
            for (int p = 0; p < k; p++)
            {
                double scale = a[aOffset + ((long)i * k) + p];
                if (scale == 0)
                {
                    continue;
                }

                ReadOnlySpan<double> source = b.AsSpan((int)(bOffset + ((long)p * n)), n);
                int j = 0;
                if (Vector.IsHardwareAccelerated)
                {
                    var factor = new Vector<double>(scale);
                    for (; j <= n - Vector<double>.Count; j += Vector<double>.Count)
                    {
                        (new Vector<double>(target[j..]) + (factor * new Vector<double>(source[j..]))).CopyTo(target[j..]);
                    }
                }

                for (; j < n; j++)
                {
                    target[j] += scale * source[j];
                }
            }
        }

        // Rows write disjoint slices of C, so large products split across cores safely.
        if ((long)m * k * n > 1 << 18)
        {
            Parallel.For(0, m, Row);
        }
        else
        {
            for (int i = 0; i < m; i++)
            {
                Row(i);
            }
        }
    }

    internal int Axis(long dim)
    {
        long axis = dim < 0 ? dim + Rank : dim;
        if (axis < 0 || axis >= Rank)
        {
            throw new ArgumentOutOfRangeException(nameof(dim), $"Axis {dim} is out of range for a tensor of shape {Shape}.");
        }

        return (int)axis;
    }

    internal static long Product(long[] shape, int from, int to)
    {
        long product = 1;
        for (int i = from; i < to; i++)
        {
            product *= shape[i];
        }

        return product;
    }

    /// <summary>Reorders the axes so that axis <c>i</c> of the result is axis <c>order[i]</c> of this tensor.</summary>
    internal Tensor Permute(int[] order)
    {
        long[] shape = order.Select(axis => dims[axis]).ToArray();
        long[] strides = Strides(dims);
        long[] sourceStrides = order.Select(axis => strides[axis]).ToArray();
        var data = new double[Data.Length];
        var index = new long[shape.Length];
        long source = 0;
        for (long i = 0; i < data.Length; i++)
        {
            data[i] = Data[source];
            // An odometer over the result's axes, moving the source offset by each axis's stride.
            for (int axis = shape.Length - 1; axis >= 0; axis--)
            {
                source += sourceStrides[axis];
                if (++index[axis] < shape[axis])
                {
                    break;
                }

                source -= sourceStrides[axis] * shape[axis];
                index[axis] = 0;
            }
        }

        return new Tensor(data, shape, Dtype);
    }

    /// <summary>Combines two tensors element by element under broadcasting.</summary>
    internal Tensor Broadcast(Tensor other, Func<double, double, double> function)
    {
        ArgumentNullException.ThrowIfNull(other);
        Dtype dtype = Promote(Dtype, other.Dtype);
        if (dims.SequenceEqual(other.dims))
        {
            var same = new double[Data.Length];
            for (int i = 0; i < same.Length; i++)
            {
                same[i] = function(Data[i], other.Data[i]);
            }

            return new Tensor(same, (long[])dims.Clone(), dtype);
        }

        long[] shape = BroadcastShape(dims, other.dims);
        long[] left = BroadcastStrides(dims, shape);
        long[] right = BroadcastStrides(other.dims, shape);
        var data = new double[Product(shape, 0, shape.Length)];
        var index = new long[shape.Length];
        long a = 0;
        long b = 0;
        for (long i = 0; i < data.Length; i++)
        {
            data[i] = function(Data[a], other.Data[b]);
            for (int axis = shape.Length - 1; axis >= 0; axis--)
            {
                a += left[axis];
                b += right[axis];
                if (++index[axis] < shape[axis])
                {
                    break;
                }

                a -= left[axis] * shape[axis];
                b -= right[axis] * shape[axis];
                index[axis] = 0;
            }
        }

        return new Tensor(data, shape, dtype);
    }

    private Tensor Reduce(long dim, bool keepDim, Dtype dtype, Func<IReadOnlyList<double>, double> reduce)
    {
        int axis = Axis(dim);
        long outer = Product(dims, 0, axis);
        long size = dims[axis];
        long inner = Product(dims, axis + 1, dims.Length);
        var data = new double[outer * inner];
        var values = new double[size];
        for (long o = 0; o < outer; o++)
        {
            for (long i = 0; i < inner; i++)
            {
                for (long s = 0; s < size; s++)
                {
                    values[s] = Data[(((o * size) + s) * inner) + i];
                }

                data[(o * inner) + i] = reduce(values);
            }
        }

        long[] shape = keepDim
            ? dims.Select((d, i) => i == axis ? 1 : d).ToArray()
            : dims.Where((_, i) => i != axis).ToArray();
        return new Tensor(data, shape, dtype);
    }

    private static Dtype Promote(Dtype left, Dtype right)
    {
        if (left == right || right == Dtype.Int64)
        {
            return left;
        }

        if (left == Dtype.Int64)
        {
            return right;
        }

        return left == Dtype.Float64 || right == Dtype.Float64 ? Dtype.Float64 : Dtype.Float32;
    }

    private static long[] BroadcastShape(long[] left, long[] right)
    {
        int rank = Math.Max(left.Length, right.Length);
        var shape = new long[rank];
        for (int i = 0; i < rank; i++)
        {
            long a = i < rank - left.Length ? 1 : left[i - (rank - left.Length)];
            long b = i < rank - right.Length ? 1 : right[i - (rank - right.Length)];
            if (a != b && a != 1 && b != 1)
            {
                throw new ArgumentException(
                    $"Shapes [{string.Join(", ", left)}] and [{string.Join(", ", right)}] do not broadcast.");
            }

            shape[i] = a == 1 ? b : a;
        }

        return shape;
    }

    /// <summary>Strides of <paramref name="shape"/> seen under <paramref name="target"/>: zero on stretched axes.</summary>
    private static long[] BroadcastStrides(long[] shape, long[] target)
    {
        long[] own = Strides(shape);
        var strides = new long[target.Length];
        int shift = target.Length - shape.Length;
        for (int i = shift; i < target.Length; i++)
        {
            strides[i] = shape[i - shift] == 1 ? 0 : own[i - shift];
        }

        return strides;
    }

    /// <summary>The start of each broadcast batch's matrix within a tensor of leading axes <paramref name="shape"/>.</summary>
    private static long[] BatchOffsets(long[] shape, long[] batch, long matrix)
    {
        long[] strides = BroadcastStrides(shape, batch);
        long count = Product(batch, 0, batch.Length);
        var offsets = new long[count];
        for (long i = 0; i < count; i++)
        {
            long rest = i;
            for (int axis = batch.Length - 1; axis >= 0; axis--)
            {
                offsets[i] += rest % batch[axis] * strides[axis];
                rest /= batch[axis];
            }

            offsets[i] *= matrix;
        }

        return offsets;
    }

    private static long[] Strides(long[] shape)
    {
        var strides = new long[shape.Length];
        long stride = 1;
        for (int i = shape.Length - 1; i >= 0; i--)
        {
            strides[i] = stride;
            stride *= shape[i];
        }

        return strides;
    }

    private static double RoundBFloat16(double value)
    {
        float single = (float)value;
        if (float.IsNaN(single))
        {
            return single;
        }

        // Round to nearest even on the 16 low bits that bfloat16 drops from a float32.
        uint bits = BitConverter.SingleToUInt32Bits(single);
        bits = (bits + 0x7FFF + ((bits >> 16) & 1)) & 0xFFFF0000;
        return BitConverter.UInt32BitsToSingle(bits);
    }
}
