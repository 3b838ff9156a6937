using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BaroqueUI;
using TMPro;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// The frame of the camera tool (on T_Photo's imageFramePrefab, an overlay drawn each frame):
    /// its camera sees what the photo will show, from the frame itself (handheld) or from a pose
    /// in the world (on the headset, or a camera fixed in the model or in the room). A photo is
    /// rendered at the photo resolution and written as a PNG file in the data folder's "Photos".
    /// A video follows one controller's camera with a GlobalCameraFollowsPosition, writing a PNG
    /// image per frame at the video frame rate in a folder of the data folder's "Videos", and its
    /// sound (VideoSound) beside them unless the settings say "no audio".
    /// </summary>
    public class PhotoImageFrame : MonoBehaviour
    {
        public Camera photoCamera;
        public TextMeshPro label;
        public GameObject frameVisual;      // what is hidden when frames are hidden

        const float HIDE_SECONDS = 0.5f;

        /// <summary>The recording in progress, or null.</summary>
        public static GameObject video_recording;
        /// <summary>Set when a camera drag ends: the frame drawn next is hidden once.</summary>
        public static bool hack_dont_show_up_next_frame;

        static float hide_frames_until;
        static bool skip_next_frame;

        int hidden_in_frame = -1;
        bool has_global_position;
        Vector3 global_position;
        Quaternion global_rotation;

        public static string PhotoFolder => Folder("Photos");
        public static string VideoFolder => Folder("Videos");

        static string Folder(string name)
        {
            string dir = Path.Combine(Application.persistentDataPath, name);
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }    // writing there fails, and says so
            return dir;
        }

        public void SetActiveText(Controller controller, T_Photo.Mode mode, T_Photo.TextOverride text_override)
        {
            string text;
            switch (text_override)
            {
                case T_Photo.TextOverride.PictureFolder: text = "saved in\n" + PhotoFolder; break;
                case T_Photo.TextOverride.VideoFolder: text = "video saved in\n" + VideoFolder; break;
                case T_Photo.TextOverride.Recording: text = "● recording"; break;
                case T_Photo.TextOverride.RecError: text = "recording error"; break;
                case T_Photo.TextOverride.PhotoError: text = "the photo could not be saved"; break;
                default:
                    if ((mode & T_Photo.Mode.Video) == 0)
                        text = "photo";
                    else if (video_recording == null)
                        text = "video";
                    else
                        text = video_recording.GetComponent<GlobalCameraFollowsPosition>().follow_ctrl == controller
                                   ? "● recording" : "video (recording elsewhere)";
                    break;
            }
            label.text = text;
        }

        /// <summary>The camera is the frame itself.</summary>
        public void ClearLocalPositionOfCamera()
        {
            has_global_position = false;
            photoCamera.transform.localPosition = Vector3.zero;
            photoCamera.transform.localRotation = Quaternion.identity;
        }

        /// <summary>The camera is at this world pose, away from the frame.</summary>
        public void SetGlobalPositionOfCamera(Vector3 position, Quaternion rotation)
        {
            has_global_position = true;
            global_position = position;
            global_rotation = rotation;
            photoCamera.transform.SetPositionAndRotation(position, rotation);
        }

        /// <summary>Hides this frame, once, if a camera drag just ended.</summary>
        public void HackHideFrame()
        {
            if (!hack_dont_show_up_next_frame)
                return;
            hack_dont_show_up_next_frame = false;
            hidden_in_frame = Time.frameCount;
            frameVisual.SetActive(false);
        }

        /// <summary>Hides the frames for a moment (e.g. while a menu opens in front of them).</summary>
        public static void HideImageFramesTemporarily()
        {
            hide_frames_until = Time.realtimeSinceStartup + HIDE_SECONDS;
        }

        /// <summary>The video does not record the next frame (the model is jumping).</summary>
        public static void SkipNextFrame()
        {
            skip_next_frame = true;
        }

        void LateUpdate()
        {
            frameVisual.SetActive(Time.realtimeSinceStartup >= hide_frames_until && hidden_in_frame != Time.frameCount);
            if (has_global_position)
                photoCamera.transform.SetPositionAndRotation(global_position, global_rotation);
        }

        /// <summary>
        /// Renders the photo and writes it; false if it could not be written. from_world: taken
        /// from the headset, so the frames (held in front of it) are left out.
        /// </summary>
        public bool TakePhoto(bool from_world)
        {
            var res = T_Photo.GetImageResolutionSettings(video: false);
            string path = Path.Combine(PhotoFolder, "Photo " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-fff") + ".png");
            var hidden = new List<GameObject>();
            if (from_world)
                foreach (var frame in FindObjectsOfType<PhotoImageFrame>())
                    if (frame.frameVisual.activeSelf)
                    {
                        frame.frameVisual.SetActive(false);
                        hidden.Add(frame.frameVisual);
                    }
            try
            {
                return Capture(photoCamera, res.width, res.height, path);
            }
            finally
            {
                foreach (var go in hidden)
                    go.SetActive(true);
            }
        }

        public void StartVideoRecording(Controller controller, T_Photo.Mode mode)
        {
            StopVideoRecording();
            var res = T_Photo.GetImageResolutionSettings(video: true);
            string folder = Path.Combine(VideoFolder, "Video " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("Video folder " + folder + ": " + e.Message);
                T_Photo.VideoRecordingDone(got_error: true);
                return;
            }
            video_recording = new GameObject("Video Recording");
            var cam = video_recording.AddComponent<Camera>();
            cam.enabled = false;        // renders only when a frame is captured
            cam.fieldOfView = photoCamera.fieldOfView;
            var follow = video_recording.AddComponent<GlobalCameraFollowsPosition>();
            follow.follow_ctrl = controller;
            follow.mode = mode;
            follow.resolution = res;
            follow.folder = folder;
            if (res.no_audio != 2)
            {
                follow.sound = FindObjectOfType<AudioListener>().gameObject.AddComponent<VideoSound>();
                follow.sound.folder = folder;
                follow.sound.separate = res.no_audio == 1;
            }
        }

        public static void StopVideoRecording()
        {
            StopVideoRecording(got_error: false);
        }

        static void StopVideoRecording(bool got_error)
        {
            if (video_recording == null)
                return;
            video_recording.DestroyGameObject();
            video_recording = null;
            T_Photo.VideoRecordingDone(got_error);
        }

        public static List<PopupMenuItem> StopVideoMenuCommands()
        {
            return new List<PopupMenuItem>
            {
                new PopupMenuItem("stop video recording", () => StopVideoRecording(), "Stop the video being recorded\nand keep what was recorded"),
            };
        }

        /// <summary>Renders 'camera' at width x height and writes the image as a PNG file.</summary>
        static bool Capture(Camera camera, int width, int height, string path)
        {
            var rt = RenderTexture.GetTemporary(width, height, 24);
            var previous_target = camera.targetTexture;
            var previous_active = RenderTexture.active;
            var texture = new Texture2D(width, height);
            try
            {
                camera.aspect = (float)width / height;
                camera.targetTexture = rt;
                camera.Render();
                RenderTexture.active = rt;
                texture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                texture.Apply();
                File.WriteAllBytes(path, texture.EncodeToPNG());
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("Image " + path + " not written: " + e.Message);
                return false;
            }
            finally
            {
                camera.targetTexture = previous_target;
                RenderTexture.active = previous_active;
                RenderTexture.ReleaseTemporary(rt);
                texture.DestroyTexture();
            }
        }

        /// <summary>
        /// The recording camera: it follows the camera of 'follow_ctrl' as T_Photo keeps it (in
        /// the hand, on the headset, or fixed), smoothing the jumps of walking (the model moves
        /// by steps, T_Teleport.GetPositionDelay), and captures a frame every 1/framerate s.
        /// </summary>
        public class GlobalCameraFollowsPosition : MonoBehaviour
        {
            public Controller follow_ctrl;
            internal T_Photo.Mode mode;
            internal T_Photo.ImageResolutionSettings resolution;
            internal string folder;
            internal VideoSound sound;

            Camera cam;
            float next_capture;
            int frame_number;

            void Start()
            {
                cam = GetComponent<Camera>();
                next_capture = Time.time;
            }

            void LateUpdate()
            {
                if (follow_ctrl == null)
                {
                    StopVideoRecording(got_error: false);
                    return;
                }
                T_Photo.FetchSavedPosition(follow_ctrl, out Vector3d position, out Quaternion rotation, active_camera: mode);
                var model = SceneLoader.Get<Model>().transform;
                transform.SetPositionAndRotation(model.TransformPoint((Vector3)position) + T_Teleport.GetPositionDelay(),
                                                 model.rotation * rotation);

                if (Time.time < next_capture)
                    return;
                next_capture += 1f / Mathf.Max(1, resolution.framerate);
                if (skip_next_frame)
                {
                    skip_next_frame = false;
                    return;
                }
                string path = Path.Combine(folder, string.Format("frame {0:D6}.png", ++frame_number));
                if (!Capture(cam, resolution.width, resolution.height, path))
                    StopVideoRecording(got_error: true);
            }

            void OnDestroy()
            {
                if (sound != null)
                    Destroy(sound);
            }
        }

        /// <summary>
        /// The sound of a video, on the audio listener's object: the microphone (through
        /// AudioMicrophoneCapture) and what the listener hears (OnAudioFilterRead). When the
        /// recording ends it is written beside the frames, 16-bit at the output rate: "audio.wav"
        /// with both mixed, or separately "microphone.wav" (mono) and "played.wav".
        /// </summary>
        public class VideoSound : MonoBehaviour
        {
            internal string folder;
            internal bool separate;
            AudioMicrophoneCapture mic;
            readonly List<float> mic_samples = new List<float>(), played = new List<float>();
            int mic_rate = AudioSettings.outputSampleRate, channels = 2;

            void Start()
            {
                mic = new AudioMicrophoneCapture();
                mic.OnReceiveData = (buffer, rate) => { mic_rate = rate; mic_samples.AddRange(buffer); };
                mic.StartCapture();
            }

            void Update()
            {
                mic.UpdateSubscribers();
            }

            void OnAudioFilterRead(float[] data, int channels)   // on the audio thread
            {
                lock (played)
                {
                    this.channels = channels;
                    played.AddRange(data);
                }
            }

            void OnDestroy()
            {
                mic?.StopCapture();
                int rate = AudioSettings.outputSampleRate;
                var voice = new float[(long)mic_samples.Count * rate / mic_rate];
                for (int i = 0; i < voice.Length; i++)
                    voice[i] = mic_samples[(int)((long)i * mic_rate / rate)];
                float[] heard;
                lock (played)
                    heard = played.ToArray();
                if (separate)
                {
                    WriteWav(Path.Combine(folder, "microphone.wav"), voice, 1, rate);
                    WriteWav(Path.Combine(folder, "played.wav"), heard, channels, rate);
                    return;
                }
                var both = new float[Math.Max(heard.Length, voice.Length * channels)];
                for (int i = 0; i < both.Length; i++)
                    both[i] = (i < heard.Length ? heard[i] : 0f) + (i / channels < voice.Length ? voice[i / channels] : 0f);
                WriteWav(Path.Combine(folder, "audio.wav"), both, channels, rate);
            }
        }

        /// <summary>Interleaved samples, -1 to 1, as a 16-bit PCM WAV file.</summary>
        static void WriteWav(string path, float[] data, int channels, int rate)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data.Length * 2);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)channels);
                w.Write(rate); w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length * 2);
                foreach (var x in data)
                    w.Write((short)(Mathf.Clamp(x, -1f, 1f) * 32767));
            }
        }
    }
}
