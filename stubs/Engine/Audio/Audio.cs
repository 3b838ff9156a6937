// Stand-in for the Unity engine (UnityEngine.AudioClip, AudioSource, AudioListener, AudioSettings, Microphone): real sample storage,
// silent playback heard by the listener's filters, microphone read from a WAV file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data;
        internal Action before_read;    // lets the microphone fill up to the present first

        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        PCMReaderCallback reader;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback = null)
        {
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels], reader = stream ? pcmreadercallback : null
            };
        }

        // Offsets are in samples (frames); reads and writes past the end wrap to the start.
        public bool GetData(float[] data, int offsetSamples)
        {
            before_read?.Invoke();
            if (reader != null)
            {
                reader(data);
                return true;
            }
            if (this.data.Length == 0)
                return false;
            for (int i = 0; i < data.Length; i++)
                data[i] = this.data[(offsetSamples * channels + i) % this.data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (this.data.Length == 0)
                return false;
            for (int i = 0; i < data.Length; i++)
                this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            return true;
        }
    }

    public static class AudioSettings
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        /// <summary>
        /// Nothing in this stub raises this event, while Unity raises it when the audio output
        /// device or its configuration changes.
        /// </summary>
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;

        /// <summary>
        /// Fixed at 48000 here, whatever the device, while Unity reports the output device's actual
        /// mixing rate.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    // Plays nothing audible: the playback position advances with the frame time, and the
    // OnAudioFilterRead(float[], int) methods of the object's scripts receive the clip's samples
    // in blocks of 1024 stereo frames at the output rate, as the engine's audio thread would give.
    public sealed class AudioSource : Behaviour
    {
        internal const int BLOCK = 1024;
        double pos;         // in seconds
        double owed;        // output frames not yet given to filters
        bool playing, paused;
        static readonly Dictionary<Type, MethodInfo> filters = new Dictionary<Type, MethodInfo>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        /// <summary>
        /// Stored but never applied to the samples in this stub, unlike Unity, where a muted source
        /// outputs silence.
        /// </summary>
        public bool mute { get; set; }
        public int priority { get; set; } = 128;
        public bool isPlaying => playing && !paused;

        public float time
        {
            get => (float)pos;
            set => pos = value;
        }
        public int timeSamples
        {
            get => clip != null ? (int)(pos * clip.frequency) : 0;
            set => pos = clip != null && clip.frequency > 0 ? (double)value / clip.frequency : 0;
        }

        // What the sources played, mixed (stereo, output rate), when the input script names a WAV
        // file for the speakers; written at the end of the run.
        public static string outputWavFile;
        static readonly List<float> output_mix = new List<float>();
        long out_frame;

        public void Play() { playing = true; paused = false; out_frame = (long)(Time.time * AudioSettings.outputSampleRate); }
        public void Stop() { playing = paused = false; pos = 0; }
        public void Pause() => paused = true;

        /// <summary>
        /// Filters run here on the main thread from Update, a whole block at a time, whereas Unity
        /// calls OnAudioFilterRead on its audio thread.
        /// </summary>
        void Update()
        {
            if (!isPlaying)
                return;
            double dt = Time.deltaTime * pitch;
            owed += dt * AudioSettings.outputSampleRate;
            while (owed >= BLOCK)
            {
                owed -= BLOCK;
                Filter();
            }
            pos += dt;
            if (clip != null && pos >= clip.length)
            {
                if (loop && clip.length > 0)
                    pos %= clip.length;
                else
                    Stop();
            }
        }

        void Filter()
        {
            var buf = new float[BLOCK * 2];
            if (clip != null && clip.samples > 0)
            {
                // Only the clip's first channel is kept, copied to both sides. One clip sample is
                // taken per output frame, with no resampling from the clip's frequency and none
                // for pitch, while Unity mixes and resamples every clip to the output rate.
                var src = new float[BLOCK * clip.channels];
                clip.GetData(src, timeSamples % clip.samples);
                for (int i = 0; i < BLOCK; i++)
                    buf[2 * i] = buf[2 * i + 1] = src[i * clip.channels] * volume;
            }
            RunFilters(this, buf);
            foreach (var listener in AudioListener.hearing)
                listener.Hear(out_frame, buf);
            if (outputWavFile != null)
                lock (output_mix)
                {
                    while (output_mix.Count < (out_frame + BLOCK) * 2)
                        output_mix.Add(0f);
                    for (int i = 0; i < buf.Length; i++)
                        output_mix[(int)(out_frame * 2) + i] += buf[i];
                }
            out_frame += BLOCK;
        }

        // The OnAudioFilterRead(float[], int) methods of the object's scripts, on stereo samples.
        internal static void RunFilters(Component c, float[] buf)
        {
            foreach (var mb in c.GetComponents<MonoBehaviour>())
            {
                var t = mb.GetType();
                MethodInfo m;
                lock (filters)
                    if (!filters.TryGetValue(t, out m))
                        filters[t] = m = t.GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                            null, new[] { typeof(float[]), typeof(int) }, null);
                if (m != null && mb.enabled)
                    m.Invoke(mb, new object[] { buf, 2 });
            }
        }

        public static void WriteOutputWav()
        {
            if (outputWavFile == null)
                return;
            float[] data;
            lock (output_mix)
            {
                data = output_mix.ToArray();
                output_mix.Clear();
            }
            int rate = AudioSettings.outputSampleRate;
            using (var w = new BinaryWriter(File.Create(outputWavFile)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data.Length * 2);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)2);
                w.Write(rate); w.Write(rate * 4); w.Write((short)4); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length * 2);
                foreach (var x in data)
                    w.Write((short)(Mathf.Clamp(x, -1f, 1f) * 32767));
            }
        }
    }

    // The scene's ears: what the sources play, mixed (stereo, output rate, from when the listener is
    // enabled), goes through the OnAudioFilterRead(float[], int) methods of its object's scripts in
    // blocks of 1024 frames, each LateUpdate up to one block before the present (by then every
    // source has played its part of them), as the engine's audio thread gives the listener's output.
    public sealed class AudioListener : Behaviour
    {
        internal static readonly List<AudioListener> hearing = new List<AudioListener>();
        readonly List<float> mix = new List<float>();
        long start;         // the output frame of mix[0]

        void OnEnable()
        {
            hearing.Add(this);
            start = (long)(Time.time * AudioSettings.outputSampleRate);
        }

        void OnDisable()
        {
            hearing.Remove(this);
            mix.Clear();
        }

        internal void Hear(long frame, float[] buf)
        {
            for (int i = 0; i < buf.Length; i++)
            {
                long k = (frame - start) * 2 + i;
                if (k < 0)
                    continue;
                while (mix.Count <= k)
                    mix.Add(0f);
                mix[(int)k] += buf[i];
            }
        }

        /// <summary>
        /// Like the sources, the listener's filters run here on the main thread, in LateUpdate, not
        /// on Unity's audio thread.
        /// </summary>
        void LateUpdate()
        {
            while (start + 2 * AudioSource.BLOCK <= Time.time * AudioSettings.outputSampleRate)
            {
                var block = new float[AudioSource.BLOCK * 2];
                int n = Math.Min(block.Length, mix.Count);
                mix.CopyTo(0, block, 0, n);
                mix.RemoveRange(0, n);
                start += AudioSource.BLOCK;
                AudioSource.RunFilters(this, block);
            }
        }
    }

    // One device, "Script microphone". Its samples come from the WAV file named by inputWavFile
    // (16-bit PCM or float, mixed to mono, resampled linearly); no file gives silence. The
    // recording clip fills at its rate with the frame time elapsed since Start, as the sources play.
    public static class Microphone
    {
        public static string inputWavFile;

        static AudioClip rec_clip;
        static bool rec_loop;
        static float[] source;
        static long written;
        static double start;    // Time.time at Start

        /// <summary>
        /// A single fixed device here, while Unity lists the system's actual recording devices.
        /// </summary>
        public static string[] devices => new[] { "Script microphone" };

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = 0; maxFreq = 0; }

        /// <summary>
        /// The device name is ignored here, as in End, IsRecording and GetPosition, while Unity
        /// records from the named device, or from the default one for null.
        /// </summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            End(deviceName);
            source = inputWavFile != null && File.Exists(inputWavFile) ? ReadWav(inputWavFile, frequency) : new float[0];
            rec_loop = loop;
            written = 0;
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            clip.before_read = Fill;
            rec_clip = clip;
            start = Time.time_d;
            return clip;
        }

        public static void End(string deviceName)
        {
            if (rec_clip != null)
                rec_clip.before_read = null;
            rec_clip = null;
        }

        public static bool IsRecording(string deviceName)
        {
            Fill();
            return rec_clip != null && (rec_loop || written < rec_clip.samples);
        }

        public static int GetPosition(string deviceName)
        {
            Fill();
            if (rec_clip == null || rec_clip.samples == 0)
                return 0;
            return rec_loop ? (int)(written % rec_clip.samples) : (int)Math.Min(written, rec_clip.samples);
        }

        static void Fill()
        {
            var clip = rec_clip;
            if (clip == null)
                return;
            long now = (long)((Time.time_d - start) * clip.frequency);
            if (!rec_loop)
                now = Math.Min(now, clip.samples);
            if (now <= written)
                return;
            long from = Math.Max(written, now - clip.samples);
            var chunk = new float[now - from];
            for (long i = from; i < now; i++)
                chunk[i - from] = i < source.Length ? source[i] : 0f;
            clip.SetData(chunk, (int)(from % clip.samples));
            written = now;
        }

        // Mono samples of a RIFF WAV file (PCM 8/16/24/32-bit or 32-bit float), resampled to 'rate'.
        static float[] ReadWav(string path, int rate)
        {
            byte[] d = File.ReadAllBytes(path);
            int fmt = 1, ch = 1, src_rate = rate, bits = 16, pos = 12;
            float[] mono = new float[0];
            while (pos + 8 <= d.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(d, pos, 4);
                int len = BitConverter.ToInt32(d, pos + 4), p = pos + 8;
                if (id == "fmt ")
                {
                    fmt = BitConverter.ToUInt16(d, p); ch = BitConverter.ToUInt16(d, p + 2);
                    src_rate = BitConverter.ToInt32(d, p + 4); bits = BitConverter.ToUInt16(d, p + 14);
                    if (fmt == 0xFFFE) fmt = BitConverter.ToUInt16(d, p + 24);
                }
                else if (id == "data")
                {
                    len = Math.Min(len, d.Length - p);
                    int bps = bits / 8, frames = len / (bps * ch);
                    mono = new float[frames];
                    for (int f = 0; f < frames; f++)
                    {
                        float sum = 0f;
                        for (int c = 0; c < ch; c++)
                        {
                            int o = p + (f * ch + c) * bps;
                            sum += fmt == 3 ? BitConverter.ToSingle(d, o)
                                 : bits == 8 ? (d[o] - 128) / 128f
                                 : bits == 16 ? BitConverter.ToInt16(d, o) / 32768f
                                 : bits == 24 ? ((d[o] << 8 | d[o + 1] << 16 | d[o + 2] << 24) >> 8) / 8388608f
                                 : BitConverter.ToInt32(d, o) / 2147483648f;
                        }
                        mono[f] = sum / ch;
                    }
                }
                pos = p + len + (len & 1);
            }
            if (src_rate == rate || mono.Length == 0)
                return mono;
            var r = new float[(long)mono.Length * rate / src_rate];
            for (int i = 0; i < r.Length; i++)
            {
                double x = (double)i * src_rate / rate;
                int a = (int)x;
                float t = (float)(x - a);
                r[i] = a + 1 < mono.Length ? mono[a] * (1 - t) + mono[a + 1] * t : mono[a];
            }
            return r;
        }
    }
}
