/*
 * Writes a one-second 440 Hz tone as a WAV file and gives it to the engine as microphone input,
 * with a second WAV file for the speaker output. It then opens the microphone test page in the
 * settings and writes out what was played. The check reads the left channel, trims the silence at
 * both ends, and tests the tone's length, peak and pitch; DominantFrequency finds the pitch. The
 * file paths sit in static fields on AudioSource and Microphone, so the finally block clears them.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[Collection("Engine")]
public class MicrophoneTests
{
    /// <summary>A WAV file: 16-bit PCM, the given channels and rate.</summary>
    internal static void WriteWav(string path, short[] samples, int channels, int rate)
    {
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // This is the 44-byte header: the RIFF size is 36 plus the data bytes (for 44100 mono
            // samples, 36 + 88200 = 88236), then a 16-byte fmt chunk with format 1 (PCM), a byte
            // rate of rate * channels * 2, and a block size of channels * 2.
            w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * 2);
            w.Write((short)(channels * 2)); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
            foreach (var s in samples)
                w.Write(s);
        }
    }

    [Fact]
    public void MicrophoneTestPagePlaysTheRecordedToneBack()
    {
        // The microphone hears 1 s of 440 Hz at half amplitude (44.1 kHz mono).
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mic-" + Guid.NewGuid())).FullName;
        // A peak of 0.5 * 32767, about 16383, is the half amplitude that the later 0.45 to 0.55
        // range expects.
        WriteWav(Path.Combine(dir, "tone.wav"), Enumerable.Range(0, 44100).Select(i => (short)(0.5 * Math.Sin(2 * Math.PI * 440 * i / 44100) * 32767)).ToArray(), 1, 44100);
        var output = Path.Combine(dir, "speaker.wav");
        try
        {
            SettingsDialogTests.OpenSettings();
            Scene.Do($"mic {Path.Combine(dir, "tone.wav")}\nspeaker {output}");
            // The microphone test page, for 4 s.
            Scene.Do("click SettingsDialog/Canvas/Microphone\nframes 240");
            AudioSource.WriteOutputWav();
        }
        finally
        {
            // Both static paths are reset even when a step above throws, so later tests in the
            // shared engine do not read or write these files.
            AudioSource.outputWavFile = Microphone.inputWavFile = null;
        }
        // The speakers (48 kHz stereo): the tone, once, about 1 s long at its amplitude and pitch.
        var bytes = File.ReadAllBytes(output);
        Directory.Delete(dir, true);
        // Skips the 44-byte header; each stereo frame is 4 bytes with the left sample first,
        // scaled to about -1..1.
        var left = Enumerable.Range(0, (bytes.Length - 44) / 4).Select(i => BitConverter.ToInt16(bytes, 44 + 4 * i) / 32767.0).ToArray();
        // Samples above 0.01 count as sound; at 48 kHz, 48000 samples between first and last give
        // the expected 1 s.
        int first = Array.FindIndex(left, x => Math.Abs(x) > 0.01), last = Array.FindLastIndex(left, x => Math.Abs(x) > 0.01);
        Assert.True(first >= 0, "silent");
        var tone = left.Skip(first).Take(last - first + 1).ToArray();
        Assert.InRange(tone.Length / 48000.0, 0.95, 1.05);
        Assert.InRange(tone.Max(x => Math.Abs(x)), 0.45, 0.55);
        Assert.InRange(DominantFrequency(tone), 437, 443);
    }

    /// <summary>The dominant frequency of a sound at 48 kHz, from 380 to 720 Hz (or from..to).</summary>
    internal static int DominantFrequency(double[] tone, int from = 380, int to = 720)
    {
        // A single DFT bin: the squared magnitude of the sound's correlation with a cosine and a
        // sine of f Hz at 48 kHz.
        double Power(int f)
        {
            double re = 0, im = 0;
            for (int i = 0; i < tone.Length; i++)
            {
                re += tone[i] * Math.Cos(2 * Math.PI * f * i / 48000);
                im += tone[i] * Math.Sin(2 * Math.PI * f * i / 48000);
            }
            return re * re + im * im;
        }
        // Tries every whole frequency from 'from' to 'to', 341 of them by default; the stable sort
        // lets the lower frequency win a tie.
        return Enumerable.Range(from, to - from + 1).OrderByDescending(Power).First();
    }
}
