using System;
using System.IO;
using System.Linq;
using UnityEngine;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class VideoTests
{
    const string Menu = "right press Menu\nframes 3\nright release Menu\nframes 20\n";

    /// <summary>Runs with the data folder in a new temporary folder; the usual one is back after.</summary>
    static void WithDataFolder(Action<string> run)
    {
        var old = Environment.GetEnvironmentVariable("VRSKETCH4_DATA");
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "video-" + Guid.NewGuid())).FullName;
        Environment.SetEnvironmentVariable("VRSKETCH4_DATA", dir);
        try
        {
            run(Application.persistentDataPath);
        }
        finally
        {
            Environment.SetEnvironmentVariable("VRSKETCH4_DATA", old);
            Directory.Delete(dir, true);
        }
    }

    static float[] Tone(double frequency, int rate) =>
        Enumerable.Range(0, rate).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * frequency * i / rate))).ToArray();

    /// <summary>The frequency with the most power in the first channel of a 48 kHz 16-bit WAV file, mostly a tone.</summary>
    static int DominantFrequency(string wav, int channels)
    {
        var bytes = File.ReadAllBytes(wav);
        var x = Enumerable.Range(0, (bytes.Length - 44) / (2 * channels)).Select(i => BitConverter.ToInt16(bytes, 44 + 2 * channels * i) / 32767.0).ToArray();
        Assert.InRange(x.Count(v => Math.Abs(v) > 0.4) / 48000.0, 0.3, 1.5);
        return MicrophoneTests.DominantFrequency(x);
    }

    [Fact]
    public void PhotoAndVideoFoldersThatCannotBeMadeShowTheErrors()
    {
        Scene.LoadModel();
        WithDataFolder(data =>
        {
            File.WriteAllText(Path.Combine(data, "Photos"), "");
            File.WriteAllText(Path.Combine(data, "Videos"), "");
            // The Photo tool: "video" in its menu, a click starts no recording; then "photo", a click saves none.
            Scene.ChooseTool(1f, 0f);
            Scene.Do(Menu + "click Popup Menu/Items/Item 6\nframes 10");
            Scene.Click(new Vector3(0.2f, 1.2f, 0.3f));
            var frame = UnityEngine.Object.FindObjectOfType<PhotoImageFrame>();
            Assert.Equal("recording error", frame.label.text);
            Assert.Null(PhotoImageFrame.video_recording);
            Scene.Do(Menu + "click Popup Menu/Items/Item 5\nframes 10");
            Scene.Click(new Vector3(0.2f, 1.2f, 0.3f));
            Assert.Equal("the photo could not be saved", frame.label.text);
        });
        Assert.Empty(Scene.Exceptions());
    }

    [Fact]
    public void AVideoWritesWhatTheMicrophoneHeardAndWhatWasPlayedInSeparateWavFiles()
    {
        Scene.LoadModel();
        WithDataFolder(data =>
        {
            // The microphone hears 440 Hz (44.1 kHz mono); a source plays 660 Hz.
            var mic = Path.Combine(data, "tone.wav");
            MicrophoneTests.WriteWav(mic, Tone(440, 44100).Select(v => (short)(v * 32767)).ToArray(), 1, 44100);
            var clip = AudioClip.Create("tone", 48000, 1, 48000, false);
            clip.SetData(Tone(660, 48000), 0);
            var source = new GameObject("Tone").AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.Play();
            // The Photo tool in video mode, audio "separate .wav files", 240p at 4 FPS.
            Scene.ChooseTool(1f, 0f);
            Scene.Do($"mic {mic}\n" + Menu + "click Popup Menu/Items/Item 6\nframes 10\n" + Menu + "click Popup Menu/Items/Item 7\nframes 20\n" +
                     "click Popup Menu/Items/Item 7/Choice 1\nframes 10\n" + Menu + "click Popup Menu/Items/Item 7\nframes 20\n" +
                     "click Popup Menu/Items/Item 4/Choice 6\nframes 10\n" + Menu + "click Popup Menu/Items/Item 7\nframes 20\n" +
                     "click Popup Menu/Items/Item 5/Choice 1\nframes 10");
            // About 1 s recorded in real time (the microphone's pace).
            EngineLoop.realTime = true;
            try
            {
                Scene.Click(new Vector3(0.2f, 1.2f, 0.3f));
                Assert.NotNull(PhotoImageFrame.video_recording);
                Scene.Do("frames 50");
                Scene.Click(new Vector3(0.2f, 1.2f, 0.3f));
            }
            finally
            {
                EngineLoop.realTime = false;
                Microphone.inputWavFile = null;
                UnityEngine.Object.Destroy(source.gameObject);
                Scene.Do(Menu + "click Popup Menu/Items/Item 5\nframes 10");   // back to photos
            }
            var video = Directory.GetDirectories(Path.Combine(data, "Videos")).Single();
            Assert.InRange(Directory.GetFiles(video, "frame *.png").Length, 3, 6);
            Assert.InRange(DominantFrequency(Path.Combine(video, "microphone.wav"), 1), 437, 443);
            // (the stand-in's source pieces its blocks at frame positions, which blurs its pitch a little)
            Assert.InRange(DominantFrequency(Path.Combine(video, "played.wav"), 2), 650, 670);
            Assert.False(File.Exists(Path.Combine(video, "audio.wav")));
        });
        Assert.Empty(Scene.Exceptions());
    }
}
