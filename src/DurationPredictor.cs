/*
 * Maps an [N, C, T] input to an [N, T] scalar per time position. It runs a stack of
 * length-preserving blocks: Conv1d, ReLU, LayerNorm over channels, then Dropout. A final kernel-1
 * convolution reduces to one channel, which is squeezed away. The first convolution reads
 * inputChannels and every later one reads filterChannels. OutputShape applies the same validation
 * as Forward and reports the shape Forward returns.
 */
using System;
using System.Collections.Generic;
using Axiom.Core;
using Axiom.NN;

namespace Axiom.Audio;

/// <summary>Predicts a frame duration for every phoneme window in a batch.</summary>
public sealed class DurationPredictor : Module
{
    private readonly Conv1d[] convs;
    private readonly LayerNorm[] norms;
    private readonly ReLU relu;
    private readonly Dropout dropout;
    private readonly Conv1d project;

    public DurationPredictor(int inputChannels, int filterChannels = 256, int layers = 2,
        int kernelSize = 3, double dropout = 0.1, Device? device = null)
        : this(inputChannels, Dtype.Default, filterChannels, layers, kernelSize, dropout, device)
    {
    }

    public DurationPredictor(int inputChannels, Dtype dtype, int filterChannels = 256, int layers = 2,
        int kernelSize = 3, double dropout = 0.1, Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inputChannels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(filterChannels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(layers);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kernelSize);
        // An odd kernel with padding (k - 1) / 2 keeps T unchanged (k = 3 pads 1). With k = 4 the
        // padding would be 1 and T would shrink by one.
        if (kernelSize % 2 == 0)
            throw new ArgumentException($"Duration predictor kernel size must be odd to preserve length, got {kernelSize}.", nameof(kernelSize));
        InputChannels = inputChannels;
        FilterChannels = filterChannels;
        KernelSize = kernelSize;

        convs = new Conv1d[layers];
        norms = new LayerNorm[layers];
        int channels = inputChannels;
        int padding = (kernelSize - 1) / 2;
        for (int layer = 0; layer < layers; layer++)
        {
            convs[layer] = RegisterModule($"conv_{layer}", new Conv1d(
                channels, filterChannels, kernelSize, dtype, padding: padding, device: device));
            norms[layer] = RegisterModule($"norm_{layer}", new LayerNorm([filterChannels], 1e-5, dtype, device));
            // After the first layer, every convolution reads filterChannels.
            channels = filterChannels;
        }
        relu = RegisterModule(nameof(relu), new ReLU());
        this.dropout = RegisterModule(nameof(dropout), new Dropout(dropout));
        project = RegisterModule(nameof(project), new Conv1d(filterChannels, 1, 1, dtype, device: device));
    }

    public int InputChannels { get; }
    public int FilterChannels { get; }
    public int KernelSize { get; }
    public int Layers => convs.Length;

    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ValidateInput(input.Shape);
        Tensor value = input;
        for (int layer = 0; layer < convs.Length; layer++)
        {
            value = relu.Forward(convs[layer].Forward(value));
            // LayerNorm normalizes the last axis, sized filterChannels. Transposing to [N, T, C]
            // normalizes channels at each time step, and the second transpose restores [N, C, T].
            value = norms[layer].Forward(value.Transpose(1, 2)).Transpose(1, 2);
            value = dropout.Forward(value);
        }
        // Squeezing axis 1 removes the single projected channel, leaving [N, T].
        return project.Forward(value).Squeeze(1);
    }

    public override Shape OutputShape(Shape inputShape)
    {
        ValidateInput(inputShape);
        // Returns [N, T]: batch from axis 0, time from axis 2.
        return new Shape([inputShape[0], inputShape[2]]);
    }

    private void ValidateInput(IReadOnlyList<long> shape)
    {
        if (shape.Count != 3)
            throw new ArgumentException($"DurationPredictor expects a rank-3 [N, C, T] input, got rank {shape.Count}.", nameof(shape));
        if (shape[1] != InputChannels)
            throw new ArgumentException($"DurationPredictor expects {InputChannels} channels on axis 1, got {shape[1]}.", nameof(shape));
    }
}
