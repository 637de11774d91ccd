/*
 * Checks that SincConv reports and produces the output shape of a strided, padded convolution. It
 * also checks that a tone inside one filter's band comes out far stronger there than through a
 * filter whose band lies far away.
 */
using Axiom.Core;

namespace Axiom.Audio.Tests;

public class SincConvTests
{
    [Fact]
    public void FiltersTheWaveformIntoTheShapeItReports()
    {
        var conv = new SincConv(8, 101, 16000, stride: 2, padding: 10);
        Tensor input = ModuleTests.Noise(2, 1, 1000);

        // (1000 + 2 · 10 - 101) / 2 + 1 = 460 frames in integer division.
        Assert.Equal(new long[] { 2, 8, 460 }, conv.OutputShape(input.Shape));
        Assert.Equal(conv.OutputShape(input.Shape), conv.Forward(input).Shape);
    }

    [Fact]
    public void ASineInAFiltersBandComesOutStrongerThereThanFromAFarBand()
    {
        // Eight mel-spaced bands over [50, 7950] Hz: filter 2 starts at 682 Hz and ends at 1176 Hz.
        var conv = new SincConv(8, 101, 16000);
        var sine = Tensor.FromArray(SignalTests.Sine(2000, 930.0 / 16000), [1, 1, 2000], Dtype.Float64);

        Tensor output = conv.Forward(sine);
        double Energy(int filter) => output.Select(1, filter).Pow(2).Mean().ToArray()[0];
        Assert.True(Energy(2) > 100 * Energy(7), $"filter 2: {Energy(2)}, filter 7: {Energy(7)}");
    }
}
