/*
 * Groups discriminator scores with their feature-map lists. Combine concatenates any number of
 * outputs, in argument order, into one flat pair of lists.
 */
using System;
using System.Collections.Generic;
using Axiom.Core;

namespace Axiom.Audio;

public readonly record struct DiscriminatorOutput(
    IReadOnlyList<Tensor> Scores,
    IReadOnlyList<IReadOnlyList<Tensor>> FeatureMaps)
{
    public static DiscriminatorOutput Combine(params DiscriminatorOutput[] outputs)
    {
        ArgumentNullException.ThrowIfNull(outputs);
        var scores = new List<Tensor>();
        var featureMaps = new List<IReadOnlyList<Tensor>>();
        foreach (DiscriminatorOutput output in outputs)
        {
            scores.AddRange(output.Scores);
            featureMaps.AddRange(output.FeatureMaps);
        }
        return new DiscriminatorOutput(scores, featureMaps);
    }
}
