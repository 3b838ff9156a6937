/*
 * Implements a VR note tool that draws freehand or straight note lines with a controller, or
 * erases segments of existing lines when the chosen color is Color.clear. During hover, each
 * controller's touchpad picks a color from the palette, and a pointer is drawn either at the
 * controller or, in laser mode, on the plane of a face the laser hits. A press (or the stylus
 * button) creates a recorder chosen by cloud mode and color. Each drag feeds it positions, and
 * accept or cancel then finishes or discards it. Finished strokes and erasures become KSetNote
 * messages followed by a prebuilt apply message and are sent through NetworkConn. Laser mode
 * (cached from the registry) and the straight-line flag are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BaroqueUI;
using GalleryRender;
using SmoothCurveNamespace;
using Timed = BaroqueUI.Timed;
using VRSketchCloud;
using VRSketch4.Dialog;

namespace VRSketch4
{
    public class T_Note : ToolBase
    {
        /// <summary>
        /// Palette chosen by touchpad angle in TrackPoint; it must be non-empty, because the index
        /// is taken modulo its length. An entry equal to Color.clear selects erasing.
        /// </summary>
        public Color[] allColors;
        public Material baseMat;
        public O_Pointer eraseNotePointer;
        public O_Pointer straightLinePointer;

        /// <summary>
        /// Minimum distance between committed points in NoteRecorder.FixedUpdate, compared after
        /// scaling by the model root's lossyScale.y.
        /// </summary>
        public float recordIntervalDistance = .0005f;

        /// <summary>
        /// Per-controller color state, fetched through GetAdditionalData, so each hand keeps its
        /// own color and touchpad gesture.
        /// </summary>
        class ColorChoice
        {
            public Color color = Color.red;
            public Color saved_color;
            public bool change_color;      // Set when the touchpad is being dragged to the new color.
            public Timed.Time releasing;   // Like change_color, but there's a delay (to allow flicking).
            public bool touchpad_was_touched;
            /// <summary>
            /// Restores the color saved when the drag began. Resetting releasing to 0 re-arms the
            /// 0.25 s delay for the next touch.
            /// </summary>
            public void Cancel()
            {
                if (change_color)
                {
                    color = saved_color;
                    change_color = false;
                }
                releasing.seconds = 0;
            }
        }
        ColorChoice[] color_choices;
        INoteRecorder recorder;
        MaterialCache mcache;

        bool tracking_stylus;

        /// <summary>
        /// Static, so all instances share it. ToolMenuCommands forces it off while a cloud model is
        /// viewed.
        /// </summary>
        static bool draw_straight_line;

        /// <summary>
        /// Null until first read, after which the registry is no longer consulted.
        /// </summary>
        static bool? _laser_mode;
        static bool GetLaserMode()
        {
            if (!_laser_mode.HasValue)
            {
                // A missing or non-numeric value parses as 0. Only a positive integer turns laser
                // mode on, e.g. "2" gives true and "-1" gives false.
                string value = MessageBox.ReadRegistry("unity_note_laser", "");
                int n;
                if (!Int32.TryParse(value, out n))
                    n = 0;
                _laser_mode = n > 0;
            }
            return _laser_mode.Value;
        }
        static void SetLaserMode(bool value)
        {
            _laser_mode = value;
            // Writes "1" or "0", so GetLaserMode reads back the same state next session.
            MessageBox.WriteRegistry("unity_note_laser", value ? "1" : "0");
        }

        /// <summary>
        /// Built once in InitializeTool and appended as the last message of every draw or erase
        /// operation.
        /// </summary>
        KApplyGeometry apply_draw_note, apply_erase_note;

        /// <summary>
        /// Applies the same rollback as ColorChoice.Cancel to every controller's choice.
        /// </summary>
        public override void HandleClickToolBoxButton()
        {
            // Called when the user clicks this tool by pressing the touchpad (in the middle, not on an edge)
            if (color_choices != null)
            {
                foreach (ColorChoice cc in color_choices)
                {
                    if (cc.change_color)
                    {
                        cc.color = cc.saved_color;
                        cc.change_color = false;
                    }
                    cc.releasing.seconds = 0;
                }
            }
        }

        /// <summary>
        /// Updates cc.color from the touchpad position. A grip press aborts the change. On the
        /// frame a touch lifts, any change ends. A fresh touch waits 0.25 s, so a quick flick does
        /// not pick a color.
        /// </summary>
        void TrackPoint(Controller ctrl, ColorChoice cc)
        {
            if (ctrl.gripPressed)
            {
                cc.Cancel();
                return;
            }
            bool current_touched = ctrl.touchpadTouched;
            // Includes the frame on which the touch was just lifted, so that frame still ends the
            // change.
            bool any_touched = current_touched || cc.touchpad_was_touched;
            cc.touchpad_was_touched = current_touched;
            if (any_touched)
            {
                // On Knuckles controllers any touch ends the change and returns, so the color is
                // only read from the position while the pad reports no touch.
                if (!current_touched || ctrl.controllerModel == Controller.Model.Knuckles)
                {
                    cc.change_color = false;
                    cc.releasing.seconds = -1;
                    return;
                }
                // The first touched frame arms the delay. Until Timed.time passes it, the position
                // is ignored.
                if (cc.releasing.seconds == 0)
                    cc.releasing = Timed.time + .25f;
                if (Timed.time < cc.releasing)
                    return;
            }
            Vector2 pos = ctrl.touchpadPosition;
            if (!cc.change_color)
            {
                // A change starts only beyond radius sqrt(.4) ≈ 0.63, and it ends only inside
                // sqrt(.3) ≈ 0.55. This hysteresis stops jitter near the edge from toggling it.
                if (pos.sqrMagnitude < .4f)
                    return;
                cc.saved_color = cc.color;
                cc.change_color = true;
            }
            else if (pos.sqrMagnitude < .3f)
            {
                cc.change_color = false;
                return;
            }

            // Maps the direction to a turn fraction in (0.5, 1.5]. With 8 colors, pos=(0,-1) gives
            // angle 1 and index 8 % 8 = 0, and pos=(1,0) gives 1.25 and index 10 % 8 = 2.
            float angle = Mathf.Atan2(pos.x, -pos.y) / (Mathf.PI * 2) + 1;
            int new_ind = Mathf.RoundToInt(angle * allColors.Length) % allColors.Length;
            // The haptic pulse fires only when the chosen entry actually differs.
            if (allColors[new_ind] != cc.color)
            {
                cc.color = allColors[new_ind];
                ctrl.HapticPulse(500);
            }
        }

        /// <summary>
        /// The straight-line pointer is used only for local models with straight mode on. Otherwise
        /// the tool's own prefab is used, tinted with the current color.
        /// </summary>
        void DrawNotePointer(ColorChoice cc, 
                             Vector3d pos, Quaternion rot)
        {
            NetworkConn conn = SceneLoader.Get<NetworkConn>();
            O_Pointer ptr_prefab;
            if (!conn.IsViewingCloudModel() && draw_straight_line)
                ptr_prefab = straightLinePointer;
            else
                ptr_prefab = GetComponent<GrayTool>().toolPrefab;
            O_Pointer p = OverlayPointer(pos, rot, ptr_prefab);
            ColorizePointer(cc, p.transform);
        }

        /// <summary>
        /// Runs every hover frame and returns true once a note has started. In laser mode a start
        /// needs a hit on a planar subspace. Outside laser mode, holding the stylus button also
        /// starts a note.
        /// </summary>
        protected override bool HandleHover(Controller ctrl)
        {
            string hint = "draw note";
            ColorChoice cc = ctrl.GetAdditionalData(ref color_choices);
            TrackPoint(ctrl, cc);

            AffineSpace.Plane opt_plane = null;
            bool can_start = true;
            bool stylus_press = false;

            Vector3d pos = GetPos(ctrl);
            if (GetLaserMode())
            {
                Ray ray;
                float ray_length;
                Selection.Select sel;
                bool hit_target = LaserFinder.RayTrace(ctrl, out ray, out ray_length, out sel);

                Color color_ray = cc.color != Color.clear ? cc.color : Color.white;
                // Only selections whose subspace is a Plane are usable. Edges, vertices or no hit
                // leave opt_plane null.
                opt_plane = (!hit_target || sel == null) ? null : (sel.GetSubspace() as AffineSpace.Plane);
                if (opt_plane != null)
                {
                    Vector3d normal = opt_plane.normal;
                    int align_norm = AlignmentOfEdge(normal, out int align_count);
                    // If the normal is not aligned with exactly one axis, entry 7 of
                    // COLOR_FOR_ALIGNMENT is used for the square's outline.
                    if (align_count != 1) align_norm = 7;
                    Color color_normal = Selection.COLOR_FOR_ALIGNMENT[align_norm];

                    // The ray's end point is projected onto the plane, and the note starts from
                    // there.
                    pos = opt_plane.ProjectPointInside((Vector3d)(ray.origin +
                                                       ray_length * ray.direction));
                    OverlaySquareOnPlane(pos, normal,
                                         selection.ScaleDistance(0.12), Selection.GetMaterial(color_normal),
                                         HALFTHICK_LINE);
                    // The rotation is constrained to the plane, then turned 180° about Y so the
                    // pointer faces along it.
                    Quaternion rot = GetRotConstrained(ctrl, opt_plane) * Quaternion.Euler(0, 180, 0);

                    if (cc.color != Color.clear)
                        DrawNotePointer(cc, pos, rot);
                    else
                    {
                        OverlayPointer(pos, rot, eraseNotePointer);
                        OverlaySphereAtRadius(pos, selection.DistanceVertexMin());
                    }
                    // The ray is dimmed to 60% when it is on a plane and to 33% when drawing
                    // cannot start.
                    color_ray *= 0.6f;
                }
                else
                {
                    can_start = false;
                    color_ray *= 0.33f;
                }
                OverlayRay(ray, ray_length, Selection.GetUnlitMaterial(color_ray));
                hint = cc.color != Color.clear ? "draw note on plane" : "erase notes near plane";
            }
            else
            {
                if (cc.color != Color.clear)
                    DrawNotePointer(cc, pos, GetRot(ctrl));
                else
                {
                    OverlayPointer(pos, GetRot(ctrl), eraseNotePointer);
                    OverlaySphereAtRadius(pos, selection.DistanceVertexMin());
                    hint = "erase notes";
                }
                stylus_press = ctrl.GetButton(EControllerButton.Stylus);
            }
            CustomHint(ctrl, hint, false, false, null, "choose color");
            // Uses the non-short-circuit operators, so PressDown(ctrl) is called on every hover
            // frame regardless of the other two values.
            if ((PressDown(ctrl) | stylus_press) & can_start)
            {
                // stylus_press is passed on, so HandleDrag can end the note when the stylus button
                // is released.
                StartNote(ctrl, cc, pos, opt_plane, stylus_press);
                return true;
            }
            return false;
        }

        
        /// <summary>
        /// The first MeshRenderer found gets the color at 75% and every later one gets the full
        /// color. Materials come from a lazily created cache.
        /// </summary>
        void ColorizePointer(ColorChoice cc, Transform displayed)
        {
            if (mcache == null)
                mcache = new MaterialCache(baseMat);

            Material mat = mcache.Get(cc.color * .75f);
            foreach (MeshRenderer meshrenderer in displayed.GetComponentsInChildren<MeshRenderer>())
            {
                meshrenderer.sharedMaterial = mat;
                mat = mcache.Get(cc.color);
            }
        }


        /// <summary>
        /// Called on each drag to turn the controller into the point the recorder should use.
        /// </summary>
        public delegate Vector3d PositionGetter(Controller follow_ctrl);

        static Vector3d RayDirection(Controller ctrl)
        {
            return LaserFinder.RayDirection(ctrl);
        }

        /// <summary>
        /// Chooses a cloud or local recorder, a drawer or an eraser depending on whether the color
        /// is Color.clear. With a plane, positions come from a damped ray from the controller
        /// meeting that plane.
        /// </summary>
        void StartNote(Controller follow_ctrl, ColorChoice cc, Vector3d start_pt, 
                       AffineSpace.Plane opt_plane, bool stylus_press)
        {
            // Ends any color drag, so touchpad movement while drawing no longer alters the choice.
            cc.change_color = false;
            tracking_stylus = stylus_press;
            NetworkConn conn = SceneLoader.Get<NetworkConn>();
            if (conn.IsViewingCloudModel())
            {
                if (cc.color != Color.clear)
                    recorder = new CloudNote.NoteRecorder();
                else
                    recorder = new CloudNote.NoteEraser();
            }
            else
            {
                if (cc.color != Color.clear)
                    recorder = new GameObject("Recorder").AddComponent<NoteRecorder>();
                else
                    recorder = new NoteEraser();
            }

            PositionGetter pos_getter;
            if (opt_plane == null)
            {
                pos_getter = GetPos;
            }
            else
            {
                Vector3d prev_position = start_pt;
                Color color_ray = cc.color != Color.clear ? cc.color : Color.white;
                color_ray *= 0.78f;
                Material line_mat = Selection.GetUnlitMaterial(color_ray);
                // Adding this to the current ray direction before normalizing weights the initial
                // direction 1.5:1, which keeps the aim near where the note began.
                Vector3d original_direction = RayDirection(follow_ctrl) * 1.5; //avoid imprecision issues
                Vector3d dampened_direction = original_direction;
                Timed.Time dampened_time = Timed.time;;
                pos_getter = delegate (Controller ctrl)
                {
                    Vector3d ctrl_pos = GetPos(ctrl);
                    Vector3d ctrl_dir = RayDirection(ctrl);
                    Vector3d dir = (original_direction + ctrl_dir).normalized;
                    float dt = Timed.time - dampened_time;
                    dampened_time = Timed.time;
                    // Keeps weight exp(-5·dt) on the previous direction. At dt = 0.011 s about 95%
                    // is kept each frame, which smooths hand shake.
                    dir = Vector3d.LerpUnclamped(dir, dampened_direction,
                              Mathf.Exp(dt * -5)).normalized;
                    dampened_direction = dir;

                    AffineSpace.AffineSubspace line = new AffineSpace.Line(ctrl_pos, dir);
                    // If the line misses the plane (for example, it is parallel), the last valid
                    // point is returned unchanged.
                    if (AffineSpace.AffineSubspace.TryIntersect(ref line, opt_plane))
                    {
                        Vector3d p = line.ProjectPointInside(ctrl_pos);
                        // An intersection behind the controller is replaced by the controller's
                        // own projection onto the plane.
                        if (Vector3d.Dot(p - ctrl_pos, dir) < 0)
                            p = opt_plane.ProjectPointInside(ctrl_pos);
                        OverlayEdge(ctrl_pos, p, line_mat, 0, false, false);
                        prev_position = p;
                    }
                    return prev_position;
                };
            }
            // Double-precision positions are narrowed to Vector3 here and inside each recorder.
            recorder.StartRecording(this, (Vector3)start_pt, cc.color, pos_getter, draw_straight_line);
        }
        

        /// <summary>
        /// Packs the color's RGB bytes into bits 0–23 and sets bit 24. Red (255,0,0) gives
        /// 0x010000FF. Erasing shows gray.
        /// </summary>
        protected override CustomizeController.ETouchpadHighlight TouchpadHighlight(Controller ctrl)
        {
            ColorChoice cc = ctrl.GetAdditionalData(ref color_choices);
            Color32 hcolor;
            if (cc.color != Color.clear)
                hcolor = cc.color;
            else
                hcolor = Color.gray;
            int color = hcolor.r        | (hcolor.g << 8) |
                        (hcolor.b << 16) | (1 << 24);
            return (CustomizeController.ETouchpadHighlight)color;
        }

        protected override bool AlwaysStopAfterTriggerRelease() { return true; }

        /// <summary>
        /// A drag with no recorder is dropped. If the stylus started the note and its button is now
        /// up, the note is accepted and the tool stops. Otherwise the recorder gets the drag.
        /// </summary>
        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            if (recorder == null)
            {
                // when entering VR, the first event is sometimes a drag
                Cancel();
            }
            else if (tracking_stylus && !follow_ctrl.GetButton(EControllerButton.Stylus))
            {
                // HandleAccept clears recorder before accepting, so the HandleCancel that may
                // follow finds nothing to cancel.
                HandleAccept();
                Cancel();
            }
            else
            {
                recorder.Drag(follow_ctrl);
            }
        }

        protected override void HandleCancel()
        {
            if (recorder != null)
            {
                recorder.Cancel();
                recorder = null;
            }
        }

        protected override void HandleAccept()
        {
            // The field is cleared before Accept, so any call made during Accept sees no active
            // recorder.
            var rec = recorder;
            recorder = null;
            if (rec != null)
                rec.Accept();
        }


        /// <summary>
        /// As a side effect, switches straight mode off while a cloud model is viewed. The laser
        /// item's action writes the negation of the value captured when the menu was built.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            NetworkConn conn = SceneLoader.Get<NetworkConn>();
            bool show_straight_line = !conn.IsViewingCloudModel();
            if (!show_straight_line)
                draw_straight_line = false;

            bool laser_mode = GetLaserMode();
            string current_layer = SettingsLayers.current_notes_layer_name;
            // Shown when no notes layer is selected.
            if (string.IsNullOrEmpty(current_layer))
                current_layer = "—";
            return new[] {
                new PopupMenuItem(
                    "laser mode",
                    PopupMenuItem.CheckedIf(laser_mode),
                    () => SetLaserMode(!laser_mode),
                    "When checked, draw with a laser on the\n" +
                    "plane of an existing face.  When unchecked,\n" +
                    "draw in 3D where the controller is."),
                new PopupMenuItem(
                    "curvy drawings",
                    PopupMenuItem.CheckedIf(!draw_straight_line),
                    PopupMenuItem.ActionIf(show_straight_line,
                                           () => draw_straight_line = !draw_straight_line),
                    show_straight_line ? "Uncheck this to draw straight\n" +
                                  "lines instead of curvy ones" : "The straight mode is not " +
                                  "supported when viewing cloud models"),
                new PopupMenuItem(
                    string.Format("tags... (currently '{0}')", current_layer),
                    () => SceneLoader.OneShotEvent(delegate
                    {
                        var dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(ctrl);
                        dlg.ActivatePage<SettingsLayers>();
                    }),
                    "Open the tags page, where you can\nchange which tag the notes are drawn with"),
            };
        }

        /// <summary>
        /// A standalone eraser for callers outside this tool's gesture. Construction starts a local
        /// NoteEraser on the T_Note found by FindTool, following the raw controller position.
        /// </summary>
        public class Erase
        {
            NoteEraser note_eraser;
            public Erase()
            {
                note_eraser = new NoteEraser();
                note_eraser.StartRecording(FindTool<T_Note>(), Vector3.zero, Color.white, GetPos, false);
            }
            public void HandleDrag(Controller follow_ctrl)
            {
                note_eraser.Drag(follow_ctrl);
            }
            public void Accept()
            {
                note_eraser.Accept();
            }
            public void Cancel()
            {
                note_eraser.Cancel();
            }
        }


        /// <summary>
        /// Prebuilds the two apply messages that close every draw or erase operation list.
        /// </summary>
        protected override void InitializeTool()
        {
            apply_draw_note = KApplyGeometry.Prebuild("Draw note", GetToolPrefab());
            apply_erase_note = KApplyGeometry.Prebuild("Erase note", eraseNotePointer.gameObject);
        }

        public override (bool, bool) EditToolMode() => (false, false);

        /// <summary>
        /// The tool is available when connected for edits or connected remotely.
        /// </summary>
        protected override bool WorksWithConnection()
        {
            NetworkConn conn = SceneLoader.Get<NetworkConn>();
            return conn.IsConnectedForEdits() || conn.IsConnectedRemotely();
        }



        /// <summary>
        /// Sends only when connected for edits and returns false otherwise. NoteRecorder.Accept
        /// then hides the note it added locally.
        /// </summary>
        bool ExecuteNoteOperation(List<KBase> msgs)
        {
            NetworkConn conn = SceneLoader.Get<NetworkConn>();
            if (conn.IsConnectedForEdits())
            {
                return conn.ExecuteOperations(msgs);
            }
            return false;
        }



        #region All gestures


        /// <summary>
        /// Lifecycle: StartRecording once, Drag on each frame, then exactly one of Accept or
        /// Cancel.
        /// </summary>
        public interface INoteRecorder
        {
            void StartRecording(T_Note t_note, Vector3 start_pt,
                                Color color, PositionGetter pos_getter,
                                bool draw_straight_lines);
            void Drag(Controller follow_ctrl);
            void Accept();
            void Cancel();
        }

        /// <summary>
        /// Lives on its own GameObject so FixedUpdate runs. The last entry of recorded_points is a
        /// live end that Drag moves, and FixedUpdate freezes it by appending a copy once it is far
        /// enough from the previous point.
        /// </summary>
        class NoteRecorder : MonoBehaviour, INoteRecorder
        {
            T_Note t_note;
            List<Vector3> recorded_points;
            Color drawing_color;
            Material drawing_material;
            PositionGetter pos_getter;
            bool draw_straight_lines;
            public void StartRecording(T_Note t_note, Vector3 start_pt,
                                       Color color, PositionGetter pos_getter,
                                       bool draw_straight_lines)
            {
                this.t_note = t_note;
                // Two copies of the start, so indexes Count-1 and Count-2 always exist.
                recorded_points = new List<Vector3> { start_pt, start_pt };
                this.pos_getter = pos_getter;
                this.draw_straight_lines = draw_straight_lines;
                drawing_color = color;
                drawing_material = SceneLoader.Get<NoteLines>().GetNoteMaterial(color);
            }

            Vector3[] GetFinalPointArray()
            {
                return recorded_points.ToArray();
            }

            /// <summary>
            /// Straight lines keep only the start and the live end.
            /// </summary>
            void FixedUpdate()
            {
                /* Adds a point to the recording every recordIntervalDistance in length.
                 */
                if (draw_straight_lines)
                    return;

                Vector3 pt1 = recorded_points[recorded_points.Count - 1];
                Vector3 pt0 = recorded_points[recorded_points.Count - 2];
                Transform root = SceneLoader.Get<Model>().transform;
                // With an interval of 0.0005 and scale 1, a point is committed after the end moves
                // 0.0005. At scale 2, a model-space move of 0.00025 suffices.
                if (Vector3.Distance(pt1, pt0) * root.lossyScale.y >= t_note.recordIntervalDistance)
                    recorded_points.Add(pt1);
            }

            public void Cancel()
            {
                DestroyExtensions.DestroyGameObject(gameObject);
            }

            public void Drag(Controller follow_ctrl)
            {
                // Overwrites the live end, and the whole overlay mesh is rebuilt from all points.
                recorded_points[recorded_points.Count - 1] = (Vector3)pos_getter(follow_ctrl);

                Mesh mesh = OverlayMesh(drawing_material);
                NoteLines.BrokenLineRenderer renderer = 
                    new NoteLines.BrokenLineRenderer(mesh);
                renderer.AddBrokenLine(recorded_points.ToArray(), 0);
                renderer.MakeMesh(true);
            }

            public void Accept()
            {
                Vector3[] pts = GetFinalPointArray();
                // Destroying the GameObject also stops FixedUpdate from adding more points.
                DestroyExtensions.DestroyGameObject(gameObject);

                NoteLines nlm = SceneLoader.Get<NoteLines>();
                // The note is added locally first. If sending fails it is hidden again below.
                var qnl = nlm.AddNewNoteLine(
                    KApplyGeometry.ColRGB(drawing_color),
                    pts,
                    SettingsLayers.current_notes_layer_name,
                    NoteLines.CurrentNoteScale);

                var msgs = new List<KBase>
                        { new KSetNote(qnl),
                          t_note.apply_draw_note,
                        };
                if (!t_note.ExecuteNoteOperation(msgs))
                    nlm.HideNoteLine(qnl);
            }
        }

        /// <summary>
        /// Serialized command sent to the connection. One constructor uploads a full line and the
        /// other marks a key as erased.
        /// </summary>
        [Serializable]
        public class KSetNote : KBase
        {
            // Set a note
            public int key;
            public int erase;
            public uint color;
            public string layer;
            public float[] pts;
            public float scale;
            public string cmd = "edit_set_note";

            public KSetNote(QNoteLine qnl)
            {
                key = qnl.key;
                color = qnl.color;
                pts = NoteLines.Vec3aFloat(qnl);
                // Throws on fewer than six floats instead of sending an empty line.
                if (pts.Length < 6)
                    throw new Exception("KSetNote: note's pts is too short (hidden note?)");
                layer = qnl.newlayer;
                scale = qnl.scale;
            }

            /// <summary>
            /// Erase form: only key, erase flag and layer are set, so pts stays null and color
            /// stays 0.
            /// </summary>
            public KSetNote(int key, int erase, string layer)
            {
                this.key = key; this.erase = erase; this.layer = layer;
            }
        }


        class NoteEraser : INoteRecorder
        {
            /* Special case for low-latency erasing.  There is no point in optimistically
             * erasing notes in this tool: just wait until they are really remotely erased.
             * But instead of doing the raycasting and finding the notes on the cloud server,
             * we do it locally and submit to the server directly which segments are erased.
             * This makes us robust against concurrent edits as far as possible, too.
             */
            T_Note t_note;
            /// <summary>
            /// Segments collected across all drags. The set makes each segment count once.
            /// </summary>
            HashSet<NoteLines.NodeLinePoint> erase_segments;
            NoteLines.BrokenLineRenderer erase_renderer;
            GameObject go_erase;
            Dictionary<Vector3, int> vertices;
            /// <summary>
            /// Seconds of controller history used to widen the erase sphere along fast motions.
            /// </summary>
            const float TIME_PAST = 0.5f;
            Queue<Vector3dTime> queue_ctrl_position;
            PositionGetter pos_getter;

            public NoteEraser()
            {
                erase_segments = new HashSet<NoteLines.NodeLinePoint>();
                Mesh mesh = new Mesh();
                erase_renderer = new NoteLines.BrokenLineRenderer(mesh);
                vertices = new Dictionary<Vector3, int>();
                queue_ctrl_position = new Queue<Vector3dTime>();
                // Highlight of the segments to erase, parented to the model transform and hidden
                // until something is collected.
                go_erase = SceneLoader.Get<NoteLines>().
                                CreateRendererLine(mesh, NoteLines.DELETE_COLOR,
                                        SceneLoader.Get<Model>().transform);
                go_erase.SetActive(false);
            }


            public void StartRecording(T_Note t_note, Vector3 start_pt,
                                       Color color, PositionGetter pos_getter,
                                       bool draw_straight_lines)
            {
                this.t_note = t_note;
                this.pos_getter = pos_getter;
            }

            /// <summary>
            /// Only removes the highlight. Nothing is sent.
            /// </summary>
            public void Cancel()
            {
                DestroyExtensions.DestroyGameObjectImmediate(go_erase);
            }

            int GetVertexIndex(Vector3 pt)
            {
                int result;
                if (!vertices.TryGetValue(pt, out result))
                {
                    result = vertices.Count;
                    vertices[pt] = result;
                }
                return result;
            }

            /// <summary>
            /// Erases along a sweep. The oldest position within the last TIME_PAST seconds is
            /// compared with the current one. If the move exceeds the radius, a larger sphere
            /// between them is used. For r=1 and d=3, the center lies 1/3 of the way toward the
            /// past point with radius 2, covering both.
            /// </summary>
            public void Drag(Controller follow_ctrl)
            {
                NoteLines note_lines = SceneLoader.Get<NoteLines>();

                Vector3d ctrl_pos = pos_getter(follow_ctrl);
                queue_ctrl_position.Enqueue(
                    new Vector3dTime { 
                        t = Timed.time, v = ctrl_pos });
                Timed.Time time_baseline = Timed.time - TIME_PAST;

                // The entry just enqueued has t equal to now, so the loop stops before the queue
                // empties.
                while (queue_ctrl_position.Peek().t < time_baseline)
                    queue_ctrl_position.Dequeue();

                Vector3d ctrl_pos_past = queue_ctrl_position.Peek().v;
                double ctrl_pos_dist = Vector3d.Distance(ctrl_pos_past, ctrl_pos);
                double erase_radius = selection.DistanceVertexMin();
                Vector3d erase_pos;
                if (ctrl_pos_dist <= erase_radius)
                {
                    erase_pos = ctrl_pos;
                }
                else
                {
                    erase_pos = Vector3d.LerpUnclamped(ctrl_pos, ctrl_pos_past,
                                  (ctrl_pos_dist - erase_radius) * 0.5 / ctrl_pos_dist);
                    erase_radius = (erase_radius + ctrl_pos_dist) * 0.5;
                }

                note_lines.HoverOverSegments(erase_pos, erase_radius,
                (NoteLines.NodeLinePoint nlp, float distance2) =>
                {
                    // Add fails for segments already collected, so each one is looked up and
                    // highlighted only once.
                    if (erase_segments.Add(nlp))
                    {
                        if (!note_lines.FetchQNoteLine(nlp.line_key, out QNoteLine qnl) ||
                            !nlp.TryGetSegmentIndexInside(qnl, out int segment_index))
                        {
                            // Segments whose line cannot be fetched, or whose index is not inside
                            // it, are dropped so Accept never sees them.
                            erase_segments.Remove(nlp);
                        }
                        else
                        {
                            erase_renderer.AddBrokenLine(qnl.pts, qnl.scale, segment_index);
                        }
                    }
                });

                if (!erase_renderer.IsEmpty)
                {
                    erase_renderer.MakeMesh(rw: false);
                    go_erase.SetActive(true);
                }

                OverlaySphereAtRadius(erase_pos, erase_radius);
            }

            /// <summary>
            /// Removes the highlight, groups the collected edges by line, then replaces each
            /// affected line with an erase command plus one new line for each surviving run of
            /// edges.
            /// </summary>
            public void Accept()
            {
                Cancel();

                // First group by line_key
                var edges_per_line = new Dictionary<int, HashSet<SymEdge>>();
                foreach (var nlp in erase_segments)
                {
                    if (!edges_per_line.TryGetValue(nlp.line_key, out var edges))
                        edges = edges_per_line[nlp.line_key] = new HashSet<SymEdge>();
                    nlp.GetSegment(out var p1, out var p2);
                    edges.Add(new SymEdge(p1, p2));
                }

                // Then iterate to compute the set of new QNoteLines corresponding
                // to what is left.  For this, for each QNoteLine, we iterate
                // through its original set of edges, and only keep the sub-pieces
                // between the edges that are not present anymore.  If all edges
                // are present anymore, the QNoteLine is removed completely.

                NoteLines nlm = SceneLoader.Get<NoteLines>();
                var msgs = new List<KBase>();
                foreach (var kv in edges_per_line)
                {
                    if (!nlm.FetchQNoteLine(kv.Key, out var qnl))
                        continue;  /* maybe the qnoteline was hidden in the meantime */
                    // Hidden locally before sending, so the erased line disappears at once.
                    nlm.HideNoteLine(qnl);

                    // KSetNote with erase bit for qnl.newlayer: it deletes the line
                    msgs.Add(new KSetNote(kv.Key, 1, qnl.newlayer));

                    HashSet<SymEdge> removed_edges = kv.Value;
                    var pts = qnl.pts;
                    int segment_start = -1;
                    // Tracing pts A,B,C,D,E with edge C–D removed: i=0 opens a run, i=2 closes it
                    // as A,B,C, i=3 opens a run, and the last index closes it as D,E.
                    for (int i=0; i<pts.Length; i++)
                    {
                        bool removed;
                        // The last point has no outgoing edge. Treating it as removed flushes the
                        // final run.
                        if (i == pts.Length - 1)
                            removed = true;
                        else
                        {
                            SymEdge sym_edge = new SymEdge(pts[i], pts[i+1]);
                            removed = removed_edges.Contains(sym_edge);
                        }

                        if (removed)
                        {
                            if (segment_start >= 0)
                            {
                                // Copies i+1-segment_start points, including point i, which ends
                                // the last kept edge.
                                var segment_pts = new Vector3[i + 1 - segment_start];
                                Array.Copy(pts, segment_start, segment_pts, 0,
                                           i + 1 - segment_start);
                                var new_qnl = nlm.AddNewNoteLine(qnl.color,
                                    segment_pts, qnl.newlayer, qnl.scale);
                                msgs.Add(new KSetNote(new_qnl));
                                segment_start = -1;
                            }
                        }
                        else
                        {
                            if (segment_start < 0)
                            {
                                segment_start = i;
                            }
                        }
                    }
                }

                if (msgs.Count == 0)
                    return;  /* no-op (this is the normal case in non-cloud modes) */

                // The apply message must follow all KSetNote entries.
                msgs.Add(t_note.apply_erase_note);
                // The result is ignored. Affected lines were already hidden locally.
                t_note.ExecuteNoteOperation(msgs);
            }

            /// <summary>
            /// Pairs a controller position with the time it was recorded, for the TIME_PAST window.
            /// </summary>
            struct Vector3dTime
            {
                public Vector3d v;
                public Timed.Time t;
            }
        }


        #endregion
    }
}
