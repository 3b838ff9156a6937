/*
 * Camera tool for photos and video. It shows an image frame at the controller and places the
 * capturing camera in the hand, on the headset, fixed in the model or fixed in player space,
 * depending on a shared mode. HandleHover builds the overlays each frame through
 * AddImageFrameOverlay, and a trigger press takes a picture or starts or stops a recording. Camera
 * poses are kept per controller by SavePosition and read back by FetchSavedPosition, which keeps a
 * model-space copy and a world-space copy in step with the current model transform. The mode, the
 * status text and the resolution settings are static, so every instance shares them, and the popup
 * menus built here set them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaroqueUI;
using UnityEngine;

namespace VRSketch4 {
    public class T_Photo : ToolBase {
        public O_Pointer cameraIconPrefab;
        public O_Pointer imageFramePrefab;


        /// <summary>
        /// Combination of Mode flags. Only the delegates made by ModeMenuItem assign it, and each
        /// one replaces just the bits under its own mask.
        /// </summary>
        static Mode mode;
        /// <summary>
        /// Status text shown on the frame. It is cleared on a tool box click, a trigger press or a
        /// mode change, and set after a photo or a finished recording.
        /// </summary>
        static TextOverride text_override;
        /// <summary>
        /// Per-controller records, reached through controller.GetAdditionalData(ref
        /// saved_positions).
        /// </summary>
        static SavedPos[] saved_positions;

        /// <summary>
        /// Camera pose for one controller, stored both in model space and in world space.
        /// last_from_world picks which copy FetchSavedPosition treats as authoritative, and the
        /// other copy is recomputed from it on each fetch. When saved is false, the next fetch
        /// first captures a fresh pose from the controller.
        /// </summary>
        class SavedPos {
            internal bool saved;
            internal bool last_from_world;
            internal Vector3 model_position;
            internal Quaternion model_rotation;
            internal Vector3 world_position;
            internal Quaternion world_rotation;
        }

        public override (bool, bool) EditToolMode() {
            return (false, false);
        }

        /// <summary>
        /// A toolbox button click clears any status text left over from the previous photo or
        /// recording.
        /// </summary>
        public override void HandleClickToolBoxButton() {
            text_override = TextOverride.None;
        }

        /// <summary>
        /// Stores the current head pose converted into model space, so the camera rides on the
        /// headset. The head transform is returned for callers that also need its world pose.
        /// </summary>
        static Transform SavePositionOnHeadset(BaroqueUI.Controller controller) {
            var head = Baroque.GetHeadTransform();
            SavePosition(controller, model.transform.InverseTransformPoint(head.position),
                         Quaternion.Inverse(model.transform.rotation) * head.rotation);
            return head;
        }

        /// <summary>
        /// Places the frame overlay at the given pose and decides where the capturing camera sits.
        /// Without Mode.Fixed, the camera follows the hand (frame pose saved in model space) or the
        /// head (pose saved and also set in world space), and the saved pose is refreshed on every
        /// call. With Mode.Fixed, the previously saved pose is fetched and a draggable camera icon
        /// is drawn there. highlight_material is only passed on to that icon.
        /// </summary>
        internal PhotoImageFrame AddImageFrameOverlay(BaroqueUI.Controller controller, Vector3d position, Quaternion rotation,
                                                      Material highlight_material=null) {
            var pointer = OverlayPointer(position, rotation, imageFramePrefab, O_Pointer.EMirror.None);
            var img = pointer.GetComponent<PhotoImageFrame>();
            img.SetActiveText(controller, mode, text_override);
            if ((mode & Mode.Fixed) == 0) {
                if ((mode & Mode.WorldSpace) == 0) {
                    SavePosition(controller, position, rotation);
                    img.ClearLocalPositionOfCamera();
                }
                else {
                    var head = SavePositionOnHeadset(controller);
                    img.SetGlobalPositionOfCamera(head.position, head.rotation);
                }
            }
            else {
                // Becomes true when the running recording follows this very controller. The camera
                // icon is still drawn, but its indicator child is hidden.
                bool getting_value = false;

                // can't change the global camera position/rotation if a video is being recorded
                // (it would be ignored at best)
                if (PhotoImageFrame.video_recording != null) {
                    var follow = PhotoImageFrame.video_recording.GetComponent<PhotoImageFrame.GlobalCameraFollowsPosition>();
                    if (follow.follow_ctrl == controller)
                        getting_value = true;
                    else if ((mode & Mode.Video) != 0)
                        return img;   // while recording, if another dude appears, ignore him
                }

                // Fixed together with WorldSpace is "fixed in player space": the stored world pose
                // wins, so the camera stays at the same real-world spot while the model moves.
                // With Fixed alone, the model-space pose wins and the camera moves with the model.
                bool from_world = (mode & Mode.WorldSpace) != 0;
                FetchSavedPosition(controller, out position, out rotation, from_world: from_world);

                var pointer_camera = OverlayPointer(position, rotation, cameraIconPrefab, O_Pointer.EMirror.None);
                var dragcamera = pointer_camera.GetComponent<PhotoDragCamera>();
                dragcamera.SetInitialControllerAndHighlight(controller, highlight_material);

                // if is is controlling the global camera from the position of a dude
                // holding his own camera, then hide the indicator
                pointer_camera.transform.GetChild(0).gameObject.SetActive(!getting_value);

                // The fetched pose is in model space, so it is converted to world space before
                // being given to the global camera.
                img.SetGlobalPositionOfCamera(model.transform.TransformPoint(position),
                                              model.transform.rotation * rotation);
            }
            return img;
        }

        /// <summary>
        /// The frame sits 0.09 above the controller and its visible frame is hidden with
        /// HackHideFrame. A press either takes a photo or starts or stops recording, depending on
        /// the Video bit. Returns false on every path.
        /// </summary>
        protected override bool HandleHover(BaroqueUI.Controller controller) {
            FetchCurrentImageFrameLocation(controller, out var position, out var rotation);

            var img = AddImageFrameOverlay(controller, position, rotation);
            img.HackHideFrame();

            CustomHint(controller, (mode & Mode.Video) == 0 ? "take picture" :
                       PhotoImageFrame.video_recording == null ? "start video recording" : "stop video recording");

            if (PressDown(controller)) {
                text_override = TextOverride.None;
                if ((mode & Mode.Video) != 0) {
                    if (PhotoImageFrame.video_recording == null)
                        img.StartVideoRecording(controller, mode);
                    else
                        PhotoImageFrame.StopVideoRecording();
                }
                else {
                    // Only the "on headset" placement (WorldSpace without Fixed) photographs from
                    // the world pose. For example, Fixed|WorldSpace masks to 6, which does not
                    // equal WorldSpace (4).
                    bool photo_from_world = ((mode & (Mode.Fixed | Mode.WorldSpace)) == Mode.WorldSpace);
                    if (img.TakePhoto(from_world: photo_from_world))
                        text_override = TextOverride.PictureFolder;
                    else
                        text_override = TextOverride.PhotoError;
                }
            }
            return false;
        }

        /// <summary>
        /// The frame pose is the controller rotation, plus the controller position moved by 0.09
        /// through ShiftUpwards along that rotation. The same pose seeds a camera position that was
        /// never saved.
        /// </summary>
        static void FetchCurrentImageFrameLocation(BaroqueUI.Controller controller,
                                                   out Vector3d position, out Quaternion rotation) {
            rotation = GetRot(controller);
            position = ShiftUpwards(GetPos(controller), rotation, 0.09f);
        }

        /// <summary>
        /// Takes a model-space pose and fills both copies, computing the world copy through the
        /// current Model transform, then marks the record saved. last_from_world is left unchanged.
        /// </summary>
        internal static void SavePosition(BaroqueUI.Controller controller, Vector3d position, Quaternion rotation) {
            var pos = controller.GetAdditionalData(ref saved_positions);
            Vector3 p = position;
            pos.model_position = p;
            pos.model_rotation = rotation;
            var trans = SceneLoader.Get<Model>().transform;
            pos.world_position = trans.TransformPoint(p);
            pos.world_rotation = trans.rotation * rotation;
            pos.saved = true;
        }

        /// <summary>
        /// Returns the saved camera pose in model space. When active_camera is given without
        /// Mode.Fixed, the record is refreshed first: headset mode stores the head pose, and
        /// handheld mode discards the record so that the current frame location is stored instead.
        /// When from_world is given, it becomes the lasting choice of authoritative copy.
        /// </summary>
        internal static void FetchSavedPosition(BaroqueUI.Controller controller,
                                                out Vector3d position, out Quaternion rotation,
                                                bool? from_world = null, Mode? active_camera = null) {
            var pos = controller.GetAdditionalData(ref saved_positions);

            if (active_camera != null && (active_camera & Mode.Fixed) == 0) {
                if ((active_camera & Mode.WorldSpace) == Mode.WorldSpace)
                    SavePositionOnHeadset(controller);
                else
                    pos.saved = false;
            }

            if (!pos.saved) {
                FetchCurrentImageFrameLocation(controller, out var p, out var r);
                SavePosition(controller, p, r);
            }
            if (from_world != null)
                pos.last_from_world = from_world.Value;

            var trans = SceneLoader.Get<Model>().transform;
            // The world copy wins and the model-space pose is recomputed. For a model translated
            // by +1 m along x since saving, the returned model position is 1 m lower in x, so the
            // camera stays put in the world.
            if (pos.last_from_world) {
                var p = trans.InverseTransformPoint(pos.world_position);
                position = p;
                rotation = Quaternion.Inverse(trans.rotation) * pos.world_rotation;
                pos.model_position = p;
                pos.model_rotation = rotation;
            }
            else {
                var p = pos.model_position;
                position = p;
                rotation = pos.model_rotation;
                pos.world_position = trans.TransformPoint(p);
                pos.world_rotation = trans.rotation * rotation;
            }
        }

        /// <summary>
        /// Called when a recording finishes; picks the error text or the video-folder text.
        /// </summary>
        internal static void VideoRecordingDone(bool got_error) {
            text_override = got_error ? TextOverride.RecError : TextOverride.VideoFolder;
        }

        /// <summary>
        /// Capture settings for photos or videos. Only width and height are persisted for photos,
        /// while all five fields are persisted for videos.
        /// </summary>
        public struct ImageResolutionSettings {
            public int width, height;
            public int framerate;
            public int compression_level;  // 1 (fast) or 2 (size at the expense of cpu)
            public int no_audio;           // 0, 1 or 2

            /// <summary>
            /// Returns a copy with the given height and a 16:9 width rounded down to an even
            /// number. 720 gives 1280, and 480 gives 852 (853.3 / 2 = 426.6, truncated to 426,
            /// times 2). Non-positive fps and compr, and a negative noaudio, keep this instance's
            /// values; noaudio defaults to -1 because 0 is a valid choice.
            /// </summary>
            public ImageResolutionSettings WithHeight(int height, int fps=0, int compr=0, int noaudio=-1) {
                return new ImageResolutionSettings {
                    width = (int)(height * 16 / 9f / 2f) * 2,
                    height = height,
                    framerate = (fps > 0 ? fps : framerate),
                    compression_level = (compr > 0 ? compr : compression_level),
                    no_audio = (noaudio >= 0 ? noaudio : no_audio),
                };
            }
        }
        /// <summary>
        /// Cached settings; a width of 0 means they are not loaded yet.
        /// </summary>
        static ImageResolutionSettings _photo_resolution;
        static ImageResolutionSettings _video_resolution;

        /// <summary>
        /// Loads lazily from a registry string of space-separated integers: width, height, fps,
        /// compression, no_audio. Missing or unparsable words leave 0, which is then replaced by
        /// defaults: 1920x1080 for photos or 1280x720 for videos if either size is non-positive, 24
        /// FPS, and compression level 1. no_audio has no default, so it stays 0 (record audio).
        /// Because width is non-zero afterwards, the registry is read once per kind.
        /// </summary>
        public static ImageResolutionSettings GetImageResolutionSettings(bool video) {
            var qual = video ? _video_resolution : _photo_resolution;
            if (qual.width == 0) {
                string line = MessageBox.ReadRegistry(video ? "unity_quality_video" : "unity_quality_photo", "");
                var words = line.Split();
                if (words.Length > 0) Int32.TryParse(words[0], out qual.width);
                if (words.Length > 1) Int32.TryParse(words[1], out qual.height);
                if (words.Length > 2) Int32.TryParse(words[2], out qual.framerate);
                if (words.Length > 3) Int32.TryParse(words[3], out qual.compression_level);
                if (words.Length > 4) Int32.TryParse(words[4], out qual.no_audio);

                if (qual.width <= 0 || qual.height <= 0) {
                    qual.width = video ? 1280 : 1920;
                    qual.height = video ? 720 : 1080;
                }
                if (qual.framerate <= 0) qual.framerate = 24;
                if (qual.compression_level <= 0) qual.compression_level = 1;
                if (video)
                    _video_resolution = qual;
                else
                    _photo_resolution = qual;
            }
            return qual;
        }

        /// <summary>
        /// Updates the cache and writes the registry. The photo line holds only width and height,
        /// so the photo framerate, compression and audio fall back to defaults whenever they are
        /// next read from the registry.
        /// </summary>
        public static void StoreImageResolutionSettings(bool video, ImageResolutionSettings qual) {
            if (video) {
                _video_resolution = qual;
                string line = string.Format("{0} {1} {2} {3} {4}", qual.width, qual.height, qual.framerate,
                                            qual.compression_level, qual.no_audio);
                MessageBox.WriteRegistry("unity_quality_video", line);
            }
            else {
                _photo_resolution = qual;
                string line = string.Format("{0} {1}", qual.width, qual.height);
                MessageBox.WriteRegistry("unity_quality_photo", line);
            }
        }

        /// <summary>
        /// Builds one popup with a photo section (height only) and a video section (height, FPS,
        /// compression, audio). Each choice is stored immediately, starting from qual as read when
        /// the menu was built, so picking an FPS keeps the height that this same menu showed.
        /// </summary>
        static void ConfigureResolutionSettings(BaroqueUI.Controller controller) {
            var items = new List<PopupMenuItem>();
            for (int is_video = 0; is_video < 2; is_video++) {
                bool video = (is_video == 1);
                var qual = GetImageResolutionSettings(video);
                string origin = (video ? "videos: " : "photos: ");
                // Heights offered for each kind. A checkmark appears only when the current height
                // is one of them.
                int[] nlines = video ? new[] { 2160, 1440, 1080, 720, 480, 360, 240 } :
                                       new[] { 2880, 2160, 1440, 1080,  720, 480, 360 };
                items.Add(new PopupMenuItem(video ? "video" : "photo", PopupMenuItem.ECheckbox.Centered));
                items.Add(new PopupMenuItem(nlines.Select(nline => WithCheckmark(nline == qual.height, string.Format("{0}p", nline))).ToArray(),
                                            (int idx) => StoreImageResolutionSettings(video, qual.WithHeight(nlines[idx])),
                                            origin + "height (line count)"));
                if (!video) {
                    items.Add(PopupMenuItem.separator);
                }
                else {
                    int[] framerates = new[] { 1, 4, 10, 24, 30, 40 };
                    items.Add(new PopupMenuItem(framerates.Select(nrate => WithCheckmark(qual.framerate == nrate, nrate + " FPS")).ToArray(),
                                               (int idx) => {
                                                   var fps = framerates[idx];
                                                   StoreImageResolutionSettings(video, qual.WithHeight(qual.height, fps));
                                               },
                                               origin + "frames per second"));
                    items.Add(new PopupMenuItem(new[] { WithCheckmark(qual.compression_level == 1, "best speed"),
                                     WithCheckmark(qual.compression_level == 2, "best compression") }, (int idx) => {
                        // Menu index 0 or 1 maps to compression level 1 (speed) or 2 (size).
                        int compr = idx + 1;
                        StoreImageResolutionSettings(video, qual.WithHeight(qual.height, compr: compr));
                    },
                              (origin + "size of the created file.\nShould not affect quality; 'best speed' makes\n" +
                               "larger files but is needed if you pick a\nhigh resolution and/or high FPS.")));
                    items.Add(new PopupMenuItem(new[] { WithCheckmark(qual.no_audio == 0, "record audio"),
                                      WithCheckmark(qual.no_audio == 1, "separate .wav files"),
                                      WithCheckmark(qual.no_audio == 2, "no audio") }, (int idx) => {
                        // The menu index is the no_audio value itself: 0 records audio, 1 writes
                        // separate files, 2 records none.
                        StoreImageResolutionSettings(video, qual.WithHeight(qual.height, noaudio: idx));
                    }, (origin + "whether to record audio or not.\nThe 'separate .wav files' option\n" +
                        "makes an audio-less video file\nplus two extra files: one from\n" +
                        "your microphone and one from\nwhat was played to you (e.g.\ncollaborator voices).")));
                }
            }
            Dialog.PopupMenu.ShowPopup(controller, items);
        }

        internal static string WithCheckmark(bool sel, string text) {
            if (sel)
                text = "✓" + text;
            return text;
        }

        /// <summary>
        /// Shows a bullet when the bits of mode under mask equal expected_mode. A click replaces
        /// only those bits, so choosing a placement keeps the photo/video bit, and vice versa.
        /// Disabled items get no action and do not reset the status text.
        /// </summary>
        internal static PopupMenuItem ModeMenuItem(string description, Mode mask, Mode expected_mode, string hint, bool enabled) {
            return new PopupMenuItem(
                        description, PopupMenuItem.BulletIf((mode & mask) == expected_mode),
                        !enabled ? null : delegate {
                            mode = (mode & ~mask) | expected_mode;
                            text_override = TextOverride.None;
                        }, hint);
        }

        /// <summary>
        /// The four placements cover every combination of Fixed and WorldSpace. The photo/video
        /// switch and the quality settings lose their actions while a recording runs. Image frames
        /// are hidden temporarily while the menu is built.
        /// </summary>
        public static List<PopupMenuItem> CommonMenuCommands(BaroqueUI.Controller ctrl) {
            PhotoImageFrame.HideImageFramesTemporarily();
            bool enabled = (PhotoImageFrame.video_recording == null);
            var items = new List<PopupMenuItem>();
            items.Add(ModeMenuItem("handheld", Mode.Fixed | Mode.WorldSpace, 0,
                          "Camera is held in your hand", true));
            items.Add(ModeMenuItem("on headset", Mode.Fixed | Mode.WorldSpace, Mode.WorldSpace,
                          "Camera is fixed on your headset", true));
            items.Add(ModeMenuItem("fixed in model", Mode.Fixed | Mode.WorldSpace, Mode.Fixed,
                          "Camera is fixed in the model\n(if you teleport away, it will remain behind)", true));
            items.Add(ModeMenuItem("fixed in player space", Mode.Fixed | Mode.WorldSpace, Mode.Fixed | Mode.WorldSpace,
                          "Camera is at a fixed real world position", true));
            items.Add(PopupMenuItem.separator);
            items.Add(ModeMenuItem("photo", Mode.Video, 0, null, enabled));
            items.Add(ModeMenuItem("video", Mode.Video, Mode.Video, null, enabled));
            items.Add(new PopupMenuItem("quality settings    ▶", !enabled ? null :
                                 () => ConfigureResolutionSettings(ctrl)));
            return items;
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl) {
            var items = CommonMenuCommands(ctrl);
            items.Add(PopupMenuItem.separator);

            // The pose is read when the menu opens, so "bring camera here" moves the fixed camera
            // to where the controller was at that moment, not where it is on click.
            Vector3d position = GetPos(ctrl);
            Quaternion rotation = GetRot(ctrl);
            // Active only in the two fixed placements, since the other placements re-save the pose
            // on every hover anyway.
            items.Add(new PopupMenuItem("bring camera here", PopupMenuItem.ActionIf((mode & Mode.Fixed) != 0,
                                                                                () => SavePosition(ctrl, position, rotation))));
            return items;
        }

        /// <summary>
        /// Bit flags: Video chooses recording over photos, and Fixed with WorldSpace chooses among
        /// the four camera placements.
        /// </summary>
        [Flags]
        public enum Mode {
            Video = 1,
            Fixed = 2,
            WorldSpace = 4,
        }

        public enum TextOverride {
            None = 0,
            PictureFolder = 1,
            VideoFolder = 2,
            Recording = 3,
            RecError = 4,
            PhotoError = 5,
        }
    }

}
