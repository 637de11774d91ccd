/*
 * Checks the ECAPA building blocks on a [2, 16, 20] input: for each block, the shape OutputShape
 * reports equals what Forward returns. SERes2NetBlock must also refuse an output channel count
 * that its scale cannot split evenly.
 */
using Axiom.NN;

namespace Axiom.Audio.Tests;

public class EcapaBlockTests
{
    [Fact]
    public void BlocksGiveTheShapeTheyReport()
    {
        var input = ModuleTests.Noise(2, 16, 20);
        Module[] blocks =
        [
            new TdnnLayer(16, 24, 3, dilation: 2),
            new Res2NetBlock(16, scale: 4, dilation: 2),
            new SqueezeExcitation(16, 8),
            new SERes2NetBlock(16, 16, scale: 4, seBottleneck: 8),
            new SERes2NetBlock(16, 32, scale: 4, seBottleneck: 8),
        ];

        foreach (Module block in blocks)
        {
            Assert.Equal(block.OutputShape(input.Shape), block.Forward(input).Shape);
        }

        // The last block widens 16 channels to 32 and keeps the batch of 2 and the 20 frames.
        Assert.Equal(new long[] { 2, 32, 20 }, blocks[^1].OutputShape(input.Shape));
    }

    [Fact]
    public void AChannelCountThatDoesNotSplitByTheScaleFails()
    {
        // 10 channels over scale 4 leaves a remainder of 2, so construction throws.
        var error = Assert.Throws<ArgumentException>(() => new SERes2NetBlock(16, 10, scale: 4));
        Assert.Contains("divisible by scale 4", error.Message);
    }
}
