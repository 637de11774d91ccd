/*
 * Supplies the shared Noise input and checks core Module behaviour. It covers name clashes at
 * registration, Train and Eval switching for Dropout and BatchNorm1d, the shapes reported by
 * convolution and linear layers, and how ModuleRegistry reports a bad spec. Other test classes
 * call Noise, so its fixed seed keeps their inputs repeatable too.
 */
using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio.Tests;

public class ModuleTests
{
    /// <summary>
    /// Fills a tensor of the given shape with values in [-1, 1), taken as 2 · NextDouble() - 1 from
    /// a generator seeded with 7, so equal shapes always give equal values.
    /// </summary>
    internal static Tensor Noise(params long[] shape)
    {
        var random = new Random(7);
        var values = new double[new Shape(shape).Elements];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = (2 * random.NextDouble()) - 1;
        }

        return Tensor.FromArray(values, shape, Dtype.Float64);
    }

    /// <summary>
    /// Registers a child module and then a parameter under the same name 'x', so the constructor
    /// itself must throw.
    /// </summary>
    private sealed class Clash : Module
    {
        public Clash()
        {
            RegisterModule("x", new ReLU());
            // Modules, parameters and buffers share one namespace.
            RegisterParameter("x", new Parameter(Tensor.Zeros([1], Dtype.Default)));
        }
    }

    [Fact]
    public void ANameRegisteredTwiceThrows()
    {
        var error = Assert.Throws<ArgumentException>(() => new Clash());
        Assert.Contains("'x'", error.Message);
    }

    [Fact]
    public void DropoutDropsAndRescalesOnlyInTrainingAndEvalReachesNestedModules()
    {
        // The Dropout sits two Sequentials deep, so the later Eval and Train calls also show the
        // mode reaching nested modules.
        var model = new Sequential(new Sequential(new Dropout(0.5)));
        Tensor ones = Tensor.Full([1000], 1, Dtype.Float64);

        double[] trained = model.Forward(ones).ToArray();
        // With p = 0.5 each kept value is scaled by 1 / (1 - 0.5) = 2, so every output is 0 or 2;
        // 400 to 600 zeros out of 1000 allows for chance around 500.
        Assert.All(trained, v => Assert.True(v == 0 || v == 2));
        Assert.InRange(trained.Count(v => v == 0), 400, 600);

        model.Eval();
        Assert.Equal(ones.ToArray(), model.Forward(ones).ToArray());
        model.Train();
        // Back in training mode dropout applies again, so at least one zero appears.
        Assert.Contains(0.0, model.Forward(ones).ToArray());
    }

    [Fact]
    public void BatchNormUsesBatchStatisticsInTrainingAndItsRunningOnesInEval()
    {
        // Momentum 1 makes the running statistics the last batch's: the mean, and the unbiased variance.
        var norm = new BatchNorm1d(3, 0, 1, Dtype.Float64, null);
        Tensor input = Noise(4, 3, 5);

        Tensor trained = norm.Forward(input);
        // Averaging over the batch and then over the 5 frames leaves one mean per channel, and
        // each must be zero to 12 places.
        Assert.All(trained.Mean(0, false).Mean(1, false).ToArray(), m => Assert.Equal(0, m, 12));

        norm.Eval();
        double[] evaluated = norm.Forward(input).ToArray();
        // Each channel holds 4 × 5 = 20 values. Training divides by the biased deviation; eval
        // divides by the running unbiased one, whose variance is 20/19 times larger, so eval
        // outputs are the training ones times sqrt(19/20).
        double ratio = Math.Sqrt(19.0 / 20);
        Assert.Equal(trained.ToArray().Select(v => v * ratio), evaluated, (a, b) => Math.Abs(a - b) < 1e-12);
    }

    [Fact]
    public void ConvolutionsAndLinearGiveTheShapeTheyReport()
    {
        // Linear(17, 5) takes the last axis, 17 wide, as its input; the Conv1d combines stride,
        // padding, dilation and groups in one layer.
        Module[] layers =
        [
            new Conv1d(4, 6, 3, Dtype.Float64, stride: 2, padding: 3, dilation: 2, groups: 2),
            new Linear(17, 5, Dtype.Float64),
        ];
        Tensor input = Noise(2, 4, 17);
        foreach (Module layer in layers)
        {
            Assert.Equal(layer.OutputShape(input.Shape), layer.Forward(input).Shape);
        }

        var conv2d = new Conv2d(1, 3, (5, 1), Dtype.Float64, stride: (3, 1), padding: (2, 0));
        Tensor image = Noise(2, 1, 10, 4);
        // Height: (10 + 2 · 2 - 5) / 3 + 1 = 4 in integer division; width stays 4 with kernel 1,
        // stride 1 and no padding.
        Assert.Equal(new long[] { 2, 3, 4, 4 }, conv2d.OutputShape(image.Shape));
        Assert.Equal(conv2d.OutputShape(image.Shape), conv2d.Forward(image).Shape);
    }

    [Fact]
    public void ASpecMissingAKeyOrOfAnUnknownKindFailsNamingIt()
    {
        // The spec has nFft but no hop, so building it throws KeyNotFoundException naming 'hop'.
        var partial = new ModuleSpec(nameof(StftFrontEnd), new Dictionary<string, object> { ["nFft"] = 400L });
        var missing = Assert.Throws<KeyNotFoundException>(() => ModuleRegistry.Build(partial));
        Assert.Contains("'hop'", missing.Message);

        // A kind with no registered builder throws ArgumentException naming that kind.
        var unknown = Assert.Throws<ArgumentException>(() => ModuleRegistry.Build(new ModuleSpec("Nowhere", new Dictionary<string, object>())));
        Assert.Contains("'Nowhere'", unknown.Message);
    }
}
