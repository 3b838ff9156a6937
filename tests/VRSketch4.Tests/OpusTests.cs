using System;
using System.Collections.Generic;
using Dissonance.Audio.Codecs;
using Dissonance.Audio.Codecs.Opus.OpusNative;
using Xunit;

public class OpusTests
{
    [Fact]
    public void SineWaveSurvivesEncodeAndDecode()
    {
        var encoder = new OpusEncoder(48000, 1, Application.Audio) { EnableForwardErrorCorrection = false, Bitrate = 24000 };
        var decoder = new OpusDecoder(48000, 1);
        var input = new List<float>();
        var output = new List<float>();
        var packet = new byte[4000];
        for (int f = 0; f < 10; f++)
        {
            var frame = new float[2880];
            for (int i = 0; i < frame.Length; i++)
                frame[i] = 0.5f * (float)Math.Sin(2 * Math.PI * 440 * (f * 2880 + i) / 48000.0);
            input.AddRange(frame);
            int size = encoder.EncodeFloats(new ArraySegment<float>(frame), new ArraySegment<byte>(packet, 10, 3990));
            Assert.InRange(size, 100, 400);     // about 24 kbit/s for 60 ms
            var decoded = new float[2880];
            int count = decoder.DecodeFloats(new EncodedBuffer(new ArraySegment<byte>(packet, 10, size), false), new ArraySegment<float>(decoded));
            Assert.Equal(2880, count);
            output.AddRange(decoded);
        }
        // The codec delays the signal by a few hundred samples: the best lag must correlate almost fully,
        // with the same energy.
        double best = 0, energy_ratio = 0;
        for (int lag = 0; lag < 1000; lag++)
        {
            double dot = 0, a = 0, b = 0;
            for (int i = 3000; i < 25000; i++)
            {
                dot += input[i] * output[i + lag];
                a += input[i] * input[i];
                b += output[i + lag] * output[i + lag];
            }
            if (dot / Math.Sqrt(a * b) > best)
            {
                best = dot / Math.Sqrt(a * b);
                energy_ratio = b / a;
            }
        }
        Assert.True(best > 0.98, $"correlation {best}");
        Assert.InRange(energy_ratio, 0.8, 1.25);
    }
}
