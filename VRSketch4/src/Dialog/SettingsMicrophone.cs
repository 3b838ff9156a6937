/*
 * Shows a live level graph of the default microphone in the settings dialog and plays the captured
 * sound back after a delay, so the user can hear their own voice. PreparePanel clears the graph
 * and starts the ListenAudio coroutine. The coroutine reuses the clip that Dissonance is already
 * recording, or starts its own capture, then draws new samples into a render texture every frame.
 * When the audio device or Dissonance's microphone changes, the coroutine ends and queues a
 * refresh of the page. Shutdown undoes whatever the coroutine set up, and runs before each restart
 * and when the component is disabled or destroyed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog {
    public class SettingsMicrophone : PageDlg {
        public Text helpText;
        public RenderTexture soundGraphRenderTexture;
        public Material matGraph;
        public Text helpText2;
        public Text helpText2_1;
        public Button androidPermissionBtn;

        /// <summary>
        /// Width of the scrolling graph, in seconds of audio.
        /// </summary>
        const float SECONDS = 1.5f;

        AudioClip clip;
        bool clip_ready;
        /// <summary>
        /// True only when this class started the capture itself, so Shutdown never ends a recording
        /// that Dissonance owns.
        /// </summary>
        bool clip_must_be_closed;
        /// <summary>
        /// Set from the audio configuration callback and polled by the drawing loop, which stops
        /// when it becomes true.
        /// </summary>
        bool audio_device_changed;
        Coroutine coro_listen;
        System.Collections.IEnumerator ListenAudio() {
            yield return null;
            while (true) {
                // Cleared before each attempt, so the drawing loop only reacts to changes made
                // after the clip was chosen.
                Dissonance.Audio.Capture.Microphone.any_change = false;
                clip = Dissonance.Audio.Capture.Microphone.recordingClip;
                if (clip != null) {
                    // Dissonance's clip exists but has no data yet, so wait a frame and look
                    // again.
                    if (clip.samples <= 0) {
                        yield return null;
                        continue;
                    }
                    Debug.Log("shared audio clip between Dissonance and SettingsMicrophone");
                    clip_must_be_closed = false;
                    break;
                }
                int minFreq, maxFreq;
                Microphone.GetDeviceCaps(null, out minFreq, out maxFreq);
                // When the reported caps are both 0, the device accepts any rate, so 48000 is used
                // as is. Otherwise 48000 is clamped into the supported range.
                int sampleRate = minFreq == 0 && maxFreq == 0 ? 48000 : Mathf.Clamp(48000, minFreq, maxFreq);
                clip = Microphone.Start(null, true,
                    10,       // 10 second buffer
                    sampleRate);
                if (clip != null) {
                    Debug.Log("UnityEngine.Microphone.Start()");
                    clip_must_be_closed = true;
                    break;
                }
                helpText.text = "Failed to start microphone capture";
                // Capture failed, so retry once per second until it works or the coroutine is
                // stopped.
                yield return new WaitForSeconds(1);
            }
            clip_ready = true;
            audio_device_changed = false;
            AudioSettings.OnAudioConfigurationChanged += OnAudioDeviceChanged;
            helpText.text = "Talk; you should hear\nyour own voice.";

            /* delay the sound playback, which is if there is any, by the amount slightly larger than
             * what we see on the screen, because we want zero delay after the screen stops scrolling.
             */
            int start_delay_samples = (int)(1.44f * clip.frequency);
            // Counts down the samples received since capture began, and goes negative once
            // playback has started.
            int start_delay = start_delay_samples; // samples still not heard
            // Counts up without wrapping and is reduced modulo clip.samples only where it is used
            // as a clip position, so pixel positions derived from it grow steadily.
            int readHead = Microphone.GetPosition(null);
            int pixel_width = soundGraphRenderTexture.width;
            int pixel_height = soundGraphRenderTexture.height;

            // For example, at 48000 Hz and a 512-pixel texture this gives 1.5 * 48000 / 512 =
            // 140.625 samples per pixel column.
            float samples_per_pixel = SECONDS * clip.frequency / pixel_width;

            while (true) {
                yield return null;
                if (audio_device_changed || Dissonance.Audio.Capture.Microphone.any_change)
                    break;

                int writeHead = Microphone.GetPosition(null);
                // The microphone write position wraps around the looping clip. With clip.samples
                // 480000, readHead 480500 and writeHead 1500, the result is -479000, and after
                // adding 480000 there are 1000 new samples.
                int num_samples = (writeHead - readHead) % clip.samples;
                if (num_samples < 0)
                    num_samples += clip.samples;
                if (num_samples == 0)   // fast check
                    continue;

                if (start_delay >= 0) {
                    start_delay -= num_samples;
                    // Runs once, on the frame the delay is used up. Playback starts
                    // start_delay_samples behind the writer (69120 samples at 48000 Hz), so what
                    // is heard trails the graph by 1.44 s.
                    if (start_delay < 0) {
                        int time_samples = (writeHead - start_delay_samples) % clip.samples;
                        if (time_samples < 0)
                            time_samples += clip.samples;
                        AudioSource audio_source = GetComponent<AudioSource>();
                        audio_source.clip = clip;
                        audio_source.timeSamples = time_samples;
                        audio_source.Play();
                    }
                }

                var buffer = new float[num_samples];
                clip.GetData(buffer, readHead % clip.samples);

                //to place new rms-values at the right of the graph
                //we need to move texture to left by render
                //so that after reset oldpixel we get at least 1px for left move
                int old_pixel = (int)(readHead / samples_per_pixel);

                //update readHead (buffer read position)
                readHead += num_samples;

                // Pixel indexes come from the running sample count, so fractions of a pixel carry
                // over to the next frame instead of being lost.
                int new_pixel = (int)(readHead / samples_per_pixel);

                //if we have at least one pixel to move
                if (old_pixel < new_pixel) {
                    //if we don't have enough pixels for next buffer
                    if (new_pixel - old_pixel >= pixel_width)
                        old_pixel = new_pixel - pixel_width + 1;
                    //pixels to move-shift
                    int delta = new_pixel - old_pixel;

                    //render moving
                    RenderTexture rt1 = RenderTexture.GetTemporary(pixel_width, pixel_height);
                    // The scroll goes through a temporary texture because the source and
                    // destination areas of the same texture overlap.
                    rt1.Create();
                    Graphics.CopyTexture(soundGraphRenderTexture, 0, 0, 0, 0,
                        pixel_width - delta, pixel_height,
                        rt1, 0, 0, 0, 0);
                    // Puts the saved columns back shifted by delta pixels, which frees columns 0
                    // to delta-1 for the new bars.
                    Graphics.CopyTexture(rt1, 0, 0, 0, 0,
                        pixel_width - delta, pixel_height,
                        soundGraphRenderTexture, 0, 0, delta, 0);
                    RenderTexture.ReleaseTemporary(rt1);

                    int buf_current = 0;
                    var rt = RenderTexture.active;
                    RenderTexture.active = soundGraphRenderTexture;
                    GL.PushMatrix();
                    matGraph.SetPass(0);
                    GL.LoadOrtho();
                    for (int pix = 0; pix < delta; pix++) {
                        float y = 0;
                        // Splits the buffer evenly over the delta columns. For example, 1000
                        // samples over 7 columns end at 142, 285, 428 and so on, up to 1000.
                        int buf_end = (pix + 1) * buffer.Length / delta; // should be equal to buffer.Length after the last iteration
                        for (int i = buf_current; i < buf_end; i++)
                            y = Mathf.Max(y, Mathf.Abs(buffer[i]));
                        buf_current = buf_end;
                        // A square root lifts quiet signals. For example, a peak of 0.25 becomes
                        // 0.5, then 0.245 after scaling, so the bar runs from 0.245 to 0.745
                        // around the middle line.
                        y = Mathf.Sqrt(y);
                        //math for drawing the "bars up/down"
                        y *= 0.49f;
                        float x = (float)pix / pixel_width;
                        GL.Begin(GL.LINES);
                        //black vertical line - this clears the previous data from that pixel
                        GL.Color(Color.black);
                        GL.Vertex(new Vector3(x, 0));
                        GL.Vertex(new Vector3(x, 1));
                        //red vertical line - up/down depending on volume
                        GL.Color(new Color(1, 0.1f, 0));
                        GL.Vertex3(x, 0.49f - y, 0);
                        GL.Vertex3(x, 0.5f + y, 0);
                        GL.End();
                    }
                    GL.PopMatrix();
                    RenderTexture.active = rt;
                }
            }

            // Reached only after a device change. The page is refreshed outside the coroutine.
            SceneLoader.OneShotEvent(SettingsDialog.RefreshPage<SettingsMicrophone>);
        }

        /// <summary>
        /// Safe to call repeatedly, because each step checks its own flag and then clears it.
        /// </summary>
        void Shutdown() {
            // If Dissonance has flagged a microphone change, the capture is not ended here.
            if (!Dissonance.Audio.Capture.Microphone.any_change && clip_must_be_closed) {
                clip_must_be_closed = false;
                Microphone.End(null);
                Debug.Log("UnityEngine.Microphone.End()");
            }
            if (clip_ready) {
                AudioSettings.OnAudioConfigurationChanged -= OnAudioDeviceChanged;
                GetComponent<AudioSource>().Stop();
                clip = null;
                clip_ready = false;
            }
            if (coro_listen != null) {
                StopCoroutine(coro_listen);
                coro_listen = null;
            }
        }

        public override void PreparePanel() {
            // Stops any earlier coroutine and capture before starting a new one, so the device is
            // never opened twice and the callback is never subscribed twice.
            Shutdown();
            helpText.text = "Loading...";
            RenderTexture old_active = RenderTexture.active;
            RenderTexture.active = soundGraphRenderTexture;
            // Blanks the graph so old data is not shown while the coroutine waits for a clip. The
            // previously active render texture is restored afterwards.
            GL.Clear(false, true, Color.black);
            RenderTexture.active = old_active;
            coro_listen = StartCoroutine(ListenAudio());
        }


        public static bool AudioPermission => true;
        public void AskForAndroidPermission() { }

        private void OnDisable() {
            Shutdown();
        }

        void OnDestroy() {
            Shutdown();
        }

        void OnAudioDeviceChanged(bool deviceWasChanged) {
            // The flag is only ever set here. It is cleared when the next capture starts.
            audio_device_changed |= deviceWasChanged;
        }
    }
}
