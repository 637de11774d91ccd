/*
 * Checks that DurationPredictor turns a [batch, channels, frames] input into one value per frame,
 * shaped [batch, frames], and that it rejects an even kernel size when built and a wrong channel
 * count when run.
 */
namespace Axiom.Audio.Tests;

public class DurationPredictorTests
{
    [Fact]
    public void PredictsOneDurationPerFrame()
    {
        var predictor = new DurationPredictor(8, filterChannels: 16);
        var input = ModuleTests.Noise(3, 8, 11);

        Assert.Equal(new long[] { 3, 11 }, predictor.Forward(input).Shape);
        Assert.Equal(new long[] { 3, 11 }, predictor.OutputShape(input.Shape));
    }

    [Fact]
    public void AnEvenKernelOrAWrongChannelCountFails()
    {
        Assert.Throws<ArgumentException>(() => new DurationPredictor(8, kernelSize: 4));
        // Noise(3, 7, 11) has 7 channels where the predictor was built for 8, so Forward throws
        // and names the expected count.
        var error = Assert.Throws<ArgumentException>(() => new DurationPredictor(8, filterChannels: 16).Forward(ModuleTests.Noise(3, 7, 11)));
        Assert.Contains("8 channels", error.Message);
    }
}
