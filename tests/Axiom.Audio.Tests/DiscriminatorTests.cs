/*
 * Runs each discriminator on 2 × 1 × 8192 noise and checks how many scores and feature maps come
 * back and what shapes they have. It then checks that duplicate periods and wrongly shaped
 * waveforms are rejected.
 */
namespace Axiom.Audio.Tests;

public class DiscriminatorTests
{
    [Fact]
    public void MultiScaleMemberKSeesTheInputPooledKTimes()
    {
        var output = new MultiScaleDiscriminator().Discriminate(ModuleTests.Noise(2, 1, 8192));

        Assert.Equal(3, output.Scores.Count);
        Assert.Equal(3, output.FeatureMaps.Count);
        for (int k = 0; k < 3; k++)
        {
            // The first stage keeps its input's length, so it shows the pooled length.
            Assert.Equal(new long[] { 2, 16, 8192 >> k }, output.FeatureMaps[k][0].Shape);
            // For k = 0, 1 and 2, the first map has 8192, 4096 and 2048 steps. The score has 1024,
            // 512 and 256, one eighth of that pooled length.
            Assert.Equal(new long[] { 2, 1, 1024 >> k }, output.Scores[k].Shape);
        }
    }

    [Fact]
    public void MultiPeriodFoldsEachFeatureMapByItsPeriod()
    {
        var output = new MultiPeriodDiscriminator().Discriminate(ModuleTests.Noise(2, 1, 8192));

        int[] periods = [2, 3, 5, 7, 11];
        Assert.Equal(5, output.Scores.Count);
        for (int i = 0; i < periods.Length; i++)
        {
            // Every feature map and score must end in an axis equal to its member's period.
            Assert.All(output.FeatureMaps[i], map => Assert.Equal(periods[i], map.Shape[^1]));
            Assert.Equal(periods[i], output.Scores[i].Shape[^1]);
        }
    }

    [Fact]
    public void EqualPeriodsOrAWaveformThatIsNotNBy1ByLFail()
    {
        Assert.Throws<ArgumentException>(() => new MultiPeriodDiscriminator([3, 3], [4]));
        // The two-dimensional noise here and the two-channel noise on the next line must each fail
        // the N × 1 × L check.
        Assert.Throws<ArgumentException>(() => new MultiPeriodDiscriminator([2], [4]).Discriminate(ModuleTests.Noise(2, 64)));
        Assert.Throws<ArgumentException>(() => new MultiScaleDiscriminator(1, [4]).Discriminate(ModuleTests.Noise(2, 2, 64)));
    }
}
