using Axiom.Audio;
using Axiom.Core;
using Axiom.NN;

// Decodes the WAV named on the command line, resamples it to 16 kHz and computes the MFCCs of its
// first channel; then synthesizes a few phonemes in the clip's voice with small untrained models.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <file.wav>");
    return 1;
}

AudioClip clip = Resampler.Resample(WaveDecoder.Decode(args[0]), 16000);
double[] firstChannel = new double[clip.FrameCount];
for (int frame = 0; frame < clip.FrameCount; frame++)
{
    firstChannel[frame] = clip.Samples[frame * clip.Channels];
}

Tensor waveform = Tensor.FromArray(firstChannel, [firstChannel.Length], Dtype.Default);
Tensor mfcc = new Mfcc(clip.SampleRate, nFft: 400, hopLength: 160, nMels: 80, nMfcc: 13).Apply(waveform);
Console.WriteLine($"clip: {clip.SampleRate} Hz, {clip.Channels} channel(s), {clip.FrameCount} frames");
Console.WriteLine($"mfcc: {mfcc.Shape}");

// The speaker encoder reads [N, T, 80] log-mel frames.
Tensor logMel = new MelSpectrogram(clip.SampleRate, nFft: 400, hopLength: 160, nMels: 80, logMel: true).Apply(waveform);
Tensor features = logMel.Transpose(0, 1).Unsqueeze(0);
var speaker = new EcapaTdnn(80, embeddingDim: 32, channels: 64, attentionChannels: 16);
var language = new CodecLanguageModel(codecVocab: 64, textVocab: 40, speakerDim: 32, embedDim: 32, numHeads: 4, numLayers: 2, feedForwardDim: 64);
var residual = new ResidualCodecModel(codecVocab: 64, numQuantizers: 4, textVocab: 40, speakerDim: 32, embedDim: 32, numHeads: 4, numLayers: 2, feedForwardDim: 64);
var codec = new NeuralAudioCodec(baseChannels: 8, strides: [2, 4, 5], latentDim: 16, numQuantizers: 4, codebookSize: 64);
foreach (Module model in new Module[] { speaker, language, residual, codec })
{
    model.Eval();
}

using var synthesizer = new ZeroShotSynthesizer(speaker, language, residual, codec);
Tensor phonemes = Tensor.FromArray([5, 12, 7, 30], [1, 4], Dtype.Int64);
Tensor durations = Tensor.FromArray([2, 3, 1, 2], [1, 4], Dtype.Int64);
Console.WriteLine($"synthesized waveform: {synthesizer.Synthesize(features, phonemes, durations).Shape}");
return 0;
