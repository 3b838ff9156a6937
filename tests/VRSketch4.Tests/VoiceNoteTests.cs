using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[Collection("Engine")]
public class VoiceNoteTests
{
    [Fact]
    public void ANoteRecordedFromAToneIntoATextPlaysTheToneBackAndErasingItSendsRecordMinusOne()
    {
        // A 1 s, 440 Hz tone (44.1 kHz mono 16-bit) for the microphone.
        string mic = Path.GetTempFileName(), speaker = Path.GetTempFileName();
        MicrophoneTests.WriteWav(mic, Enumerable.Range(0, 44100).Select(i => (short)(0.5 * Math.Sin(2 * Math.PI * 440 * i / 44100) * 32767)).ToArray(), 1, 44100);
        Scene.LoadModel("voice_model.json");
        Scene.Do($"mic {mic}\nspeaker {speaker}");
        // The Text tool; the trigger on the loudspeaker of "Door" opens its player, which records 1.5 s.
        Scene.ChooseTool(0.11f, 0);
        const string door = "right pose 0.2507 0.72 1.3067\nframes 20\nright press Main\nframes 3\nright release Main\nframes 2\nright pose 0.2 1.1 0.3\nframes 20\n";
        Scene.Do(door + "click AudioDlgPlayer/Canvas/Rec\nframes 90");
        Scene.Do("click AudioDlgPlayer/Canvas/Rec\nframes 30\nclick AudioDlgPlayer/Canvas/Close\nframes 10");
        var record = Scene.Received().Single(m => (string)m["cmd"] == "edit_move_text");
        Assert.Equal(1, (int)record["record"]);
        int pages = Scene.Received().Count(m => (string)m["cmd"] == "audio" && (string)m["subcmd"] == "rec");
        Assert.InRange(pages, 2, 3);     // 660 ms a page

        // Opened again, the text (now marked) plays its note: the Plug answers its pages.
        Scene.Do(door + "frames 220");
        var play = Scene.Received().Last(m => (string)m["subcmd"] == "play");
        Assert.Equal((int)record["id"], (int)play["text_id"]);
        Assert.Equal(Enumerable.Range(0, pages), Scene.Received().Where(m => m["p"] != null).Select(m => (int)m["p"]));
        AudioSource.WriteOutputWav();
        var left = Enumerable.Range(0, (int)(new FileInfo(speaker).Length - 44) / 4).Select(i => 0.0).ToArray();
        var bytes = File.ReadAllBytes(speaker);
        for (int i = 0; i < left.Length; i++)
            left[i] = BitConverter.ToInt16(bytes, 44 + 4 * i) / 32767.0;
        int first = Array.FindIndex(left, x => Math.Abs(x) > 0.01), last = Array.FindLastIndex(left, x => Math.Abs(x) > 0.01);
        Assert.InRange((last - first) / 48000.0, 0.9, 1.2);
        Assert.InRange(MicrophoneTests.DominantFrequency(left.Skip(first).Take(last - first + 1).ToArray()), 437, 443);

        // The record button of the player, ready to play again, erases the note.
        Scene.Do("click AudioDlgPlayer/Canvas/Rec\nframes 20");
        Assert.Equal(-1, (int)Scene.Received().Last(m => (string)m["cmd"] == "edit_move_text")["record"]);
        AudioSource.outputWavFile = Microphone.inputWavFile = null;
        File.Delete(mic);
        File.Delete(speaker);
    }
}
