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

    static float[] Tone(double frequency, int rate) =>
        Enumerable.Range(0, rate).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * frequency * i / rate))).ToArray();

    /// <summary>
    /// The first channel of a 48 kHz 16-bit WAV file, mostly loud, as long as the recording (within 0.1 s:
    /// the sound comes in pieces of 20 ms or 1024 frames, and ends a frame after the stop).
    /// </summary>
    static double[] Sound(string wav, int channels, float seconds)
    {
        var bytes = File.ReadAllBytes(wav);
        var x = Enumerable.Range(0, (bytes.Length - 44) / (2 * channels)).Select(i => BitConverter.ToInt16(bytes, 44 + 2 * channels * i) / 32767.0).ToArray();
        Assert.InRange(x.Length / 48000.0, seconds - 0.1, seconds + 0.1);
        Assert.InRange(x.Count(v => Math.Abs(v) > 0.4) / 48000.0, 0.3, 1.5);
        return x;
    }

    [Fact]
    public void PhotoAndVideoFoldersThatCannotBeMadeShowTheErrors()
    {
        SettingsDialogTests.WithNewDataFolder(_ =>
        {
            Scene.LoadModel();
            var data = Application.persistentDataPath;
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
    public void AVideoWritesWhatTheMicrophoneHeardAndWhatWasPlayedMixedOrInSeparateWavFiles()
    {
        SettingsDialogTests.WithNewDataFolder(_ =>
        {
            Scene.LoadModel();
            var data = Application.persistentDataPath;
            // The microphone hears 440 Hz (44.1 kHz mono); a source plays 660 Hz.
            var mic = Path.Combine(data, "tone.wav");
            MicrophoneTests.WriteWav(mic, Tone(440, 44100).Select(v => (short)(v * 32767)).ToArray(), 1, 44100);
            var clip = AudioClip.Create("tone", 48000, 1, 48000, false);
            clip.SetData(Tone(660, 48000), 0);
            var source = new GameObject("Tone").AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.Play();
            // The Photo tool in video mode, 240p at 4 FPS.
            Scene.ChooseTool(1f, 0f);
            Scene.Do($"mic {mic}\n" + Menu + "click Popup Menu/Items/Item 6\nframes 10\n" + Menu + "click Popup Menu/Items/Item 7\nframes 20\n" +
                     "click Popup Menu/Items/Item 4/Choice 6\nframes 10\n" + Menu + "click Popup Menu/Items/Item 7\nframes 20\n" +
                     "click Popup Menu/Items/Item 5/Choice 1\nframes 10");
            // A recording of about 1 s (the frames between its start and its stop), then its folder's files.
            float seconds = 0;
            string Record()
            {
                Scene.Click(new Vector3(0.2f, 1.2f, 0.3f));
                Assert.NotNull(PhotoImageFrame.video_recording);
                float start = Time.time;
                Scene.Do("frames 50");
                Scene.Click(new Vector3(0.2f, 1.2f, 0.3f));
                Assert.Null(PhotoImageFrame.video_recording);
                seconds = Time.time - start;
                var video = Directory.GetDirectories(Path.Combine(data, "Videos")).Single();
                Assert.InRange(Directory.GetFiles(video, "frame *.png").Length, 3, 6);
                return video;
            }
            try
            {
                // Audio "record audio" (the default): audio.wav, both tones (stereo).
                var video = Record();
                var both = Sound(Path.Combine(video, "audio.wav"), 2, seconds);
                Assert.InRange(MicrophoneTests.DominantFrequency(both, 380, 550), 437, 443);
                Assert.InRange(MicrophoneTests.DominantFrequency(both, 550, 720), 650, 670);
                Assert.Equal(new[] { "audio.wav" }, Directory.GetFiles(video, "*.wav").Select(Path.GetFileName));
                Directory.Delete(video, true);

                // Audio "separate .wav files".
                Scene.Do(Menu + "click Popup Menu/Items/Item 7\nframes 20\nclick Popup Menu/Items/Item 7/Choice 1\nframes 10");
                video = Record();
                Assert.InRange(MicrophoneTests.DominantFrequency(Sound(Path.Combine(video, "microphone.wav"), 1, seconds)), 437, 443);
                // (the stand-in's source pieces its blocks at frame positions, which blurs its pitch a little)
                Assert.InRange(MicrophoneTests.DominantFrequency(Sound(Path.Combine(video, "played.wav"), 2, seconds)), 650, 670);
                Assert.False(File.Exists(Path.Combine(video, "audio.wav")));
            }
            finally
            {
                Microphone.inputWavFile = null;
                UnityEngine.Object.Destroy(source.gameObject);
                Scene.Do(Menu + "click Popup Menu/Items/Item 5\nframes 10");   // back to photos
            }
        });
        Assert.Empty(Scene.Exceptions());
    }
}
