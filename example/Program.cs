using Axiom.Audio;
using Axiom.Core;

// Decodes the WAV named on the command line, resamples it to 16 kHz and computes the MFCCs of its
// first channel.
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
return 0;
