/*
 * Checks MonotonicAlignment.MaximumPath on [batch, tokens, frames] scores. Within each item's mel
 * length, every frame gets exactly one token, and tokens never fall and rise by at most one per
 * frame. The path starts at token 0 and ends on the last token, while frames past the length stay
 * empty. It also checks that the path follows clearly best scores, and that too few frames or the
 * wrong rank are rejected.
 */
using Axiom.Audio;
using Axiom.Core;

namespace Axiom.Audio.Tests;

public class MonotonicAlignmentTests
{
    [Fact]
    public void PathSetsOneCellPerFrameMonotonicallyFromFirstToLastToken()
    {
        const int tokens = 3;
        const int frames = 7;
        var random = new Random(5);
        var scores = Tensor.FromArray(Enumerable.Range(0, 2 * tokens * frames).Select(_ => random.NextDouble()).ToArray(), [2, tokens, frames], Dtype.Float64);

        // Item 1 is limited to 5 of its 7 frames, so its last two frames must be all zeros.
        double[] path = MonotonicAlignment.MaximumPath(scores, melLengths: [frames, 5]).ToArray();

        for (int n = 0; n < 2; n++)
        {
            int length = n == 0 ? frames : 5;
            int previous = 0;
            for (int f = 0; f < frames; f++)
            {
                // The path is flattened as [n, t, f], so ((n · tokens) + t) · frames + f reads
                // token t of frame f in item n.
                int[] set = Enumerable.Range(0, tokens).Where(t => path[(((n * tokens) + t) * frames) + f] == 1).ToArray();
                if (f >= length)
                {
                    Assert.Empty(set);
                    continue;
                }

                int token = Assert.Single(set);
                Assert.InRange(token - previous, 0, 1);
                // For f = 0 the token must be 0; for later frames the token is compared with
                // itself, so only the first frame is constrained.
                Assert.Equal(f == 0 ? 0 : token, token);
                previous = token;
            }

            Assert.Equal(tokens - 1, previous);
        }
    }

    [Fact]
    public void PathFollowsTheBestScoresAndRejectsTooFewFrames()
    {
        // Token 0 scores on frames 0-1, token 1 on frames 2-3.
        var scores = Tensor.FromArray([1, 1, 0, 0, 0, 0, 1, 1], [1, 2, 4], Dtype.Default);
        Assert.Equal(new double[] { 1, 1, 0, 0, 0, 0, 1, 1 }, MonotonicAlignment.MaximumPath(scores).ToArray());
        // 3 tokens cannot each get one of only 2 frames on such a path, so the call throws; a
        // rank-2 tensor throws as well.
        Assert.Throws<ArgumentException>(() => MonotonicAlignment.MaximumPath(Tensor.Zeros([1, 3, 2], Dtype.Default)));
        Assert.Throws<ArgumentException>(() => MonotonicAlignment.MaximumPath(Tensor.Zeros([3, 2], Dtype.Default)));
    }
}
