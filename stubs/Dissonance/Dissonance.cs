// Stand-in for Dissonance's Opus wrapper, logging and capture: the coding is handed on to the Concentus package.
using System;
using Concentus;
using Concentus.Enums;

namespace Dissonance
{
    public enum LogCategory { Core, Recording, Network, Playback }

    public static class Logs
    {
        public static Log Create(LogCategory category, string name) => new Log();
    }

    public class Log
    {
        // Dissonance's default level is Info, so Debug messages are not shown.
        public void Debug(string message)
        {
        }
    }
}

namespace Dissonance.Audio.Codecs
{
    public struct EncodedBuffer
    {
        public readonly ArraySegment<byte>? Encoded;
        public readonly bool PacketLost;

        public EncodedBuffer(ArraySegment<byte>? encoded, bool packetLost)
        {
            Encoded = encoded;
            PacketLost = packetLost;
        }
    }
}

namespace Dissonance.Audio.Codecs.Opus.OpusNative
{
    public enum Application
    {
        Voip = 2048,
        Audio = 2049,
        RestrictedLowDelay = 2051,
    }

    public sealed class OpusEncoder
    {
        readonly IOpusEncoder encoder;
        readonly int channels;

        public OpusEncoder(int srcSamplingRate, int srcChannelCount, Application application = Application.Voip)
        {
            OpusCodecFactory.AttemptToUseNativeLibrary = false;
            encoder = OpusCodecFactory.CreateEncoder(srcSamplingRate, srcChannelCount, (OpusApplication)application);
            channels = srcChannelCount;
        }

        public int Bitrate
        {
            get => encoder.Bitrate;
            set => encoder.Bitrate = value;
        }

        public bool EnableForwardErrorCorrection
        {
            get => encoder.UseInbandFEC;
            set => encoder.UseInbandFEC = value;
        }

        /// <summary>Encodes one frame of interleaved samples; returns the packet's length in bytes.</summary>
        public int EncodeFloats(ArraySegment<float> sourcePcm, ArraySegment<byte> dstEncoded)
        {
            return encoder.Encode(new ReadOnlySpan<float>(sourcePcm.Array, sourcePcm.Offset, sourcePcm.Count),
                sourcePcm.Count / channels, new Span<byte>(dstEncoded.Array, dstEncoded.Offset, dstEncoded.Count), dstEncoded.Count);
        }
    }

    public sealed class OpusDecoder
    {
        readonly IOpusDecoder decoder;
        readonly int channels;

        public OpusDecoder(int outputSampleRate, int outputChannelCount)
        {
            OpusCodecFactory.AttemptToUseNativeLibrary = false;
            decoder = OpusCodecFactory.CreateDecoder(outputSampleRate, outputChannelCount);
            channels = outputChannelCount;
        }

        public bool EnableForwardErrorCorrection { get; set; }

        /// <summary>Decodes one packet (or conceals a lost one); returns the samples per channel written.</summary>
        public int DecodeFloats(EncodedBuffer srcEncodedBuffer, ArraySegment<float> dstBuffer)
        {
            var packet = srcEncodedBuffer.Encoded ?? default(ArraySegment<byte>);
            var input = packet.Array == null ? ReadOnlySpan<byte>.Empty : new ReadOnlySpan<byte>(packet.Array, packet.Offset, packet.Count);
            bool fec = EnableForwardErrorCorrection && srcEncodedBuffer.PacketLost;
            return decoder.Decode(input, new Span<float>(dstBuffer.Array, dstBuffer.Offset, dstBuffer.Count),
                dstBuffer.Count / channels, fec);
        }
    }
}

namespace Dissonance.Audio.Capture
{
    /// <summary>
    /// The microphone clip Dissonance's voice chat records into, shared with the settings page. No voice
    /// chat runs here, so there is no such clip and no change to report.
    /// </summary>
    public static class Microphone
    {
        public static bool any_change;
        public static UnityEngine.AudioClip recordingClip;
    }
}
