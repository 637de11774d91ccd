/*
 * Checks the waveform front ends as modules. Each front end's reported shape must match its
 * output. Describing a front end to a spec and building it back through ModuleRegistry must give
 * the same type and identical values. A second test shows that a MelSpectrogramFrontEnd spec with
 * no logMel entry builds a front end that returns log-mel values.
 */
using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio.Tests;

public class FrontEndTests
{
    [Fact]
    public void FrontEndsGiveTheShapeTheyReportAndRebuildFromTheirSpec()
    {
        Tensor wave = ModuleTests.Noise(2, 16000);
        Module[] frontEnds =
        [
            new StftFrontEnd(400, 160),
            new MelSpectrogramFrontEnd(16000, 400, 160, 40, false),
            new MfccFrontEnd(16000, 400, 160, 40, 13),
        ];
        // nFft 400 gives 400 / 2 + 1 = 201 one-sided bins; 16000 samples with hop 160 give 1 +
        // (16000 - 400) / 160 = 98 frames in integer division, so there is no centring.
        Assert.Equal(new long[] { 2, 201, 98 }, frontEnds[0].OutputShape(wave.Shape));

        foreach (Module frontEnd in frontEnds)
        {
            Tensor output = frontEnd.Forward(wave);
            Assert.Equal(frontEnd.OutputShape(wave.Shape), output.Shape);

            // Describe turns the module into a spec and Build makes a new instance from it;
            // identical outputs show every setting survived the round trip.
            Module rebuilt = ModuleRegistry.Build(ModuleRegistry.Describe(frontEnd));
            Assert.IsType(frontEnd.GetType(), rebuilt);
            Assert.Equal(output.ToArray(), rebuilt.Forward(wave).ToArray());
        }
    }

    [Fact]
    public void AMelSpecWithoutLogMelBuildsALogarithmicFrontEnd()
    {
        var spec = new ModuleSpec(nameof(MelSpectrogramFrontEnd), new Dictionary<string, object>
        {
            ["sampleRate"] = 16000L,
            ["nFft"] = 400L,
            ["hop"] = 160L,
            ["nMels"] = 20L,
        });
        Tensor wave = ModuleTests.Noise(1, 4000);

        double[] logMel = ModuleRegistry.Build(spec).Forward(wave).ToArray();
        double[] linear = new MelSpectrogramFrontEnd(16000, 400, 160, 20, false).Forward(wave).ToArray();
        // The built front end must equal log(max(v, 1e-10)) of the linear front end's output, so a
        // spec without logMel yields log values.
        Assert.Equal(linear.Select(v => Math.Log(Math.Max(v, 1e-10))), logMel, (a, b) => Math.Abs(a - b) < 1e-9);
    }
}
