using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;
using VRSketch4.AffineSpace;
using System.Linq;
using System;
using System.Threading;
using VRSketch4.Dialog;
using UnityEngine.Profiling;

// ToolBase.cs: base class for a tool that can be selected from the menu on each controller

namespace VRSketch4
{
    /// <summary>
    /// Tool instances are looked up as components under the tool selection UI, including inactive
    /// ones (FindTool, FindAllTools), so a tool type is reached through the instance found there.
    /// Nearly all state below is static and shared by every tool, so only one tool can be followed
    /// at a time.
    /// </summary>
    public abstract class ToolBase : MonoBehaviour
    {
        // Some useful constants
        public const double EPSILON = 0.00001;
        /// <summary>
        /// Square of EPSILON (1e-10), the scale to compare squared lengths against.
        /// </summary>
        public const double EPSILON2 = EPSILON * EPSILON;

        /// <summary>
        /// tsel_ui, model and selection are filled by InitializeAfterLoading from SceneLoader;
        /// FindTool returns null while tsel_ui is still null.
        /// </summary>
        protected static ToolSelectionUI tsel_ui;
        protected static Model model;
        protected static Selection selection;
        /// <summary>
        /// The list every Overlay* helper draws into. ActivateOverlays creates it and
        /// DeactivateOverlays destroys it and sets it to null. UpdateSelectionDisplay and
        /// TemporaryHiddenOverlays swap another list in for a while and then put this one back.
        /// </summary>
        static OverlayList overlays;

        /// <summary>
        /// As each new "straight guides" ray in a certain direction are added to an overlay, add them to this array.
        /// The array keeps the maximum value seen in the current frame.  It is not continuous across frames.
        /// </summary>
        static double[] straight_guides_length;

        /// <summary>
        /// Tools may need to do things after the special overlays are created.
        /// Can be use to register actions.
        /// </summary>
        static OverlayFinishedDelegate overlay_finished;

        /// <summary>
        /// Set by OverlayStart each frame: Selection.SELECTION_COLOR when tsel_ui.show_selection is
        /// on, otherwise Color.clear, which UpdateSelectionDisplay treats as "draw no selection
        /// overlays".
        /// </summary>
        protected static Color overlay_selection_color;

        /// <summary>
        /// null means undecided for this frame. OverlayStart resets it, and OverlayDone draws the
        /// default section-plane pointer only when it is true.
        /// </summary>
        protected static bool? default_section_plane_pointer_should_be_shown;

        // The size in meters added to the extents of the current_group_bounds box.
        protected const float CURRENT_GROUP_BOUNDS_EXPAND = 0.42f;

        public delegate void AddGrayedToolDelegate(GrayTool grayedTool, GrayTool parentTool);
        /// <summary>
        /// Callbacks of this type are chained into overlay_finished, run once by OverlayDone before
        /// the overlay list is closed, and then dropped.
        /// </summary>
        delegate void OverlayFinishedDelegate();

        /// <summary>
        /// Thickness values passed to OverlayEdge and the helpers built on it. THIN_LINE (0)
        /// selects the single line-mesh path; any positive value places a cylinder overlay of that
        /// thickness.
        /// </summary>
        public const float
                    THIN_LINE = 0f,
                    HALFTHICK_LINE = 0.0025f,
                    THICK_LINE = 0.005f,
                    THICKER_LINE = 0.006f,
                    EXTRATHICK_LINE = 0.010f,
                    EXTRATHICK_FACE = 0.007f;


        /// <summary>
        /// Deferred drawing callback chained into AdjustToken.aov. AutoAdjustDone invokes it with
        /// the final adjusted point and the token, so guides are drawn from where the point ended
        /// after every snap, not from where it was when the guide was found.
        /// </summary>
        public delegate void AOverlay(Vector3d position, AdjustToken aatoken);

        // Used by UpdateSelectionDisplay() to know when the selection changed.

        static object last_selection_version;
        /// <summary>
        /// Together with last_selection_version, records what UpdateSelectionDisplay last drew;
        /// OverlayDone rebuilds the selection overlays only when the color or the selection version
        /// differs from these.
        /// </summary>
        static Color last_selection_color;

        // Showing the selected item overlays over the rest according to overlay_selection_color
        static OverlayList selection_overlays;
        /// <summary>
        /// A new object is assigned each time the selection overlays are rebuilt or destroyed, so
        /// comparing references against a saved value detects that change.
        /// </summary>
        internal static object selection_overlays_tag;

        /// <summary>
        /// State of the machine described in TrackMovements: 0 means no tool in use, 1 to 5 mean
        /// follow_tb is being used with follow_ctrl.
        /// </summary>
        static int clicking_status;
        /// <summary>
        /// Bit i set means controller index i was already seen pressed, so PressDown reports a
        /// press only on its first frame. Set to -1 (every bit set) on activation and after a
        /// restore, so a trigger already held at that moment does not count as a new press.
        /// </summary>
        static int pressing_status;
        /// <summary>
        /// Rebuilt during each ControllersUpdate: it starts at -1, the bits of released controllers
        /// are cleared (RepeatPressDownNextFrame may clear more), and at the end of the frame it
        /// becomes pressing_status.
        /// </summary>
        static int pressing_status_next_frame;
        /// <summary>
        /// The controller and tool being tracked while clicking_status is non-zero; follow_tb is
        /// cleared at the end of the frame in which clicking_status returns to 0.
        /// </summary>
        static Controller follow_ctrl;
        static ToolBase follow_tb;
        /// <summary>
        /// Set by ContinueLockingUsingTool during a tool callback; the next frame's TrackMovements
        /// forces state 4 when it equals the followed tool. ControllersUpdate clears it right after
        /// TrackMovements every frame, so a tool must ask again each frame.
        /// </summary>
        static ToolBase locked_using_tb;
        /// <summary>
        /// Rearmed by StartUsingTool, fired with the tool's stat name when a use is accepted
        /// without continuing, or with "&lt;name&gt; cancelled" by Cancel, and turned off when the
        /// followed tool is null.
        /// </summary>
        static StatEvent clicking_stat_event;
        /// <summary>
        /// Double-click record: at the end of each frame, any controller with a fresh press stores
        /// its position, its identity and a deadline DOUBLE_CLICK_DELAY seconds later. The record
        /// is dropped if that controller moves more than DISTANCE_DBLCLICK_MIN or the tool is
        /// cancelled.
        /// </summary>
        static Timed.Time next_doubleclick_time;
        static Vector3 doubleclick_origin;
        static Controller doubleclick_ctrl;

        /// <summary>
        /// Thresholds in world meters and seconds: state 1 becomes a drag after 0.05 m of movement
        /// or 0.7 s of holding; a double-click must come within 0.9 s of the first press and
        /// without moving 0.02 m.
        /// </summary>
        const float DISTANCE_MOVEMENT_MIN = 0.05f;
        const float DISTANCE_MOVEMENT_TIME = 0.7f;
        const float DISTANCE_DBLCLICK_MIN = 0.02f;
        const float DOUBLE_CLICK_DELAY = 0.9f;

        /// <summary>
        /// Captured by InitiateTracking; state 1 of TrackMovements measures elapsed time and
        /// movement from these.
        /// </summary>
        static Timed.Time track_start_time;
        static Vector3 initial_ctrl_position;
        /// <summary>
        /// Earliest time the joystick may step the wheel again; Timed.Time.NegativeInfinity marks a
        /// centred stick, so the next full deflection steps at once.
        /// </summary>
        static Timed.Time end_joystick_tick;

        /// <summary>
        /// While true, ShowAllGeometry leaves the temporarily hidden geometry hidden, even when a
        /// tool use ends.
        /// </summary>
        protected static bool lock_temp_hidden;
        /// <summary>
        /// An extra alignment source that FindAlignment consults after the base input point,
        /// without drawing an input-point pointer for it; ControllersUpdate draws it through
        /// T_TapeMeasure whenever it is non-null.
        /// </summary>
        public static InputPoint explicit_guide_point;

        /// <summary>
        /// Per-controller InputPointCandidate slots reached through Controller.GetAdditionalData;
        /// Cancel sets the whole array back to null.
        /// </summary>
        static InputPointCandidate[] input_point_candidates;
        /// <summary>
        /// Reset before each hover pass; once set, ControllersUpdate skips
        /// AddOtherInputPointsForHover for that frame.
        /// </summary>
        internal static bool called_laserfinder_raytrace;
        /// <summary>
        /// Counts CustomHintAndInputPoint calls in the current frame; ControllersUpdate compares it
        /// before and after each HandleHover to tell which controller's tool made no such call.
        /// </summary>
        static int called_custom_hint_and_input_point;
        /// <summary>
        /// Result of the most recent FindClosest with a position, reset before each HandleHover, so
        /// the idle controller's own search result can be reused instead of searching again.
        /// </summary>
        static Selection.Select called_find_closest;

        /// <summary>
        /// Rounding step in model units used by TryRoundDistanceToCmScale; ChangedSnapDistance
        /// recomputes it from the snap scale, model scale and length format.
        /// </summary>
        static double current_centimeter_scale = 0.02f;


        /// <summary>
        /// Returns true if this tool wants to start being used by this controller.
        /// </summary>
        protected abstract bool HandleHover(Controller controller);

        /// <summary>
        /// Called once per tool by InitializeAfterLoading, after tsel_ui, model and selection are
        /// set.
        /// </summary>
        protected virtual void InitializeTool()
        {
        }

        /// <summary>
        /// Run from Cancel after click mode was left and clicking_status set to 0, so inside it the
        /// tool is no longer reported as in use.
        /// </summary>
        protected virtual void HandleCancel()
        {
        }

        /// <summary>
        /// Called by ControllersUpdate when TrackMovements ends a use (state reached 0), only if
        /// follow_ctrl is still among this frame's controllers and WorksWithConnection passes;
        /// otherwise Cancel runs instead.
        /// </summary>
        protected virtual void HandleAccept()
        {
        }

        /// <summary>
        /// Returning true restarts tracking right after HandleAccept with InitiateTracking, in
        /// state 1 if the trigger is held or else 4, so the same tool stays in use and no stat
        /// event fires.
        /// </summary>
        protected virtual bool ContinueDragAfterAccept(Controller follow_ctrl, Controller other_ctrl = null)
        {
            return false;
        }

        /// <summary>
        /// Called every frame while the tool is in use and WorksWithConnection passes. other_ctrl
        /// is null when there is no second controller, and also while the second controller is
        /// teleporting.
        /// </summary>
        protected virtual void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
        }

        /// <summary>
        /// Returning true makes a quick trigger release in state 1 end the use (state 0) instead of
        /// entering click mode (state 3).
        /// </summary>
        protected virtual bool AlwaysStopAfterTriggerRelease()
        {
            return false;
        }
        /// <summary>
        /// Override to change behavior on the touchpad.
        /// </summary>
        /// <param name="up"></param>
        protected virtual void MoveScrollWheel(bool up)
        {
        }

        /// <summary>
        /// Called by Tb_ScrollWheelMoved once per wheel step; the default drops the controller and
        /// calls the one-argument overload.
        /// </summary>
        protected virtual void MoveScrollWheel(Controller ctrl, bool up)
        {
            this.MoveScrollWheel(up);
        }

        /// <summary>
        /// Override to change behavior on the joystick.  If it returns True, the default scroll
        /// wheel handling is skipped.
        /// </summary>
        protected virtual bool HandleCustomJoystick(Controller ctrl)
        {
            return false;
        }

        /// <summary>
        /// Override to serialize any remaining overlays currently drawn but encoded in another form.
        /// </summary>
        protected virtual void SerializeExtraOverlays(ISerialization ser)
        {
        }

        public virtual void HandleClickToolBoxButton()
        {
        }

        public virtual void SwitchToToolOnController(Controller ctrl)
        {
            /* Called when the tool was selected in the ToolSelectionUI; switch to using this tool on ctrl. */
        }

        /// <summary>
        /// When true, click mode (state 3) ends as soon as any controller's trigger is pressed, not
        /// only follow_ctrl's.
        /// </summary>
        protected virtual bool DragClickBothControllers()
        {
            return false;
        }

        /// <summary>
        /// Return <level, any>
        /// 
        /// 'level' is true if even in "Drone mode" we get a progress-level > 0.  'level' is false if
        /// we fail when "Drone mode" forbids editing.
        /// 
        /// 'any' is true if, in the default mode, we are able to edit anyway.
        /// </summary>
        public virtual (bool, bool) EditToolMode() => (true, true);

        /// <summary>
        /// Name reported through clicking_stat_event; defaults to the runtime type name.
        /// </summary>
        protected virtual string GetStatToolName()
        {
            return GetType().Name;
        }

        /// <summary>
        /// Override this method for local tools.  This is called every frame and should look for
        /// the appropriate key (typically GripDown(ctrl)) and starts using the tool if the key is
        /// down.
        /// </summary>
        public virtual bool LocalToolGripDown(Controller ctrl)
        {
            return false;
        }
        public virtual void PrepareMenuOptions(AddGrayedToolDelegate add_tool)
        {
        }

        protected virtual CustomizeController.ETouchpadHighlight TouchpadHighlight(Controller ctrl)
        {
            return CustomizeController.ETouchpadHighlight.MenuIcon;
        }

        /// <summary>
        /// Tools whose EditToolMode().Item1 is true need IsConnectedForEdits; the others always
        /// pass. A failing tool never hovers or drags: HandleHoverNotConnected shows the can't-use
        /// pointer instead.
        /// </summary>
        protected virtual bool WorksWithConnection()
        {
            if (this.EditToolMode().Item1)
                return SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
            else
                return true;
        }

        /// <summary>
        /// called by ToolSelectionUI
        /// </summary>
        public virtual bool EnableMenuButton()
        {
            return true;
        }

        public virtual IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            return MyEnum.Empty<PopupMenuItem>();
        }
        
        /// <summary>
        /// The item gets an action only while some tool is in use; the action opens the distance
        /// keypad on ctrl, seeded with 'distance' and reporting through on_set_number.
        /// </summary>
        protected PopupMenuItem DistanceMenuItem(string text, Controller ctrl, double distance, RecognizeNumbers.NumberRecognized on_set_number, bool active=true)
        {
            active &= CurrentlyUsingSomeTool;
            return new PopupMenuItem(text, PopupMenuItem.ActionIf(active, () =>
            {
                DistanceKeypad.OpenKeypad(ctrl, 0.1f, distance, on_set_number);
            }));
        }

        /// <summary>
        /// With no tool in use, or when GetDefaultLockMenuText returns null, the item keeps a fixed
        /// label and a null action; the tooltip is left out while a lock is already active.
        /// </summary>
        protected PopupMenuItem LockMenuItem(bool active = true)
        {
            active &= CurrentlyUsingSomeTool;
            String name = null;
            if (active)
                name = LockableInputPointSetting.GetDefaultLockMenuText();
            var tooltip = LockableInputPointSetting.CurrentlyLocked() ? null :
                "Lock movements to the current\naxis or plane, even if you\n"
                + "move the controller away\n(like the shift key in SketchUp)";
            if (name == null)
                return new PopupMenuItem("lock direction", null, tooltip);
            else
                return new PopupMenuItem(name, LockableInputPointSetting.LockMenuSelected, tooltip);
        }

        /// <summary>
        /// Adds a centered title row, then one row per inner array of 'numbers'. A cell's label is
        /// its number, with a mark in front when it equals 'current'; clicking a cell passes
        /// numbers[row][cell] to onChanged. Example: numbers {{1,2},{5}} with current 2 gives a row
        /// of two cells, the second marked, and a row with one cell.
        /// </summary>
        protected void AddDigitsMenu(List<PopupMenuItem> cmds, string title, int[][] numbers, int current,
                                     UnityEngine.Events.UnityAction<int> onChanged)
        {
            cmds.Add(new PopupMenuItem(title, PopupMenuItem.ECheckbox.Centered, null));
            foreach (var number_columns in numbers)
            {
                IEnumerable<string> es = from i in number_columns
                                         select ((current == i) ? "\u2713" : "") + i;
                cmds.Add(new PopupMenuItem(es.ToArray(), (int linesep_index) =>
                {
                    // linesep_index is the clicked cell's position within this row; the lambda
                    // captures this row's own array.
                    int new_value = number_columns[linesep_index];
                    onChanged(new_value);
                }));
            }
        }

        /// <summary>
        /// Called at initialization time, by SceneLoader.
        /// </summary>
        public static void InitializeAfterLoading()
        {
            // These three must be set before any InitializeTool runs, because FindAllTools reads
            // tsel_ui and tools may use model and selection.
            tsel_ui = SceneLoader.Get<ToolSelectionUI>();
            model = SceneLoader.Get<Model>();
            selection = SceneLoader.Get<Selection>();
            foreach (var tool in FindAllTools())
                tool.InitializeTool();
        }

        /// <summary>
        /// Called when the tools are activated.
        /// </summary>
        public static void ActivateOverlays()
        {
            // Activation must alternate with DeactivateOverlays; a second activation trips this
            // assertion.
            Debug.Assert(overlays == null);

            // No tool is in use, and every press bit is set so a trigger already held at
            // activation is not taken as a fresh press; stale input points and locks are dropped.
            clicking_status = 0;
            pressing_status = -1;
            SceneLoader.Get<Selection>().ClearInputPoints();
            LockableInputPointSetting.Reset();

            overlays = new OverlayList("Editing", null);
            // From here on, ControllersUpdate runs as the TOOL update event of the selection UI.
            tsel_ui.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.TOOL, ControllersUpdate);
        }

        /// <summary>
        /// Called when the tools are deactivated.
        /// </summary>
        public static void DeactivateOverlays()
        {
            // Unregister first so no ControllersUpdate runs against the list destroyed next.
            tsel_ui.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.TOOL, null);

            overlays.Destroy();
            overlays = null;

            // Per-controller haptic state is discarded along with the overlays.
            haptic_feedback = null;
            SwipeDetection.DeactivateOverlays();
        }

        /// <summary>
        /// Temporarily suspends the current tool by replacing the ControllersUpdate by a dummy function
        /// that does nothing.  Returns the saved object for RestoreControllersUpdate().
        /// 
        /// If 'hide_editing_icons' is True, also hide the icons that the current tool was displaying.
        /// They will be shown again by RestoreControllersUpdate().
        /// </summary>
        public static object SuspendControllersUpdate(bool hide_editing_icons=false)
        {
            // Clears the tool-override text, then saves and nulls every event listed in
            // _UE_SUSPEND in order. The returned array must be handed unchanged to
            // RestoreControllersUpdate, which reinstalls the events by the same index.
            SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.ToolOverride, null);
            var saved = new BaroqueUI.ControllersUpdateEvent[ToolSelectionUI._UE_SUSPEND.Length];
            for (int i = 0; i < ToolSelectionUI._UE_SUSPEND.Length; i++)
            {
                saved[i] = tsel_ui.GetUpdateEvent(ToolSelectionUI._UE_SUSPEND[i]);
                tsel_ui.SetUpdateEvent(ToolSelectionUI._UE_SUSPEND[i], null);
            }
            // Deactivating the overlay root hides the icons; OverlayStart reactivates it on the
            // next frame that runs, and RestoreControllersUpdate does too.
            if (hide_editing_icons && overlays != null)
                overlays.GetParent().SetActive(false);
            return saved;
        }

        public static void RestoreControllersUpdate(object saved)
        {
            // The cast expects exactly the array returned by SuspendControllersUpdate; any other
            // object throws InvalidCastException.
            var sav = (BaroqueUI.ControllersUpdateEvent[])saved;
            for (int i = 0; i < ToolSelectionUI._UE_SUSPEND.Length; i++)
                tsel_ui.SetUpdateEvent(ToolSelectionUI._UE_SUSPEND[i], sav[i]);
            SceneLoader.Get<TextOnController>().Deactivate(TextOnController.Usage.ToolOverride);
            if (overlays != null)
                overlays.GetParent().SetActive(true);
            // All press bits are set again so a trigger held through the suspension is not read as
            // a new press. Then, if the trigger was released meanwhile during a state 1 or 2 use,
            // the tool switches to click mode.
            pressing_status = -1;
            ClosedModalDialogButContinueUsingTool();
        }

        public static bool ControllersUpdateWasSuspended()
        {
            // Tests only the first suspended slot, so it is also true whenever that event is null
            // for any other reason.
            return tsel_ui.GetUpdateEvent(ToolSelectionUI._UE_SUSPEND[0]) == null;
        }

        /// <summary>
        /// A generic static class gives one cache field per tool type T, so FindTool&lt;T&gt;
        /// searches the hierarchy only while that field is null.
        /// </summary>
        static class _ToolFinder<T> where T : ToolBase
        {
            public static T tool;
        }

        /// <summary>
        /// Returns null without caching while tsel_ui is unset; a null search result is not cached
        /// either, so the search repeats on the next call.
        /// </summary>
        public static T FindTool<T>() where T : ToolBase
        {
            if (_ToolFinder<T>.tool == null)
            {
                if (tsel_ui == null)
                    return null;
                _ToolFinder<T>.tool = tsel_ui.GetComponentInChildren<T>(true);
            }
            return _ToolFinder<T>.tool;
        }

        public static ToolBase[] FindAllTools()
        {
            // Includes inactive children, so tools on hidden menu objects are found too.
            return tsel_ui.GetComponentsInChildren<ToolBase>(true);
        }

        static void OverlayStart()
        {
            // Deferred callbacks from the previous frame are dropped before the overlay list
            // restarts.
            overlay_finished = null;
            overlays.Start();

            /* Clears the hint. It can be overridden later in various ways. */
            if (custom_hint != null)
                foreach (var ch in custom_hint)
                    ch.Clear();

            // Six slots indexed like _AxisDirection (0 to 2 for +x, +y, +z; 3 to 5 for -x, -y,
            // -z), zeroed every frame so only this frame's rays count.
            if (straight_guides_length == null)
                straight_guides_length = new double[6];
            Array.Clear(straight_guides_length, 0, 6);

            if (tsel_ui.show_selection)
                overlay_selection_color = Selection.SELECTION_COLOR;
            else
                overlay_selection_color = Color.clear;
            // Cleared so that this frame's FindClosest calls decide again whether OverlayDone
            // draws the default section-plane pointer.
            default_section_plane_pointer_should_be_shown = null;

            // The current group's bounds are computed on the background thread and cached in
            // selection.current_group_bounds until it is set back to null; every frame polls the
            // cached computation.
            if (selection.current_group_bounds == null)
            {
                var geometry = selection.geometry;
                selection.current_group_bounds = new BkgndThread.Compute<Bounds?>(() =>
                {
                    // If read access cannot be had now, the computation yields null, which the
                    // poll below turns back into an empty cache so a later frame starts a new
                    // computation.
                    using (var debug_access = geometry.TryReadAccess())
                    {
                        if (debug_access == null)
                            return null;

                        // At top level an empty Bounds (zero extents) is returned; the poll below
                        // draws no box for it but keeps it cached.
                        if (geometry.CurrentGroupIsTopLevel())
                            return new Bounds(); //(its matrix is an identity, as the root group)

                        GroupGeometry group = debug_access.CurrentGroup();

                        // Bounds are taken through edit_transform_f_inv, matching the
                        // NotAlignedBounds built with edit_transform_f below, so the box follows
                        // the group's orientation.
                        return debug_access.GetLocalBoundsTransformed(group.gdef.cdef,
                                                                      ToolBase.model.edit_transform_f_inv);
                    }
                });
            }
            Bounds? b;
            // TryGetAnswer succeeds only once the background computation finished; until then no
            // bounding box is drawn.
            if (selection.current_group_bounds.TryGetAnswer(out b))
            {
                if (b == null)
                    selection.current_group_bounds = null;
                else if (b.Value.extents != Vector3.zero)
                {
                    var bounds = b.Value;
                    // Bounds.Expand grows the box size by CURRENT_GROUP_BOUNDS_EXPAND on every
                    // axis before it is drawn.
                    bounds.Expand(CURRENT_GROUP_BOUNDS_EXPAND);
                    NotAlignedBounds nabounds = new NotAlignedBounds(bounds, ToolBase.model.edit_transform_f);

                    // Thickness 0 with use_uv gives one-pixel lines with UVs running along them,
                    // which the bounding-box material may use for a pattern.
                    OverlayBoxEdges(nabounds, selection.groupBoundingBoxMaterial, 0 /* thickness */, use_uv: true);
                }
            }

            // Only while no tool is in use: when the selection version differs from the last one
            // sent, the selection send below is scheduled as a one-shot event; that method checks
            // the versions again itself.
            if (clicking_status == 0)
            {
                if (!(selection.currently_selected.Version == selection.version_selection_in_sketchup))
                    SceneLoader.OneShotEvent(SendSelectionUpdateToSketchup);
            }

            // Undoes the hiding done by SuspendControllersUpdate or TemporarilyHideOverlays.
            if (!overlays.GetParent().activeSelf)
                overlays.GetParent().SetActive(true);
        }

        /// <summary>
        /// The overlays stay hidden only until the next OverlayStart, which reactivates the root
        /// object.
        /// </summary>
        public static void TemporarilyHideOverlays()
        {
            if (overlays != null)
            {
                var go = overlays.GetParent();
                if (go != null)
                    go.SetActive(false);
            }
        }

        /// <summary>
        /// Endpoints that are not finite after conversion to single precision draw nothing. A
        /// thickness of zero or less makes a two-vertex line mesh; a positive thickness places a
        /// cylinder overlay between the points.
        /// </summary>
        public static void OverlayEdge(Vector3d p1d, Vector3d p2d, Material mat, float thickness,
                                       bool use_uv = false, bool for_removal = false)
        {
            Vector3 p1 = p1d, p2 = p2d;
            if (!CheckFinite.IsFinite(p1) || !CheckFinite.IsFinite(p2))
                return;

            if (thickness <= 0)
            {
                Mesh mesh = OverlayMesh(mat, null, for_removal);
                mesh.vertices = new Vector3[] { p1, p2 };
                mesh.SetIndices(new[] { 0, 1 }, MeshTopology.Lines, 0);

                if (use_uv)
                {
                    /* Useful when needing straight lines with dotted patterns; note that simply using
                     * Material.textureScale does not work (at least, does not work well in fragment
                     * shaders). */
                    Vector3 vec = model.transform.TransformVector(p2d - p1d);
                    // U grows by 10 per world-space unit of edge length, measured after the model
                    // transform, so a pattern keeps its world size at any model scale. Example: an
                    // edge 0.5 world units long gets u from 0 to 5.
                    Vector2 uv2 = new Vector2(10.0f * vec.magnitude, 0);
                    // A non-finite length, for instance from an enormous edge, falls back to zero
                    // UVs.
                    if (!CheckFinite.IsFinite(uv2))
                        uv2 = Vector2.zero;
                    mesh.uv = new Vector2[] { Vector2.zero, uv2 };
                }
            }
            else
            {
                var cyl = overlays.NextOverlay(selection.cylinderPrefab);
                cyl.SetMaterial(mat);
                cyl.SetPosition(p1, p2, thickness);
            }
        }

        /// <summary>
        /// Instanced variant: the segment is appended to the batch held by oi instead of taking a
        /// new overlay.
        /// </summary>
        public static void OverlayEdge(O_InstancedEdgesBase oi, Vector3d p1d, Vector3d p2d)
        {
            oi.Add(p1d, p2d);
        }

        static int AlignmentOfEdge_Ref(Vector3d direction, out int dim)
        {
            /* Returns, via a bitfield, in which directions the edge is aligned. */
            bool x = Math.Abs(direction.x) > EPSILON;
            bool y = Math.Abs(direction.y) > EPSILON;
            bool z = Math.Abs(direction.z) > EPSILON;
            dim = (x ? 1 : 0) + (y ? 1 : 0) + (z ? 1 : 0);   /* 0 to 3 */
            // Example: direction (0.3, 0, -2) has x and z above EPSILON, so dim is 2 and the
            // bitfield is 1 + 4 = 5; a vector whose components are all within EPSILON gives 0 and
            // dim 0.
            return (x ? 1 : 0) + (y ? 2 : 0) + (z ? 4 : 0);
        }
        /// <summary>
        /// The direction is converted to the model referential first, so alignment is judged
        /// against the model's axes rather than the world axes.
        /// </summary>
        public static int AlignmentOfEdge(Vector3d direction, out int dim)
        {
            /* Returns, via a bitfield, in which directions the edge is aligned.  'direction' is
             * a direction VECTOR, i.e. not a position relative to the origin (p2 - p1). */
            return AlignmentOfEdge_Ref(
                model.VectorToReferential(direction), out dim);
        }

        public static void OverlayEdgeForAlignment(Vector3d v1d, Vector3d v2d, float thickness,
                                                   bool thick_dashed = false, bool force_gray = false)
        {
            /* This should be readjusted every frame, because the lengths change as we move the
             * review, and we need a reasonably scale for the drawings.
             *
             * force_gray is now used for planes, because we specifically lock planes (on demand)
             * and this is shown by drawing a rectangle with the plane.
             */
            Vector3d p1 = model.PositionToReferential(v1d);
            // In the referential, a guide along a model axis has exactly zero in its other
            // components, so AlignmentOfEdge_Ref reports dim 1 for it.
            Vector3d p2 = model.PositionToReferential(v2d);


            int dim;
            int direction = AlignmentOfEdge_Ref(p2 - p1, out dim);

            // Gray forces bitfield 0, and a planar (dim 2) guide is treated as dim 0, so it gets
            // neither the corner drawing nor the straight-guide bookkeeping; a dim 1 guide still
            // records its straight-guide length.
            if (force_gray)
            {
                direction = 0;
                dim = dim == 2 ? 0 : dim;
            }

            // The bitfield, 0 to 7, indexes the color table directly.
            Color col = Selection.COLOR_FOR_ALIGNMENT[direction];
            /* Key: 1 = x, 2 = y, 4 = z; e.g. 0 = gray, 1 = red, 6 = cyan... */

            Material mat = Selection.GetMaterial(col);
            // A guide with two non-zero components lies in a coordinate plane. It is drawn as a
            // small right-angle corner at p2 plus deferred partial squares, and the diagonal
            // itself is shortened or left out.
            if (dim == 2)
            {
                Vector3d p1bis = p1;
                Vector3d p2bis = p2;
                bool draw_current = true;

                /* Compute the smallest scale factor such that (p2-p1)*factor is large enough for
                 * our purpose, which is that the components are always larger than 'm' (possibly
                 * after moving them apart a little bit, like 2*m).
                 */
                double m = selection.DistanceVertexMin();
                double factor_max = 1.0;
                // For each axis whose span exceeds m, p2bis is pulled to within m of p1bis on that
                // axis, and factor_max keeps the smallest m/span. Example: m = 0.1, p1 = (0,0,0),
                // p2 = (0.5,0,0.2): spans 0.5 and 0.2 give p2bis = (0.1,0,0.1) and factor_max =
                // min(0.2, 0.5) = 0.2.
                for (int i = 0; i < 3; i++)
                    if (Math.Abs(p2bis[i] - p1bis[i]) > m)
                    {
                        double f = m / Math.Abs(p2bis[i] - p1bis[i]);
                        factor_max = Math.Min(factor_max, f);
                        p2bis[i] = p1bis[i] + (p2bis[i] > p1bis[i] ? m : -m);
                    }
                // Thin guides have their diagonal start moved to p1 + (p2-p1)*factor_max, which in
                // the example above is (0.1, 0, 0.04). The diagonal is skipped when no span
                // exceeded m, because factor_max stayed 1.
                if (thickness == 0)
                {
                    if (factor_max < 1.0)
                        p1 += (p2 - p1) * factor_max;
                    else
                        draw_current = false;
                }

                // c1 and c2 are the other two corners of the small rectangle with opposite corners
                // p1bis and p2bis, made by swapping component i2 between them: x when the x bit is
                // set, otherwise z. In the example, c1 = (0.1,0,0) and c2 = (0,0,0.1).
                Vector3d c1 = p1bis, c2 = p2bis;
                int i2 = (direction & 1) == 1 ? 0 : 2;   /* x or z */
                c1[i2] = p2bis[i2];
                c2[i2] = p1bis[i2];

                /* Convert to global coordinates */
                p1bis = model.ReferentialToPosition(p1bis);
                // All four corners go back to model positions so the overlays below are placed
                // like every other edge.
                c1 = model.ReferentialToPosition(c1);
                p2bis = model.ReferentialToPosition(p2bis);
                c2 = model.ReferentialToPosition(c2);

                // The sides from p1bis wait for OverlayDone through overlay_finished, because
                // _OverlayEdgePartialSquare reads straight_guides_length, which holds this frame's
                // maximum only after every guide has been added.
                overlay_finished += () => _OverlayEdgePartialSquare(p1bis, c1, mat);
                overlay_finished += () => _OverlayEdgePartialSquare(p1bis, c2, mat);

                /* Then two lines out of p2 in the same plane so as to form a 90-degree angle. */
                OverlayEdge(c1, p2bis, mat, 0);
                OverlayEdge(p2bis, c2, mat, 0);

                // Only a thin guide whose spans all fit within m stops here; a thick one, or one
                // with a shortened diagonal, falls through and draws the line.
                if (!draw_current)
                    return;
            }
            else if (dim == 1 && thickness == 0)
            {
                /* As an alternative, we must register that we just drew a "straight guides" ray.
                 * We'll add a partial square to it later, but only if there is no further ray at
                 * that moment.
                 */
                double straight_guides_l;
                // _AxisDirection gives the dominant signed axis and its extent. Keeping the
                // per-direction maximum lets _OverlayEdgePartialSquare shorten or omit a square
                // side that a ray already covers.
                var straight_guides_dir = _AxisDirection(p1, p2, out straight_guides_l);
                straight_guides_length[straight_guides_dir] = 
                        Math.Max(straight_guides_length[straight_guides_dir], straight_guides_l);
            }

            /* Draw the guiding line itself, and dashed if 'thick_dashed' is set. */
            v1d = model.ReferentialToPosition(p1);	/* put back in absolute coordinates */
            // v1d now holds p1, which the planar branch may have moved toward p2.
            if (thick_dashed)
            {
                mat = Selection.GetThickDashedLineMaterial(col);
                // Dashed guides run from v2d to v1d, so the UV origin and the start of the dash
                // pattern sit at v2d.
                OverlayEdge(v2d, v1d, mat, 0, use_uv: true);
            }
            else
                OverlayEdge(v1d, v2d, mat, thickness);
        }

        /// <summary>
        /// Returns which of the six signed axes has the largest signed component of p2 - p1 (0 to 2
        /// for +x, +y, +z; 3 to 5 for -x, -y, -z), and that component as 'length'; ties keep the
        /// earlier axis. Example: a difference of (0.2, -0.7, 0.1) gives direction 4 and length
        /// 0.7, and a zero difference gives direction 0 and length 0.
        /// </summary>
        private static int _AxisDirection(Vector3d p1, Vector3d p2, out double length)
        {
            Vector3d diff = p2 - p1;

            length = diff.x;                    /* at least 'diff.x' */
            int direction = 0;                  /* default, most positive for now */
            if (diff.y > length)                /* more positive */
            {
                length = diff.y;
                direction = 1;
            }
            if (diff.z > length)                /* more positive */
            {
                length = diff.z;
                direction = 2;
            }
            if (-diff.x > length)               /* more negative */
            {
                length = -diff.x;
                direction = 3;
            }
            if (-diff.y > length)               /* more negative */
            {
                length = -diff.y;
                direction = 4;
            }
            if (-diff.z > length)               /* more negative */
            {
                length = -diff.z;
                direction = 5;
            }
            // The largest of a set of values and their negations is never negative, so this
            // assertion can only trip on NaN input.
            Debug.Assert(length >= 0);
            return direction;
        }

        /// <summary>
        /// Runs from overlay_finished in OverlayDone. When this frame recorded a straight-guide ray
        /// at least as long in the same direction slot, the side is omitted; a shorter ray makes
        /// the side start where the ray ends. Example: a side of length 0.1 along +x with a +x ray
        /// of 0.04 is drawn only over its last 0.06.
        /// </summary>
        private static void _OverlayEdgePartialSquare(Vector3d p1, Vector3d p2, Material mat)
        {
            double length;
            var direction = _AxisDirection(p1, p2, out length);

            /* Draw a partial square if there is no 'straight guides' ray in that direction. */
            double gl = straight_guides_length[direction];
            if (gl > 0)
            {
                if (gl >= length)
                    return;
                p1 += (p2 - p1).normalized * gl;
            }
            OverlayEdge(p1, p2, mat, 0);
        }

        /// <summary>
        /// Non-positive lengths draw nothing.
        /// </summary>
        public static void OverlayRay(Ray ray, float length, Material line_mat)
        {
            if (length > 0)
            {
                /* Restrict enormous lengths: to be within the workplan's 1 km limit if 'length'
                 * is infinite, and to some minimum in any case.
                 */
                float limit = 1000.0f / model.transform.localScale.y;
                // The limit is 1000 world units expressed in model units, and never more than
                // 100000. Example: with model scale 0.01 an infinite length becomes 100000; at
                // scale 1 it becomes 1000.
                length = Mathf.Min(length, limit, 100000.0f);
                OverlayEdge(ray.origin, ray.origin + length * ray.direction, line_mat, 0);
            }
        }

        /// <summary>
        /// Forwards the loop's vertices to the enumerable overload, which copies them to single
        /// precision.
        /// </summary>
        public static void OverlayLoop(FaceDefinition.Loop loop, Material mat, bool closed = true,
                                       float thickness = 0f, bool for_removal = false)
        {
            OverlayLoop(loop.EnumVertices(), mat, closed, thickness, for_removal);
        }

        public static void OverlayLoop(O_InstancedEdgesBase oi, FaceDefinition.Loop loop)
        {
            OverlayLoop(oi, loop.EnumVertices());
        }

        /* When used with thick lines, interpret the points as the middle of the lines. */
        public static void OverlayLoop(IEnumerable<Vector3d> loop, Material mat, bool closed = true,
                                       float thickness = 0f, bool for_removal = false)
        {
            var list = new List<Vector3>();
            foreach (var p in loop)
                list.Add(p);
            OverlayLoop(list, mat, closed, thickness, for_removal);
        }

        /// <summary>
        /// Emits one segment per consecutive pair, then a closing segment from the last point back
        /// to the first. previous_point ends up holding the first point and first_point the latest
        /// one. An empty loop adds nothing; a single point adds one zero-length segment.
        /// </summary>
        public static void OverlayLoop(O_InstancedEdgesBase oi, IEnumerable<Vector3d> loop)
        {
            Vector3? previous_point = null;
            Vector3 first_point = Vector3.zero;
            foreach (var p in loop)
            {
                Vector3 next_point = (Vector3d)p;
                if (previous_point == null)
                    previous_point = next_point;
                else
                    oi.Add(first_point, next_point);
                first_point = next_point;
            }
            if (previous_point != null)
                oi.Add(first_point, previous_point.Value);
        }

        /// <summary>
        /// Thin loops become one LineStrip mesh whose index list repeats 0 at the end when closed.
        /// Example: 4 points, closed, give indices 0, 1, 2, 3, 0.
        /// </summary>
        public static void OverlayLoop(List<Vector3> loop, Material mat, bool closed = true,
                                       float thickness = 0f, bool for_removal = false)
        {
            if (thickness <= 0)
            {
                Mesh mesh = OverlayMesh(mat, null, for_removal);
                MeshMaker.SetVerticesAndIndexFormat(mesh, loop);
                int count = loop.Count;
                int[] triangles = new int[count + (closed ? 1 : 0)];
                for (int i = 0; i < count; ++i)
                    triangles[i] = i;
                if (closed)
                    triangles[count] = 0;
                mesh.SetIndices(triangles, MeshTopology.LineStrip, 0);
            }
            else
            {
                // Thick loops become one cylinder per edge: when closed, the first edge runs from
                // the last point to the first, otherwise edges start from point 0 and the closing
                // edge is left out.
                int n = loop.Count;
                Vector3d prev_point = (Vector3d)loop[closed ? n - 1 : 0];
                for (int i = (closed ? 0 : 1); i < n; i++)
                {
                    Vector3d current_point = (Vector3d)loop[i];
                    OverlayEdge(prev_point, current_point, mat, thickness);
                    prev_point = current_point;
                }
            }
        }

        public static void OverlaySquareOnPlane(Vector3d center, Vector3d normal, double edge_size,
                                                Material mat, float thickness = 0.0f)
        {
            Vector3d v1;

            /* Compute a first line v1 in the plane.  We should avoid computing the normalial in
             * too steep angles, for bad numerical stability reasons, which is why we take this
             * strange test.
             */
            if (normal.y * normal.y * 0.3 > normal.x * normal.x + normal.z * normal.z)
            {
                /* Normal pointing mostly up or down */
                v1 = new Vector3d(0, -normal.z, normal.y);
            }
            else
            {
                /* Normal mostly horizontal */
                v1 = new Vector3d(-normal.z, 0, normal.x);
            }

            // v1 is perpendicular to the normal in both branches (its dot product with the normal
            // is zero) and is scaled to half the edge size. Because v2 = normal × v1 has length
            // |normal|·|v1|, both half-sides equal edge_size/2 only for a unit normal. Example:
            // normal (0,1,0) takes the first branch with v1 along z. A zero normal gives NaN
            // corners, which OverlayEdge skips.
            v1 = v1 * 0.5 * edge_size / v1.magnitude;
            /* Compute v2 as normal to the two others */
            Vector3d v2 = Vector3d.Cross(normal, v1);

            /* Draw the four edges of the square around 'center' */
            OverlayEdge(center - v1 - v2, center - v1 + v2, mat, thickness);
            OverlayEdge(center - v1 + v2, center + v1 + v2, mat, thickness);
            OverlayEdge(center + v1 + v2, center + v1 - v2, mat, thickness);
            OverlayEdge(center + v1 - v2, center - v1 - v2, mat, thickness);
        }


        /// <summary>
        /// Hidden edges are thin lines drawn with UVs along their length, using
        /// selection.hiddenEdgeMaterial.
        /// </summary>
        public static void OverlayHiddenEdge(Vector3d p1, Vector3d p2)
        {
            OverlayEdge(p1, p2, selection.hiddenEdgeMaterial, 0, use_uv: true);
        }

        /// <summary>
        /// The shift is given in world units and converted to model units through the model's y
        /// scale, then applied along rotation * up. Example: a shift of 0.01 at model scale 0.5
        /// moves the point 0.02 model units.
        /// </summary>
        protected static Vector3d ShiftUpwards(Vector3d position, Quaternion rotation, float shift_upwards)
        {
            shift_upwards /= model.transform.localScale.y;
            Vector3 up = rotation * new Vector3(0, shift_upwards, 0);
            return position + new Vector3d(up);
        }

        public void OverlayPointer(Vector3d position, Quaternion rotation, float shift_upwards,
                                   O_Pointer.EMirror mirror=O_Pointer.EMirror.None)
        {
            this.OverlayPointer(ShiftUpwards(position, rotation, shift_upwards),
                           rotation, mirror);
        }

        /// <summary>
        /// Reads the prefab from the GrayTool component on this tool's own object.
        /// </summary>
        public GameObject GetToolPrefab()
        {
            var grayTool = GetComponent<GrayTool>();
            return grayTool.toolPrefab.gameObject;
        }

        /// <summary>
        /// Draws this tool's pointer prefab, taken from its GrayTool component.
        /// </summary>
        public void OverlayPointer(Vector3d position, Quaternion rotation, O_Pointer.EMirror mirror = O_Pointer.EMirror.None)
        {
            var grayTool = GetComponent<GrayTool>();
            var ptr = grayTool.toolPrefab;
            OverlayPointer(position, rotation, ptr, mirror);
        }

        /// <summary>
        /// Each call takes another overlay for the prefab from the current list and positions it,
        /// so it only works between OverlayStart and OverlayDone.
        /// </summary>
        public static O_Pointer OverlayPointer(Vector3d position, Quaternion rotation,
            O_Pointer prefab, O_Pointer.EMirror mirror = O_Pointer.EMirror.None)
        {
            Debug.Assert(prefab != null);
            var ptr = overlays.NextOverlay(prefab);
            ptr.SetPosition(position, rotation, mirror);
            return ptr;
        }

        public static O_Pointer OverlayPointer(Vector3d position, Quaternion rotation,
            O_Pointer prefab, float shift_upwards)
        {
            return OverlayPointer(
                ShiftUpwards(position, rotation, shift_upwards),
                rotation, prefab);
        }

        /// <summary>
        /// Same as above, and also assigns a material to the pointer.
        /// </summary>
        public static O_PointerWithMat OverlayPointer(Vector3d position, Quaternion rotation,
            O_PointerWithMat prefab, Material mat, O_Pointer.EMirror mirror = O_Pointer.EMirror.None)
        {
            Debug.Assert(prefab != null && mat != null);
            var ptr = overlays.NextOverlay(prefab);
            ptr.SetPosition(position, rotation, mirror);
            ptr.SetMaterial(mat);
            return ptr;
        }

        /// <summary>
        /// Same as above, and also sets a color on the pointer.
        /// </summary>
        public static O_PointerWithColor OverlayPointer(Vector3d position, Quaternion rotation,
            O_PointerWithColor prefab, Color col, O_Pointer.EMirror mirror = O_Pointer.EMirror.None)
        {
            Debug.Assert(prefab != null);
            var ptr = overlays.NextOverlay(prefab);
            ptr.SetPosition(position, rotation, mirror);
            ptr.color = col;
            return ptr;
        }

        /// <summary>
        /// Builds a two-sided quad: the four vertices are duplicated, and the copy gets negated
        /// normals and reversed winding (4,6,5 and 4,7,6 against 0,1,2 and 0,2,3), so it is lit
        /// correctly from either side. The points must go around the quad in order.
        /// </summary>
        protected static void OverlayUVRectangle(Vector3d p1, Vector2 uv1, Vector3d p2, Vector2 uv2,
                                                 Vector3d p3, Vector2 uv3, Vector3d p4, Vector2 uv4,
                                                 Material mat)
        {
            Vector3d cross = Vector3d.Cross(p3 - p1, p2 - p1);     /* normal of the rectangle */
            double cross_len = cross.magnitude;

            /* If p1, p2 and p3 are aligned, the cross product will be zero. */
            if (cross_len < EPSILON * EPSILON)
                return;

            // cross_len was checked above against EPSILON squared, so this division is bounded;
            // nearly collinear p1, p2, p3 draw nothing.
            Vector3 perp = (Vector3)(cross / cross_len);      /* the normalized normal */

            Mesh mesh = OverlayMesh(mat);
            mesh.vertices = new[] { (Vector3)p1, (Vector3)p2, (Vector3)p3, (Vector3)p4,
                                    (Vector3)p1, (Vector3)p2, (Vector3)p3, (Vector3)p4 };
            mesh.normals = new[] { perp, perp, perp, perp,
                                   -perp, -perp, -perp, -perp };
            mesh.uv = new[] { uv1, uv2, uv3, uv4,
                              uv1, uv2, uv3, uv4};
            mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3,
                                         4, 6, 5, 4, 7, 6 };
        }

        /// <summary>
        /// Materials whose shader has no _Color property report gray.
        /// </summary>
        public static Color GetMaterialColor(Material mat)
        {
            if (mat.HasProperty("_Color"))
                return mat.color;
            else
            {
                /* unknown color, question mark ? */
                return Color.gray;
            }
        }
        /// <summary>
        /// The border color is the fill color moved 70% toward black, e.g. red (1,0,0) gives
        /// (0.3,0,0); a null fill material gives a null border material.
        /// </summary>
        static Material EdgeOfPolygonMaterial(Material mat)
        {
            if (mat == null)
                return null;

            return Selection.GetMaterial(Color.Lerp(GetMaterialColor(mat), Color.black, 0.7f));
        }

        public static void OverlayConvexPolygon(Vector3d[] border, Vector3 normal, Material mat,
                                                Material mat2 = null, bool includes_edges = true)
        {
            /* a simple one only based on triangulations so available for convex polys,
             * double sense can be visualized for double-sided materials   (a bit ugly;
             * it is in any case not recommended to provide double-sided face from
             * irregular model)
             *
             * NOTE: normal needs to be non-zero
             *
             */
            if (border.Length < 3)
                return;

            float normlength = normal.magnitude;

            // A normal no longer than EPSILON skips the fill but still draws the border; a fill
            // whose triangles all collapsed on duplicate points returns without drawing the
            // border.
            if (normlength > ToolBase.EPSILON)
            {
                var builder = new PolygonBuilder();
                builder.AddConvexPolygon(border, normal / normlength);
                if (!builder.BuildMesh(mat, mat2))
                    return;
            }

            if (includes_edges)
                OverlayLoop(border, EdgeOfPolygonMaterial(mat));
        }

        /// <summary>
        /// Wraps the border in a temporary FaceDefinition with the default material, then
        /// triangulates it through OverlayFace, so non-convex borders and the one-side option are
        /// handled there. Fewer than two points draw nothing.
        /// </summary>
        public static void OverlayPolygon(Vector3d[] border, AffineSpace.Plane plane,
            Material mat, bool? sides = null)
        {
            if (border.Length < 2)
                return;
            var reference = model.materials.GetDefaultMaterial();
            var loop = new FaceDefinition.Loop(border, null, null);
            OverlayFace(new FaceDefinition(0, loop, null, plane, reference, reference), mat, sides: sides);
        }

        /// <summary>
        /// The quad is split into triangles (p1,p2,p3) and (p1,p3,p4), so the points must go around
        /// it; the four edges are added only when oie is given.
        /// </summary>
        public static void OverlayRectangle(O_InstancedFaces oif, Vector3d p1, Vector3d p2,
                Vector3d p3, Vector3d p4, O_InstancedEdgesBase oie = null)
        {
            oif.Add(p1, p2, p3);
            oif.Add(p1, p3, p4);

            if (oie != null)
            {
                oie.Add(p1, p2);
                oie.Add(p2, p3);
                oie.Add(p3, p4);
                oie.Add(p4, p1);
            }
        }

        /// <summary>
        /// Fan triangulation from border[0]: n points give n - 2 triangles, so the border must be
        /// convex and non-empty.
        /// </summary>
        public static void OverlayConvexPolygon(O_InstancedFaces oif, Vector3d[] border, O_InstancedEdgesBase oie = null)
        {
            Vector3d p1 = border[0];
            for (int i = 2; i < border.Length; ++i)
                oif.Add(p1, border[i - 1], border[i]);

            if (oie != null)
                OverlayLoop(oie, border);
        }

        /// <summary>
        /// All six faces go into one PolygonBuilder mesh; when edges are wanted, AddBox draws each
        /// face's border as its own loop while adding the faces.
        /// </summary>
        public static void OverlayBox(NotAlignedBounds nabounds, Material mat,
                                      Material mat2 = null, bool includes_edges = true,
                                      bool single_sided = false)
        {
            Material border_mat = includes_edges ? EdgeOfPolygonMaterial(mat) : null;
            var builder = new PolygonBuilder { singleSided = single_sided };

            builder.AddBox(nabounds, border_mat);
            builder.BuildMesh(mat, mat2);
        }

        /// <summary>
        /// Each pass rotates dx, dy, dz so every axis in turn becomes the face normal. The inner
        /// loop draws the +dx face and then the -dx face by negating dx, each with UVs from 0 to 1;
        /// two negations leave dx with its original sign.
        /// </summary>
        public static void OverlayUVBox(NotAlignedBounds nabounds, Material mat)
        {
            Vector3d center = (Vector3d)nabounds.center;
            Vector3d dx = (Vector3d)nabounds.dx;
            Vector3d dy = (Vector3d)nabounds.dy;
            Vector3d dz = (Vector3d)nabounds.dz;

            for (int i = 0; i < 3; i++)
            {
                Vector3d tmp = dx;
                dx = dy;
                dy = dz;
                dz = tmp;  /* pass around */

                for (int j = 0; j < 2; j++)
                {
                    OverlayUVRectangle(
                        center + dx - dy - dz, new Vector2(0, 0),
                        center + dx - dy + dz, new Vector2(0, 1),
                        center + dx + dy + dz, new Vector2(1, 1),
                        center + dx + dy - dz, new Vector2(1, 0),
                        mat);
                    dx = -dx;
                }
            }
        }

        /// <summary>
        /// Same axis rotation as above; the two opposite faces list their corners in opposite
        /// orders, so their triangles face opposite ways.
        /// </summary>
        public static void OverlayBox(O_InstancedFaces oif, NotAlignedBounds nabounds)
        {
            Vector3d center = (Vector3d)nabounds.center;
            Vector3d dx = (Vector3d)nabounds.dx;
            Vector3d dy = (Vector3d)nabounds.dy;
            Vector3d dz = (Vector3d)nabounds.dz;

            for (int i = 0; i < 3; i++)
            {
                Vector3d tmp = dx;
                dx = dy;
                dy = dz;
                dz = tmp; /* pass around */

                OverlayRectangle(oif, center + dx - dy - dz, center + dx + dy - dz,
                                 center + dx + dy + dz, center + dx - dy + dz);
                OverlayRectangle(oif, center - dx - dy - dz, center - dx - dy + dz,
                                 center - dx + dy + dz, center - dx + dy - dz);
            }
        }

        /// <summary>
        /// An axis-aligned Bounds is wrapped with an identity matrix and drawn like any
        /// NotAlignedBounds.
        /// </summary>
        public static void OverlayBoxEdges(Bounds bounds, Material mat, float thickness,
                                           bool use_uv = false, bool for_removal = false)
        {
            OverlayBoxEdges(new NotAlignedBounds(bounds, Matrix4x4.identity),
                            mat, thickness, use_uv, for_removal);
        }

        /// <summary>
        /// Each pass draws the four edges parallel to the current dx, then rotates dx to dy to dz;
        /// three passes give all twelve edges of the box.
        /// </summary>
        public static void OverlayBoxEdges(NotAlignedBounds nabounds, Material mat, float thickness,
                                           bool use_uv = false, bool for_removal = false)
        {
            Vector3d center = (Vector3d)nabounds.center;
            Vector3d dx = (Vector3d)nabounds.dx;
            Vector3d dy = (Vector3d)nabounds.dy;
            Vector3d dz = (Vector3d)nabounds.dz;

            for (int i = 0; i < 3; i++)
            {
                OverlayEdge(center + dx - dy - dz, center - dx - dy - dz, mat, thickness,
                            use_uv, for_removal);
                OverlayEdge(center + dx - dy + dz, center - dx - dy + dz, mat, thickness,
                            use_uv, for_removal);
                OverlayEdge(center + dx + dy - dz, center - dx + dy - dz, mat, thickness,
                            use_uv, for_removal);
                OverlayEdge(center + dx + dy + dz, center - dx + dy + dz, mat, thickness,
                            use_uv, for_removal);
                Vector3d tmp = dx;
                dx = dy;
                dy = dz;
                dz = tmp; /* passed around */
            }
        }

        public static void OverlayBoxEdges(O_InstancedEdgesBase oie, NotAlignedBounds nabounds)
        {
            Vector3d center = (Vector3d)nabounds.center;
            Vector3d dx = (Vector3d)nabounds.dx;
            Vector3d dy = (Vector3d)nabounds.dy;
            Vector3d dz = (Vector3d)nabounds.dz;

            for (int i = 0; i < 3; i++)
            {
                OverlayEdge(oie, center + dx - dy - dz, center - dx - dy - dz);
                OverlayEdge(oie, center + dx - dy + dz, center - dx - dy + dz);
                OverlayEdge(oie, center + dx + dy - dz, center - dx + dy - dz);
                OverlayEdge(oie, center + dx + dy + dz, center - dx + dy + dz);
                Vector3d tmp = dx;
                dx = dy;
                dy = dz;
                dz = tmp;     /* passed around */
            }
        }

        /// <summary>
        /// Boxes in an instanced batch are added whole rather than edge by edge.
        /// </summary>
        public static void OverlayBoxEdges(O_InstancedBoxEdges oib, NotAlignedBounds nabounds)
        {
            oib.Add(nabounds);
        }

        /// <summary>
        /// Triangulates a face with holes and builds it as a thin slab: a back and a front copy of
        /// the points, each offset along the plane normal, with opposite windings. 'sides' can
        /// collapse one of the two, tex_uv adds UVs and transform moves the points first.
        /// </summary>
        public static void OverlayFace(FaceDefinition face_def, Material mat,
                                       Material mat2 = null, bool? sides = null,
                                       Matrix4x4? tex_uv = null, Matrix4x4d? transform = null)
        {
            // The loop and every hole are flattened onto the face plane, triangulated in 2D, and
            // the triangulator's point list is lifted back to 3D with UnreduceFromPlane.
            Triangulator4 tri = new Triangulator4(face_def.ReduceOnPlane(face_def.loop));
            if (face_def.holes != null)
                foreach (var hole in face_def.holes)
                    tri.AddHole(face_def.ReduceOnPlane(hole));
            var indices = tri.Triangulate();
            var reduced_points = tri.GetPoints();
            var points = face_def.UnreduceFromPlane(reduced_points);
            // The optional transform is applied after the points are back in 3D, in single
            // precision.
            if (transform != null)
            {
                var matrix = (Matrix4x4)transform.Value;
                for (int i = 0; i < points.Length; i++)
                    points[i] = matrix.MultiplyPoint(points[i]);
            }
            // The first copy lies PolygonThickness behind the plane with the reversed normal, the
            // second in front with the plane normal; 'start' is the index of the first front
            // vertex.
            var back_points = new List<Vector3>();
            var normals = new List<Vector3>();
            var normal = (Vector3)face_def.plane.normal;
            normal.Normalize();
            var margin = normal * PolygonBuilder.PolygonThickness;
            foreach (var p in points)
            {
                back_points.Add(p - margin);
                normals.Add(-normal);
            }
            int start = back_points.Count;
            foreach (var p in points)
            {
                back_points.Add(p + margin);
                normals.Add(normal);
            }
            int n = indices.Count;
            var indices2 = new int[n * 2];
            // The first half of indices2 keeps the triangulator's winding on the back copy; the
            // second half points into the front copy with its last two indices swapped, reversing
            // the winding.
            for (int i = 0; i < n; i += 3)
            {
                indices2[i] = indices[i];
                indices2[i + 1] = indices[i + 1];
                indices2[i + 2] = indices[i + 2];
                indices2[n + i] = indices[i] + start;
                indices2[n + i + 1] = indices[i + 2] + start;
                indices2[n + i + 2] = indices[i + 1] + start;
            }

            // When 'sides' is set, every triangle of one half gets all three indices equal to its
            // first vertex, which gives it zero area so it draws nothing. true collapses the first
            // half (the back copy) and false the second (the front copy).
            if (sides != null)
            {
                int off = sides.Value ? 0 : n;
                for (int i = 0; i < n; i += 3)
                {
                    var v = indices2[off + i];
                    indices2[off + i + 1] = v;
                    indices2[off + i + 2] = v;
                }
            }

            var mesh = OverlayMesh(mat, mat2);
            MeshMaker.SetVerticesAndIndexFormat(mesh, back_points);
            mesh.SetNormals(normals);
            // UVs come from each offset point transformed by tex_uv; the conversion to Vector2
            // keeps x and y and drops z.
            if (tex_uv != null)
            {
                var uvs = new List<Vector2>();
                foreach (var v1 in back_points)
                {
                    var v2 = tex_uv.Value.MultiplyPoint3x4(v1);   /* still not 3D, Z == 0 */
                    uvs.Add(v2);
                }
                CheckFinite.Check(uvs);
                mesh.SetUVs(0, uvs);
            }
            mesh.SetTriangles(indices2, 0);
        }

        public static void OverlayFace(O_InstancedFaces oi, FaceDefinition face_def)
        {
            OverlayFace(oi.Add, face_def);
        }

        public static void OverlayFace(O_InstancedSelFaces oi, FaceDefinition face_def)
        {
            OverlayFace(oi.Add, face_def);
        }

        /// <summary>
        /// Same triangulation as above, but each triangle is handed to 'add' on the plane itself:
        /// one copy, with no offset and no normals.
        /// </summary>
        static void OverlayFace(Action<Vector3, Vector3, Vector3> add, FaceDefinition face_def)
        {
            Triangulator4 tri = new Triangulator4(face_def.ReduceOnPlane(face_def.loop));
            if (face_def.holes != null)
                foreach (var hole in face_def.holes)
                    tri.AddHole(face_def.ReduceOnPlane(hole));
            var indices = tri.Triangulate();
            var reduced_points = tri.GetPoints();
            var points = face_def.UnreduceFromPlane(reduced_points);
            int n = indices.Count;
            for (int i = 0; i < n; i += 3)
            {
                add(points[indices[i]], points[indices[i + 1]], points[indices[i + 2]]);
            }
        }

        /// <summary>
        /// Every mesh-based helper goes through here: it takes an empty mesh overlay, marks it with
        /// for_removal and returns a new mesh with the given materials for the caller to fill.
        /// </summary>
        public static Mesh OverlayMesh(Material mat, Material mat2 = null, bool for_removal = false)
        {
            O_Mesh ptr = overlays.NextOverlay(selection.emptyMeshPrefab);
            ptr.overlay_for_removal = for_removal;
            return ptr.NewMesh(mat, mat2);
        }

        /// <summary>
        /// Generic overlay method for O_Instanced.
        /// </summary>
        public static T OverlayInstanced<T>(T prefab, Material mat, bool for_removal = false) where T : O_Instanced
        {
            // Takes an instanced overlay for the prefab, assigns its material, checks it and
            // starts a new batch; the caller then adds elements to the returned object.
            T oi = overlays.NextOverlay(prefab);
            oi.overlay_for_removal = for_removal;
            oi.material = mat;
            oi.CheckInstancedMaterial();
            oi.StartAdding();
            return oi;
        }

        /// <summary>
        /// Fills the face through OverlayFace, then outlines its loop and holes with the darker
        /// border material.
        /// </summary>
        public static void OverlayGeneralPolygon(FaceDefinition face_def, Material mat,
                                                 Material mat2 = null,
                                                 float thickness = 0)
        {
            ToolBase.OverlayFace(face_def, mat, mat2);
            OverlayGeneralPolygonBorder(face_def, mat, thickness);
        }

        public static void OverlayGeneralPolygon(O_InstancedFaces oif, O_InstancedEdgesBase oie,
                                                 FaceDefinition face_def)
        {
            ToolBase.OverlayFace(oif, face_def);
            OverlayGeneralPolygonBorder(oie, face_def);
        }

        /// <summary>
        /// Same darkening as EdgeOfPolygonMaterial, but here mat must not be null; every hole gets
        /// its own border loop.
        /// </summary>
        public static void OverlayGeneralPolygonBorder(FaceDefinition face_def, Material mat,
                                                 float thickness = 0, bool for_removal = false)
        {
            Material border_mat = Selection.GetMaterial(
                                                Color.Lerp(GetMaterialColor(mat),
                                                             Color.black, 0.7f));
            /* Loop */
            OverlayLoop(face_def.loop, border_mat, thickness: thickness, for_removal: for_removal);

            /* Holes */
            if (face_def.holes != null)
                foreach (var hole in face_def.holes)
                    OverlayLoop(hole, border_mat, thickness: thickness, for_removal: for_removal);
        }

        public static void OverlayGeneralPolygonBorder(O_InstancedEdgesBase oi, FaceDefinition face_def)
        {
            /* Loop */
            OverlayLoop(oi, face_def.loop);

            /* Holes */
            if (face_def.holes != null)
                foreach (var hole in face_def.holes)
                    OverlayLoop(oi, hole);
        }

        /// <summary>
        /// Formats a length in model meters according to model.length_format. 'cms' ends up as the
        /// value counted in the smallest step shown, and a "~ " prefix is added when that count is
        /// not a whole number.
        /// </summary>
        public static string Distance2Text(double distance, bool use_tilde_if_not_precise = true,
                                           bool extra_precision = false)
        {
            /* First compute the value in the smallest displayed unit, as a floating-point number.
             */
            double cms;
            string s;

            switch (model.length_format)
            {
                case Model.LengthFormat.Engineering:
                    // Engineering: decimal feet. A value within EPSILON of a whole number prints
                    // without decimals, e.g. 3.048 m gives 10'; otherwise two decimals (three with
                    // extra_precision), and cms counts hundredths (thousandths) of a foot for the
                    // tilde test.
                    double feet = distance / 0.3048;        /* 0.3048m == 1ft */
                    if (Math.Abs(feet - (int)(feet + 0.5f)) < EPSILON)
                        return String.Format("{0:F0}'", feet);
                    s = String.Format(
                            extra_precision ? "{0:F3}'" : "{0:F2}'",
                            feet);
                    cms = feet * (extra_precision ? 1000 : 100);
                    break;
                case Model.LengthFormat.Architectural:
                case Model.LengthFormat.Fractional:  /* 0.0254/8 is the smallest fractional length */
                    // Architectural and Fractional count eighths of an inch: the count is rounded,
                    // its low three bits pick one of the fraction glyphs below, and the rest gives
                    // whole inches.
                    cms = 8.0 * (distance / 0.0254);        /* 0.0254m == 1inch */
                    int int_eighths = (int)(cms + 0.5);
                    string eighths = "";
                    switch (int_eighths & 7)
                    {
                        case 1: eighths = " \u215b"; break;
                        case 2: eighths = " \u00bc"; break;
                        case 3: eighths = " \u215c"; break;
                        case 4: eighths = " \u00bd"; break;
                        case 5: eighths = " \u215d"; break;
                        case 6: eighths = " \u00be"; break;
                        case 7: eighths = " \u215e"; break;
                    }
                    // Architectural also splits whole feet from the inches. Example: 1 m is 314.96
                    // eighths, rounded to 315; 315 & 7 = 3 selects case 3, and 39 inches become 3
                    // feet 3 inches, with the tilde because 314.96 is not a whole count.
                    int inches = int_eighths / 8;
                    int int_feet = 0;
                    if (model.length_format == Model.LengthFormat.Architectural)
                    {
                        int_feet = inches / 12;
                        inches %= 12;
                    }
                    // Values with no fraction get four spaces of padding in place of a fraction
                    // glyph.
                    string pad = (eighths == "") ? "    " : "";
                    if (int_feet == 0)
                        s = string.Format("{0}{1}''{2}", inches, eighths, pad);
                    else
                        s = string.Format("{0}' {1}{2}''{3}", int_feet, inches, eighths, pad);
                    break;

                // Decimal: from 0.99999 m up, meters with two decimals (three with
                // extra_precision), where cms counts centimeters (millimeters); below that, whole
                // millimeters. Example: 0.4567 m prints "~ 457 mm" because 456.7 is not a whole
                // count.
                default:
                    /* Use decimal */
                    if (distance > 0.99999)
                    {
                        s = String.Format(
                                extra_precision ? "{0:F3} m" : "{0:F2} m",
                                distance);
                        cms = distance * (extra_precision ? 1000 : 100);
                    }
                    else
                    {
                        cms = distance * 1000;              /* in mm */
                        s = String.Format("{0:F0} mm", cms);
                    }
                    break;
            }

            // The rounding adds 0.5 and truncates, which rounds correctly only for non-negative
            // values, so distances are expected to be non-negative.
            if (Math.Abs(cms - (int)(cms + 0.5)) > EPSILON && use_tilde_if_not_precise)
                s = "~ " + s;

            return s;
        }

        /// <summary>
        /// Converts square meters to square feet or square inches depending on the format and
        /// prints three decimals. Example: 1 m² in Engineering prints 10.764 ft².
        /// </summary>
        public static string Area2Text(double area)
        {
            string unit;

            switch (model.length_format)
            {
                case Model.LengthFormat.Engineering:
                    unit = "ft";
                    area /= 0.3048 * 0.3048;
                    break;
                case Model.LengthFormat.Architectural:
                case Model.LengthFormat.Fractional:
                    unit = "in";
                    area /= 0.0254 * 0.0254;
                    break;
                default:       /* Decimal */
                    unit = "m";
                    break;
            }

            return String.Format("{0:F3} {1}\u00b2", area, unit);
        }


        /// <summary>
        /// Converts cubic meters the same way. Example: 1 m³ in Engineering prints 35.315 ft³.
        /// </summary>
        public static string Volume2Text(double volume)
        {
            string unit;

            switch (model.length_format)
            {
                case Model.LengthFormat.Engineering:
                    unit = "ft";
                    volume /= 0.3048 * 0.3048 * 0.3048;
                    break;
                case Model.LengthFormat.Architectural:
                case Model.LengthFormat.Fractional:
                    unit = "in";
                    volume /= 0.0254 * 0.0254 * 0.0254;
                    break;
                default: /* Decimal */
                    unit = "m";
                    break;
            }

            return String.Format("{0:F3} {1}\u00b3", volume, unit);
        }

        protected static double OverlayDistanceKeypad(Controller other_ctrl, Vector3d p1, Vector3d p2,
                bool highlighted, RecognizeNumbers.NumberRecognized on_set_number, Func<double, string> distance2text = null)
        {
            /* Display the distance between p1 and p2 as text.  The text is clickable if
             * other_ctrl is not None; if the user clicks it, it displays a keypad on the
             * other controller.  Gives back the distance.  If 'on_set_number == None', always
             * show it, and don't take a keypad.
             */
            O_TextHint _x;
            // hide_if_zero is false here, so a text hint is always created, even for a zero
            // distance.
            return OverlayDistanceKeypad(other_ctrl, p1, p2, highlighted,
                                         on_set_number, out _x,
                                         false, distance2text: distance2text);
        }

        /// <summary>
        /// With hide_if_zero, a distance under EPSILON creates no text and texthint comes back
        /// null; the distance is returned in every case.
        /// </summary>
        protected static double OverlayDistanceKeypad(Controller other_ctrl, Vector3d p1, Vector3d p2,
                bool highlighted, RecognizeNumbers.NumberRecognized on_set_number, out O_TextHint texthint,
                                                      bool hide_if_zero=false, bool darker=false,
                                                      Func<double, string> distance2text = null)
        {
            double distance = Vector3d.Distance(p1, p2);
            if (hide_if_zero && Math.Abs(distance) < EPSILON)
            {
                texthint = null;
            }
            else
            {
                String distance_text = distance2text != null ? distance2text(distance) :
                                    Distance2Text(distance);

                texthint = OverlayTextHint(p1, p2, highlighted, distance_text, darker: darker);
                // The click zone is registered only when both other_ctrl and on_set_number are
                // non-null.
                AddClickZone(texthint, other_ctrl, on_set_number, distance);
            }
            return distance;
        }

        protected static O_TextHint OverlayTextHint(Vector3d p1, Vector3d p2, bool highlighted,
                                             string text, Vector3? pcenter = null,
                                             bool from_near_headset = false, bool darker = false)
        {
            /* Display the given text towards the middle of p1 and p2 on the controller.  This returns
             * the O_TextHint object for the caller to adjust it (e.g. with AddClickZone).
             */
            var texthint = overlays.NextOverlay(selection.textHintPrefab);
            // highlighted takes precedence over darker when both are set.
            int color_scheme = highlighted ? 2 : (darker ? 4 : 1);
            texthint.SetPositionAndText(p1, p2, color_scheme, text, pcenter, from_near_headset);
            return texthint;
        }

        /// <summary>
        /// Registers the text as a zone the other controller can press, passing whether this frame
        /// holds a fresh press on it; when SetClickZone returns true, teleporting with the other
        /// controller is disabled for this frame.
        /// </summary>
        protected static void AddClickZone(O_TextHint texthint, Controller other_ctrl,
                                           RecognizeNumbers.NumberRecognized on_set_number,
                                           double input_distance, char initial_op = '\0',
                                           bool for_angle = false)
        {
            if (other_ctrl != null && on_set_number != null)
                if (DistanceKeypad.SetClickZone(other_ctrl, PressDown(other_ctrl), texthint, input_distance,
                                                on_set_number, initial_op, for_angle))
                    other_ctrl_can_teleport = false;
        }

        protected void FlashFlat(Controller ctrl, Selection.Select closest, Color color)
        {
            closest.Flash(color);
            ToolPopupMenu.AddHoverSelection(ctrl, closest);
        }

        /// <summary>
        /// Closes the frame in a fixed order: the section-plane pointer and the deferred
        /// overlay_finished callbacks are added before overlays.Done(); hints are sent afterwards,
        /// and the selection overlays are rebuilt only when their color or the selection version
        /// changed.
        /// </summary>
        static void OverlayDone(Controller[] controllers)
        {
            if (default_section_plane_pointer_should_be_shown == true)
                T_SectionPlane.OverlaySectionPlanePointer(null);

            if (overlay_finished != null)
            {
                overlay_finished();
                overlay_finished = null;
            }
            overlays.Done();

            foreach (var ctrl in controllers)
                SendCustomHint(ctrl);

            if (overlay_selection_color != last_selection_color ||
                    !(selection.currently_selected.Version == last_selection_version))
                UpdateSelectionDisplay();

            EntityInfoDlg.UpdateIfSelectionChanged();
        }

        /// <summary>
        /// Draws the selection flashes into a separate list by swapping it into 'overlays', so
        /// every Overlay* helper reached from FlashSelection lands there; the editing list is put
        /// back before returning.
        /// </summary>
        public static void UpdateSelectionDisplay()
        {
            /* Overlay the currently selected items, if any */
            if (overlay_selection_color != Color.clear && selection.currently_selected.Count > 0)
            {
                if (selection_overlays == null)
                    selection_overlays = new OverlayList("Selection", null);

                /* Exchange overlays and selection_overlays */
                OverlayList overlays_exchange = overlays;
                overlays = selection_overlays;
                overlays.Start();

                /* Flash the selection, using a different color for locked items. */
                var standard = new Selection.Select.InstancedSelection { color = overlay_selection_color };
                // Locked items are flashed in LOCKED_GROUP_COLOR and the others in
                // overlay_selection_color; both InstancedSelection values are passed by ref, so
                // each accumulates across items.
                var locked = new Selection.Select.InstancedSelection { color = Selection.LOCKED_GROUP_COLOR };

                foreach (var s in selection.currently_selected)
                    if (s.IsLocked())
                        s.FlashSelection(ref locked);
                    else
                        s.FlashSelection(ref standard);

                overlays.Done();

                /* Restore the overlay list */
                overlays = overlays_exchange;

                selection_overlays_tag = new object();
            }
            else
            {
                // Nothing to show (clear color or empty selection): the list is destroyed, and the
                // tag changes only if a list existed.
                if (selection_overlays != null)
                {
                    selection_overlays.Destroy();
                    selection_overlays = null;

                    selection_overlays_tag = new object();
                }
            }
            // Remembered so OverlayDone can skip the rebuild until something changes.
            last_selection_color = overlay_selection_color;
            last_selection_version = selection.currently_selected.Version;
        }

        /// <summary>
        /// Runs as a one-shot event. The version is checked and recorded before sending, so
        /// repeated scheduling sends at most once per version; when groups are opened natively the
        /// version is still marked as sent, but nothing is sent.
        /// </summary>
        private static void SendSelectionUpdateToSketchup()
        {
            if (selection.currently_selected.Version == selection.version_selection_in_sketchup)
                return;

            selection.version_selection_in_sketchup = selection.currently_selected.Version;

            var conn = SceneLoader.Get<NetworkConn>();
            if (conn.OpenGroupsNatively)
                return;

            // Each selected item appends its ids and vectors; the vectors are packed with Vec3a
            // into a single KSelection command.
            var id_list = new List<int>();
            var vec_list = new List<Vector3d>();
            foreach (var s in selection.currently_selected)
                s.PushUpdate(id_list, vec_list);

            var operations = new List<KBase> {
                    new KSelection { id_list = id_list.ToArray(), v = KApplyGeometry.Vec3a(vec_list) }
                };
            conn.ExecuteOperations(operations, false);
        }

        /// <summary>
        /// Return the current overlay list.
        /// </summary>
        public static OverlayList GetOverlays()
        {
            // null while tools are deactivated; during UpdateSelectionDisplay it is the selection
            // list.
            return overlays;
        }
        public static OverlayList GetSelectionOverlays()
        {
            return selection_overlays;
        }

        /// <summary>
        /// Serialization of the current overlays, including the extra overlays of the followed tool.
        /// </summary>
        public static void SerializeOverlays(ISerialization ser)
        {
            if (overlays != null)
                overlays.SerializeOverlays(ser);
            if (follow_tb != null)
                follow_tb.SerializeExtraOverlays(ser);
        }

        public static void SerializeSelectionOverlays(ISerialization ser)
        {
            if (selection_overlays != null)
                selection_overlays.SerializeOverlays(ser);
        }

        /// <summary>
        /// One frame of tool handling. Ignoring debugging and profiling, it starts the overlay
        /// frame, then either hovers every controller's tool (when idle) or advances and drags the
        /// followed tool. After that it runs the other-controller teleport, closes the overlay
        /// frame and updates the double-click and press bookkeeping.
        /// </summary>
        private static void ControllersUpdate(Controller[] controllers)
        {
            if (Controller.debugPressed)
            {
                Debug.Break();
                Debug.LogWarning("Debug break!  Put an actual breakpoint on this line in ToolBase.cs.");
            }

            Profiler.BeginSample("ToolBase.ControllersUpdate");
            /* Invalidate the doubleclick controller if we move it too much */
            if (doubleclick_ctrl != null && Vector3.Distance(doubleclick_origin, doubleclick_ctrl.position) > DISTANCE_DBLCLICK_MIN)
                doubleclick_ctrl = null;

            /* This is recomputed each frame: either the current tool wants to prevent teleportation, or
             * sets it to True later on.
             */
            other_ctrl_can_teleport = false;
            // Every bit starts set; clearing the bits of controllers released now means that next
            // frame PressDown reports only a controller that was released now and is pressed then.
            pressing_status_next_frame = -1;

            /* Clear the pressing status bit of all released controllers */
            foreach (var ctrl in controllers)
                if (!ctrl.triggerPressed)
                    pressing_status_next_frame &= ~(1 << ctrl.index);

            // Hover selections are rebuilt every frame by the tools that run below.
            ToolPopupMenu.ClearHoverSelections();

            /* Start accumulating the information about the current tool */
            OverlayStart();

            // Counts this frame's CustomHintAndInputPoint calls from zero.
            called_custom_hint_and_input_point = 0;

            if (clicking_status == 0)
            {
                /* Clicking status 0: ask each tool if they want to be activated by clicking on the
                 * corresponding button.
                 */
                Controller idle_ctrl = null;
                Selection.Select ccc_closest = null;
                called_laserfinder_raytrace = false;
                // Controllers are visited in array order; the first tool whose HandleHover returns
                // true starts being used and ends the loop, so the remaining controllers are not
                // hovered this frame.
                foreach (var ctrl in controllers)
                {
                    ToolBase tb = ToolBase.GetToolBaseForController(ctrl);
                    // Controllers without a tool this frame, for instance untracked ones while
                    // idle, are skipped.
                    if (tb == null)
                        continue;
                    if (!tb.WorksWithConnection())      /* internet connection to our server? */
                    {
                        HandleHoverNotConnected(ctrl);
                    }
                    else
                    {
                        // Snapshot of the counter, to tell whether this tool's HandleHover called
                        // CustomHintAndInputPoint.
                        int old_custom_hint_and_input_point = called_custom_hint_and_input_point;
                        called_find_closest = null;
                        Profiler.BeginSample("HandleHover", tb);
                        bool start_using = tb.HandleHover(ctrl);
                        Profiler.EndSample();
                        if (start_using)
                        {
                            StartUsingTool(tb, ctrl);
                            idle_ctrl = null;       /* don't continue importing */
                            break;
                        }
                        /* If the tool didn't call CustomHintAndInputPoint on this controller, it is
                         * the idle controller.
                         */
                        if (called_custom_hint_and_input_point == old_custom_hint_and_input_point)
                        {
                            // If several controllers qualify, the last one wins, together with the
                            // FindClosest result its own tool left.
                            idle_ctrl = ctrl;
                            ccc_closest = called_find_closest;
                        }
                    }
                }
                // The idle controller only gets an extra hover input point when another
                // controller's tool did call CustomHintAndInputPoint this frame and no laser
                // raytrace was flagged.
                if (called_custom_hint_and_input_point > 0)
                {
                    if (idle_ctrl != null && !called_laserfinder_raytrace)
                        AddOtherInputPointsForHover(idle_ctrl, ccc_closest);
                }
            }
            else
            {
                /* The selected tool exists? */
                if (follow_ctrl == null)
                {
                    // A use without a controller is cancelled through the tool selection UI.
                    tsel_ui.ToolCancel();
                }
                else
                {
                    ToolBase tb = follow_tb;
                    // A null followed tool turns the stat event off; TrackMovements still runs
                    // with a null tool, and in state 1 a release then ends the use.
                    if (tb == null)
                        clicking_stat_event.TurnOff();
                    TrackMovements(controllers, tb);       /* changes clicking_status sometimes */

                    // Any lock request must be renewed by this frame's callbacks; TrackMovements
                    // has already used the previous one.
                    locked_using_tb = null;
                    Controller other_ctrl = OtherController(follow_ctrl, controllers);

                    // State 0 here means TrackMovements ended the use this frame: click mode is
                    // left, and then the tool is accepted, or cancelled when its controller
                    // disappeared or its connection check fails.
                    if (clicking_status == 0)  /* decided by TrackMovements() to accept */
                    {
                        LeaveClickMode();
                        if (tb != null)
                        {
                            // The stat name is read before HandleAccept runs.
                            if (controllers.Contains(follow_ctrl) && tb.WorksWithConnection())
                            {
                                /* we need this name for the stats */
                                var tb_name = tb.GetStatToolName();

                                tb.HandleAccept();
                                if (tb.ContinueDragAfterAccept(follow_ctrl, other_ctrl))
                                    InitiateTracking(tb, follow_ctrl);
                                else
                                    clicking_stat_event.Fire(tb_name);
                            }
                            else
                            {
                                tb.Cancel();
                            }
                        }
                    }
                    else
                    {
                        if (tb != null)
                        {
                            if (tb.WorksWithConnection())
                            {
                                // When the other controller is not already teleporting, it may
                                // start only in click mode (state 3) with teleporting allowed;
                                // HandleDrag can still clear the flag to veto it for this frame.
                                if (other_ctrl_is_teleporting == null)
                                {
                                    /* Testing PressDown(other_ctrl) happens in OtherCtrlTeleportAction, not here */
                                    other_ctrl_can_teleport = other_ctrl != null
                                            && clicking_status == 3 && model.TeleportingAllowed;
                                }
                                else if (other_ctrl != null){
                                    // While the other controller teleports, a blinking ring is
                                    // drawn on it and the tool gets a null other_ctrl, so it
                                    // ignores that controller.
                                    var blinking = T_Teleport.GetBlinkingTeleportRing(1.0f);
                                    OverlayPointer(GetPos(other_ctrl), GetRot(other_ctrl),
                                                   blinking, O_Pointer.EMirror.None);
                                    other_ctrl = null;
                                }

                                Profiler.BeginSample("HandleDrag", tb);
                                tb.HandleDrag(follow_ctrl, other_ctrl);
                                Profiler.EndSample();

                                // After HandleDrag: if teleporting is still allowed, a ring is
                                // drawn on the other controller; if a teleport is already running,
                                // the flag is set again so OtherCtrlTeleportAction keeps it going.
                                if (other_ctrl_can_teleport)
                                {
                                    var blinking = T_Teleport.GetBlinkingTeleportRing(0.5f);
                                    OverlayPointer(GetPos(other_ctrl), GetRot(other_ctrl),
                                                   blinking, O_Pointer.EMirror.None);
                                }
                                else if (other_ctrl_is_teleporting != null)
                                {
                                    other_ctrl_can_teleport = true;
                                }
                            }
                            else
                                HandleHoverNotConnected(follow_ctrl);
                        }
                    }
                }
            }

            // An explicit guide point is drawn every frame, whatever the tool state.
            if (explicit_guide_point != null)
                T_TapeMeasure.AddOverlayExplicitGuidePoint();

            /* Teleport with the other controller only if the current tool allowed it in this frame. */
            OtherCtrlTeleportAction(follow_ctrl, controllers);

            // Runs after the teleport step, so pointers and hints added there are part of this
            // frame.
            OverlayDone(controllers);

            /* No tool currently active? */
            if (clicking_status == 0)
                follow_tb = null;

            /* Keep track of pressing controllers for next time */
            foreach (var ctrl in controllers)
                if (PressDown(ctrl))
                {
                    // Any fresh press opens a double-click window of DOUBLE_CLICK_DELAY seconds
                    // from its position; with two fresh presses in one frame the later controller
                    // in the array wins.
                    next_doubleclick_time = Timed.time + DOUBLE_CLICK_DELAY;
                    doubleclick_origin = ctrl.position;
                    doubleclick_ctrl = ctrl;
                }
            
            pressing_status = pressing_status_next_frame;

            Profiler.EndSample();
        }

        /// <summary>
        /// A tool in use is returned for every controller, tracked or not. Otherwise an untracked
        /// controller gets none, and a local tool on the controller takes precedence over the tool
        /// chosen in the menu.
        /// </summary>
        public static ToolBase GetToolBaseForController(Controller ctrl)
        {
            ToolBase tb = GetCurrentlyUsedTool();
            if (tb != null)
                return tb;

            if (!ctrl.isTrackingWithSomeConfidence)
                return null;

            var loctool = LocalTool.FromController(ctrl);
            if (loctool != null)
                return loctool.FetchLocalToolBase(ctrl);
            else
                return tsel_ui.GetTool(ctrl);
        }

        /// <summary>
        /// Teleporting with the controller that is not following the tool. Without permission this
        /// frame, a running teleport is cancelled. With permission, a fresh press starts one with
        /// the T_Teleport tool found in the hierarchy; holding the trigger continues it, and
        /// cancels it when HandleTeleport returns false; releasing the trigger accepts it.
        /// </summary>
        static void OtherCtrlTeleportAction(Controller follow_ctrl, Controller[] controllers)
        {
            if (!other_ctrl_can_teleport)
            {
                CancelOtherCtrlTeleport();
            }
            else
            {
                var other_ctrl = OtherController(follow_ctrl, controllers);
                if (other_ctrl == null)
                {
                    CancelOtherCtrlTeleport();
                }
                else
                {
                    if (other_ctrl_is_teleporting == null)
                    {
                        if (!PressDown(other_ctrl))
                            return;
                        other_ctrl_is_teleporting = FindTool<T_Teleport>();
                        if (other_ctrl_is_teleporting == null)
                            return;
                        other_ctrl_is_teleporting.StartTeleport(other_ctrl);
                    }
                    if (other_ctrl.triggerPressed)
                    {
                        if (!other_ctrl_is_teleporting.HandleTeleport(other_ctrl))
                            CancelOtherCtrlTeleport();
                    }
                    else
                    {
                        other_ctrl_is_teleporting.AcceptTeleport();
                        other_ctrl_is_teleporting = null;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the can't-use pointer and a hint that depends on whether a cloud model is being
        /// viewed, and clears the selection on every frame this happens.
        /// </summary>
        private static void HandleHoverNotConnected(Controller ctrl)
        {
            OverlayPointer(GetPos(ctrl), GetRot(ctrl), selection.cantUseToolPrefab, O_Pointer.EMirror.None);
            CustomHint(ctrl, SceneLoader.Get<NetworkConn>().IsViewingCloudModel()
                ? "cloud models cannot be edited" : "(not connected)");
            selection.ClearSelection();
        }

        /// <summary>
        /// Draws the snap-distance sphere into the current overlay list.
        /// </summary>
        public static void OverlaySphereAtRadius(Vector3d center, double radius)
        {
            O_SnapDistance.OverlaySnapDistance(overlays, center, radius);
        }

        /// <summary>
        /// Starts in state 1 when the trigger is still held, otherwise in state 4, which waits for
        /// every trigger to be released before click mode. Locks are reset, and tools other than
        /// popup dialogs make the settings dialog transparent until LeaveClickMode.
        /// </summary>
        private static void InitiateTracking(ToolBase tb, Controller ctrl)
        {
            follow_ctrl = ctrl;
            track_start_time = Timed.unscaledTime;
            initial_ctrl_position = ctrl.position;
            clicking_status = ctrl.triggerPressed ? 1 : 4;
            follow_tb = tb;
            locked_using_tb = null;
            LockableInputPointSetting.Reset();

            if (!(tb is PopupDialogTool))
                PopupDialogsContainer.ReplaceMaterialWithTransparent<SettingsDialog>(true);
        }

        /// <summary>
        /// With wait_for_press_and_release, tracking starts in state 5, which resumes dragging at
        /// the next trigger press.
        /// </summary>
        public static void StartUsingTool(ToolBase tb, Controller ctrl, bool wait_for_press_and_release = false)
        {
            InitiateTracking(tb, ctrl);
            if (wait_for_press_and_release)
                clicking_status = 5;
            clicking_stat_event.Rearm();
        }

        /// <summary>
        /// Only a tool in state 1 or 2 whose controller exists and no longer holds its trigger
        /// switches to click mode.
        /// </summary>
        static void ClosedModalDialogButContinueUsingTool()
        {
            /* If the trigger was released while the modal dialog was shown, switch to click mode.
             */
            if ((clicking_status == 1 || clicking_status == 2) && follow_tb != null
                    && follow_ctrl != null && !StillPressingDown(follow_ctrl))
            {
                clicking_status = 3;
            }
        }

        /// <summary>
        /// Priorities, in order: suspended updates, a tool in use, then the hovered tool's own
        /// highlight when the menu can be shown, else plain.
        /// </summary>
        public static CustomizeController.ETouchpadHighlight IsCurrentlyTracking(Controller ctrl)
        {
            if (ToolBase.ControllersUpdateWasSuspended())
                return CustomizeController.ETouchpadHighlight.AlmostHiddenController;
            else if (clicking_status != 0)
                return CustomizeController.ETouchpadHighlight.Cancel;
            else if (tsel_ui.tools_activated && tsel_ui.CanShowMenuNow())
            {
                ToolBase tb = ToolBase.GetToolBaseForController(ctrl);
                if (tb == null)
                    return CustomizeController.ETouchpadHighlight.MenuIcon;
                else
                    return tb.TouchpadHighlight(ctrl);
            }
            else
                return CustomizeController.ETouchpadHighlight.Plain;
        }

        /// <summary>
        /// Requires activated tools and a tool for this controller that enables its menu button.
        /// </summary>
        public static bool ShouldShowMenuButton(Controller ctrl)
        {
            if (!tsel_ui.tools_activated)
                return false;
            ToolBase tb = ToolBase.GetToolBaseForController(ctrl);
            return tb != null && tb.EnableMenuButton();
        }

        private static void TrackMovements(Controller[] controllers, ToolBase tb = null)
        {
            /* this method changes the status with a mini state machine:
             * 1 = trigger pressed when the tool started, not decided yet;
             * 2 = direct drag, stops when the trigger is released;
             * 3 = click mode, stops when the trigger is pressed again;
             * 4 = waiting for all triggers to be released, then switch to 3;
             * 5 = waiting for the trigger to be pressed, then switch to 2;
             * 0 = stop using the tool.
             */

            if (locked_using_tb != null && locked_using_tb == tb)
            {
                /* after HandleAccept() was called, some tools which continue moving things
                 * must go back to state 4
                 */
                clicking_status = 4;
            }
            else
            {
                // Only one transition is taken per frame; the default case covers state 0 and
                // leaves it unchanged.
                switch (clicking_status)
                {
                    case 1:
                        /* If the trigger is released quickly, we switch to 3 ("click-mode, wait for
                         * cancel"); else, after some movement or time, we switch to 2 ("direct drag").
                         */
                        if (follow_ctrl.triggerPressed)
                        {
                            // Example: moving the controller 6 cm within 0.2 s, or holding still
                            // for more than 0.7 s, turns state 1 into a drag; a release before
                            // either happens gives click mode.
                            if (Vector3.Distance(initial_ctrl_position, follow_ctrl.position) > DISTANCE_MOVEMENT_MIN
                                    || Timed.unscaledTime - track_start_time > DISTANCE_MOVEMENT_TIME)
                            {
                                clicking_status = 2;
                            }
                        }
                        else
                        {
                            /* We are in "click-mode wait-for-the-cancel" mode */
                            clicking_status = 3;
                            // With no tool, or with a tool that always stops on release, a quick
                            // release ends the use instead.
                            if (tb == null || tb.AlwaysStopAfterTriggerRelease())
                                clicking_status = 0;
                        }
                        break;

                    case 2:
                        /* In "direct drag" mode - see above.
                         */
                        if (!follow_ctrl.triggerPressed)
                            clicking_status = 0;
                        break;

                    // State 3 is only reached after the trigger was released, so a press here is a
                    // new press.
                    case 3:
                        /* "Click-mode, wait for the cancel" mode;  we stop if the trigger is pressed
                         */
                        if (tb != null && tb.DragClickBothControllers())
                        {
                            foreach (var ctrl in controllers)
                                if (ctrl.triggerPressed)
                                    clicking_status = 0;
                        }
                        else
                        {
                            if (follow_ctrl.triggerPressed)
                                clicking_status = 0;
                        }
                        break;

                    // Reached from InitiateTracking when the trigger was not held, or from a
                    // renewed lock request.
                    case 4:
                        /* State 4: wait until none of the triggers are pressed, then step
                         * into state 3. */
                        if (controllers.All(ctrl => !ctrl.triggerPressed))
                            clicking_status = 3;
                        break;

                    case 5:
                        /* Waiting for the trigger to be pressed to resume dragging. */
                        if (follow_ctrl.triggerPressed)
                            clicking_status = 2;
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Asks the next frame's TrackMovements to force state 4 for this tool. The request lasts
        /// one frame: ControllersUpdate clears it right after TrackMovements, and InitiateTracking
        /// clears it too.
        /// </summary>
        protected void ContinueLockingUsingTool()
        {
            locked_using_tb = this;
        }

        /// <summary>
        /// Cancels the currently following tool, if any, and resets follow_tb to None.
        /// </summary>
        public static void CancelFollowTool()
        {
            if (follow_tb != null)
            {
                follow_tb.Cancel();
                follow_tb = null;
            }
        }

        /// <summary>
        /// Called when the trigger is released without accepting.  Don't override, instead
        /// override 'HandleCancel' here.
        /// </summary>
        public void Cancel()
        {
            // The stat name is read first. Click mode is left and clicking_status set to 0 before
            // HandleCancel, so inside HandleCancel GetCurrentlyUsedTool already returns null.
            var tb_name = GetStatToolName();
            LeaveClickMode();
            clicking_status = 0;
            HandleCancel();
            doubleclick_ctrl = null;

            // Pending dwell timers and locks are discarded with the cancelled use.
            input_point_candidates = null;
            LockableInputPointSetting.Reset();

            clicking_stat_event.Fire(tb_name + " cancelled");
        }

        public static bool CurrentlyUsingSomeTool { get => GetCurrentlyUsedTool() != null; }
        public bool CurrentlyUsingThisTool { get => GetCurrentlyUsedTool() == this; }

        /// <summary>
        /// A tool counts as in use only while clicking_status is non-zero; follow_tb alone is not
        /// enough, since it is cleared only at the end of the frame.
        /// </summary>
        public static ToolBase GetCurrentlyUsedTool()
        {
            if (clicking_status == 0)
                return null;
            return follow_tb;
        }

        static void CancelOtherCtrlTeleport()
        {
            if (other_ctrl_is_teleporting != null)
            {
                other_ctrl_is_teleporting.CancelTeleport();
                other_ctrl_is_teleporting = null;
            }
        }

        /// <summary>
        /// Called both when a use is accepted and when it is cancelled; it shows temporarily hidden
        /// geometry again, removes the tool text and wheel, cancels an other-controller teleport,
        /// stops number recognition, closes a temporary dialog and makes the settings dialog opaque
        /// again.
        /// </summary>
        static void LeaveClickMode()
        {
            ShowAllGeometry();
            RemoveTextOnControllers();

            CancelOtherCtrlTeleport();
            SceneLoader.Get<RecognizeNumbers>().StopListening();

            PopupDialog.CloseExistingTemporaryDialog();
            PopupDialogsContainer.ReplaceMaterialWithTransparent<SettingsDialog>(false);
        }

        protected static void StartListening(RecognizeNumbers.NumbersRecognized callback)
        {
            SceneLoader.Get<RecognizeNumbers>().StartListening(callback);
        }

        /// <summary>
        /// Adapter for one-number callbacks: the second recognized value is dropped.
        /// </summary>
        protected static void StartListening(RecognizeNumbers.NumberRecognized callback)
        {
            StartListening((char operation, double value1, double value2) => callback(operation, value1));
        }

        /// <summary>
        /// Get the head position in the model's local coordinates.
        /// </summary>
        protected static Vector3d GetHeadPosition()
        {
            var pos = Baroque.GetHeadTransform().position;
            pos = model.transform.InverseTransformPoint(pos);
            return new Vector3d(pos);
        }

        /// <summary>
        /// The first controller in the array that is not follow_ctrl; with a null follow_ctrl,
        /// simply the first controller.
        /// </summary>
        static Controller OtherController(Controller follow_ctrl, Controller[] controllers)
        {
            foreach (var ctrl in controllers)
                if (ctrl != follow_ctrl)
                    return ctrl;
            return null;
        }

        /// <summary>
        /// Example: on the first frame a trigger is down, its bit is still clear from the release,
        /// so PressDown is true; that frame leaves the bit set, so on the following frames it is
        /// false until the trigger is released.
        /// </summary>
        protected static bool PressDown(Controller controller)
        {
            return controller.triggerPressed && (pressing_status & (1 << controller.index)) == 0;
        }

        protected static bool StillPressingDown(Controller controller)
        {
            return controller.triggerPressed;
        }

        /// <summary>
        /// Only acts on a fresh press: it clears the bit for next frame, so that PressDown reports
        /// the same press once more if the trigger is still held.
        /// </summary>
        protected static void RepeatPressDownNextFrame(Controller controller)
        {
            if (PressDown(controller))
                pressing_status_next_frame &= ~(1 << controller.index);
        }

        /// <summary>
        /// True while the trigger of the controller recorded at the most recent fresh press is
        /// held, and before that press's DOUBLE_CLICK_DELAY window ends. The record is made at the
        /// end of ControllersUpdate, after the tools ran, so on the frame of a second press it
        /// still refers to the earlier press.
        /// </summary>
        protected static bool PressDownDoubleClick(Controller controller)
        {
            return doubleclick_ctrl == controller && doubleclick_ctrl != null
                                    && doubleclick_ctrl.triggerPressed
                                    && Timed.time < next_doubleclick_time;
        }

        /// <summary>
        /// World controller position into model-local coordinates; a non-finite result is replaced
        /// by the origin.
        /// </summary>
        public static Vector3d GetPos(Controller controller)
        {
            Vector3d pos = (Vector3d)model.transform.InverseTransformPoint(controller.position);
            if (!CheckFinite.IsFinite(pos))
                return Vector3d.zero;
            return pos;
        }

        /// <summary>
        /// World controller rotation expressed relative to the model's rotation.
        /// </summary>
        public static Quaternion GetRot(Controller controller)
        {
            return Quaternion.Inverse(model.transform.rotation) * controller.rotation;
        }
        /// <summary>
        /// Controller index 0 maps to enum value 1 and every other index to 0.
        /// </summary>
        public static O_Pointer.EMirror GetMirror(Controller controller)
        {
            return (O_Pointer.EMirror)(controller.index == 0 ? 1 : 0);
        }


        /* Returns the controller rotation, constrained to face along the normal of a plane
         * or to turn only around the axis of a line.
         */
        protected static Quaternion GetRotConstrained(Controller controller,
                                               AffineSubspace subspace)
        {
            var rot = ToolBase.GetRot(controller);

            // Plane: forward becomes the plane normal, flipped to the side the controller points
            // toward, keeping the controller's up as hint. Line: forward is projected onto the
            // plane perpendicular to the axis, so the pointer only turns around that axis.
            if (subspace is AffineSpace.Plane)
            {
                var normal = (Vector3)((AffineSpace.Plane)subspace).normal;
                var up = rot * Vector3.up;

                if (Vector3.Dot(normal, rot * Vector3.forward) < 0)
                    normal = -normal;

                rot = Quaternion.LookRotation(normal, up);
            }
            else if (subspace is AffineSpace.Line)
            {
                var axis = (Vector3)((AffineSpace.Line)subspace).axis;
                var up = rot * Vector3.up;
                var to = rot * Vector3.forward;
                to = Vector3.ProjectOnPlane(to, axis);
                rot = Quaternion.LookRotation(to, up);
            }
            return rot;
        }

        /// <summary>
        /// Keeps the current use and state but follows another controller from now on.
        /// </summary>
        protected static void ContinueButSwitchFollowCtrl(Controller ctrl)
        {
            follow_ctrl = ctrl;
        }

        /// <summary>
        /// Registered as the wheel callback by SetTextOnControllersWithWheel and
        /// ProcessDefaultControllerWheelOnHover. HandleCustomJoystick is asked of the menu tool for
        /// this controller, while the steps go to this instance's MoveScrollWheel, one step per
        /// call at most.
        /// </summary>
        private void Tb_ScrollWheelMoved(Controller controller, ref float scroll_y, float from_joystick)
        {
            ToolBase tb = tsel_ui.GetTool(controller);
            if (tb != null && tb.HandleCustomJoystick(controller))
                return;

            const float MOVEMENT_CAP = 0.82f; /* to detect that the joystick is moving at all */
            const float MOVEMENT_TIMEOUT = 0.6f; /* stop the movement */
            const float TIME_BEFORE_MOVING_NEXT_ITEM_FIRST = 0.45f; /* seconds */
            const float TIME_BEFORE_MOVING_NEXT_ITEM_LATER = 0.15f; /* seconds */
            const float TIME_PER_ITEM_ON_TOUCHPAD = 0.39600003f;

            // Joystick: a deflection under MOVEMENT_TIMEOUT resets the repeat timer, above
            // MOVEMENT_CAP it steps, and in between nothing changes. Held past the cap, the first
            // step is immediate, the next comes after 0.45 s and later ones every 0.15 s.
            if (from_joystick != 0)
            {
                if (Mathf.Abs(from_joystick) < MOVEMENT_TIMEOUT)
                    end_joystick_tick = Timed.Time.NegativeInfinity;
                else if (Mathf.Abs(from_joystick) > MOVEMENT_CAP)
                    if (Timed.time > end_joystick_tick)
                    {
                        if (end_joystick_tick == Timed.Time.NegativeInfinity)
                            end_joystick_tick = Timed.time + TIME_BEFORE_MOVING_NEXT_ITEM_FIRST;
                        else
                            end_joystick_tick = Timed.time + TIME_BEFORE_MOVING_NEXT_ITEM_LATER;
                        // A joystick step also zeroes any touchpad remainder.
                        scroll_y = 0;
                        MoveScrollWheel(controller, from_joystick > 0);
                        controller.HapticPulse(500);
                    }
            }
            else
            {
                // Touchpad: scroll_y is passed by reference, so the remainder carries over; past
                // ±0.33 one step is taken and TIME_PER_ITEM_ON_TOUCHPAD is taken off its
                // magnitude. Example: 0.5 steps up and leaves about 0.104.
                if (scroll_y > 0.33f)
                {
                    scroll_y -= TIME_PER_ITEM_ON_TOUCHPAD;
                    MoveScrollWheel(controller, true);
                    controller.HapticPulse(500);
                }
                else if (scroll_y < -0.33f)
                {
                    scroll_y += TIME_PER_ITEM_ON_TOUCHPAD;
                    MoveScrollWheel(controller, false);
                    controller.HapticPulse(500);
                }
            }
        }

        /// <summary>
        /// Without a wheel callback, the touchpad stays free for the default hints such as
        /// "cancel".
        /// </summary>
        protected void SetTextOnControllersNoWheel(string rich_text)
        {
            /* Use SetTextOnControllersWithWheel() if you ALSO want the scroll wheel.
             */
            SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.Tool, rich_text);
        }

        /// <summary>
        /// Installs Tb_ScrollWheelMoved as the wheel callback, which makes SendCustomHint drop the
        /// default "cancel" touchpad hint.
        /// </summary>
        protected void SetTextOnControllersWithWheel(string rich_text)
        {
            SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.Tool, rich_text, Tb_ScrollWheelMoved);
        }

        public static void RemoveTextOnControllers()
        {
            SceneLoader.Get<TextOnController>().Deactivate(TextOnController.Usage.Tool);
        }

        /// <summary>
        /// Lets the touchpad drive this tool's MoveScrollWheel while it is only hovering.
        /// </summary>
        protected void ProcessDefaultControllerWheelOnHover(Controller ctrl)
        {
            SceneLoader.Get<TextOnController>().TrackDefaultTouchpadPositionFor(ctrl, Tb_ScrollWheelMoved);
        }

        /// <summary>
        /// Under a read access, hides every rendered geometry of the current group whose
        /// face-or-edge definition is in fedefs; ShowAllGeometry brings it back when the use ends.
        /// </summary>
        protected static void HideTemporarily(HashSet<FaceEdgeDefinition> fedefs)
        {
            using (var access = model.geometry.WaitReadAccess())
            {
                GroupGeometry group = access.CurrentGroup();

                _HideTemporarily(from geom in @group.RenderedGeometries()
                                 where geom != null && fedefs.Contains(geom.GetFaceEdgeDefinition())
                                 select geom);
            }
        }

        /// <summary>
        /// Per face-or-edge definition, the flag arrays handed to the closest-point search;
        /// ShowAllGeometry clears the table together with the hidden geometry.
        /// </summary>
        static Dictionary<FaceEdgeDefinition, bool[]> temp_ignore_vertices;

        protected static void HideTemporarilyIgnoreVertices(FaceEdgeDefinition fedef, bool[] iv)
        {
            // Stored only when at least one entry is false; a null or all-true array records
            // nothing.
            if (iv != null && iv.Contains(false))
            {
                if (temp_ignore_vertices == null)
                    temp_ignore_vertices = new Dictionary<FaceEdgeDefinition, bool[]>();
                temp_ignore_vertices[fedef] = iv;
            }
        }

        /// <summary>
        /// Same as the set overload, for a single definition compared by equality.
        /// </summary>
        protected static void HideTemporarily(FaceEdgeDefinition fedef)
        {
            using (var access = model.geometry.WaitReadAccess())
            {
                GroupGeometry group = access.CurrentGroup();

                _HideTemporarily(from geom in @group.RenderedGeometries()
                                 where geom != null && geom.GetFaceEdgeDefinition() == fedef
                                 select geom);
            }
        }

        /// <summary>
        /// Under a read access, makes a shadow copy of the groups' geometry and may hide the
        /// originals. When no shadow results and use_cube_if_too_complex is given, a box around
        /// that group's content becomes the shadow instead.
        /// </summary>
        protected static GameObject TransferTemporarilyAllContent(
            IEnumerable<GroupGeometry> ggeoms, MeshFilter mesh_prefab,
            int total_size_limit = 100000, bool hide = true, bool force_hide = false,
            GroupGeometry use_cube_if_too_complex = null)
        {
            using (var access = model.geometry.WaitReadAccess())
            {
                var shadow = _TransferTempAC(ggeoms, mesh_prefab, total_size_limit, hide, force_hide);
                // The box uses the group's own bounds and matrix and is parented to the model
                // without an extra transform.
                if (use_cube_if_too_complex != null && shadow == null)
                {
                    /* Instead of a shadow copy, draw a cube as large as the content of the group.
                     */
                    var bounds = access.ComputeBounds(use_cube_if_too_complex.gdef.cdef);
                    var nabounds = new NotAlignedBounds(bounds, (Matrix4x4)use_cube_if_too_complex.matrix);

                    var builder = new PolygonBuilder();
                    builder.AddBox(nabounds);

                    var mesh = new Mesh();
                    builder.ApplyToMesh(mesh);

                    shadow = new GameObject("Shadow cube");
                    shadow.transform.SetParent(model.transform, false);
                    var mf = Instantiate(mesh_prefab, shadow.transform);
                    Model.SetNoTransform(mf.transform);
                    mf.sharedMesh = mesh;
                }
                return shadow;
            }
        }

        static GameObject _TransferTempAC(IEnumerable<GroupGeometry> ggeoms, MeshFilter mesh_prefab,
                                          int total_size_limit, bool hide, bool force_hide)
        {
            GameObject shadow = null;

            try
            {
                // Walks the groups and all their descendants with a stack, subtracting each
                // group's rendered-geometry count from the budget. Example: a budget of 100000
                // with groups of 60000 and 50000 items ends at -10000.
                var total_size = total_size_limit;
                var remain_group_geoms = new List<GroupGeometry>(ggeoms);
                var all_rendered_geometries = new List<AbstractGeometry[]>();

                while (remain_group_geoms.Count > 0)
                {
                    var group = remain_group_geoms.Pop();
                    remain_group_geoms.AddRange(group.children);

                    var rendered_geometries = group.RenderedGeometries();
                    total_size -= rendered_geometries.Length;
                    // Over budget, nothing is built or hidden unless force_hide is set; with
                    // force_hide the walk continues, no shadow is built, but the geometry is still
                    // hidden below.
                    if (total_size < 0 && !force_hide)
                        /* but do not hide anything */
                        return null;

                    all_rendered_geometries.Add(rendered_geometries);
                }

                // The query is deferred but runs over arrays already collected, so both
                // enumerations below see the same items.
                var enum_geoms = from renderered_geometries in all_rendered_geometries
                                 from geom in renderered_geometries
                                 select geom;

                /* Extract the geometry to a new mesh, to be displayed as "shadow" relative to
                 * the ongoing operations.  In case of very complex models the operation is a bit
                 * too costly, so the number of geometries is limited by 'total_size_limit'.
                 */
                ManualResetEvent wait_event = null;

                // The event is created only when hiding is requested; the extraction signals it
                // from the main thread once the new mesh is ready.
                if (total_size >= 0)
                {      /* actually extracting to a new mesh? that's the default */
                    if (hide)
                        wait_event = new ManualResetEvent(false);

                    var mf = Instantiate(mesh_prefab, model.transform);
                    Model.SetNoTransform(mf.transform);
                    ExtractToNewMesh(enum_geoms, mf, () =>
                    {
                        wait_event?.Set();
                    });
                    shadow = mf.gameObject;
                    shadow.name = "Shadow";
                }
                else
                {
                    /* If we can't even make a shadow, just return null */
                    shadow = null;
                }

                /* The call to RExtractToNewMesh() does not take a read access, so we must not do it
                 * while we still have our own.  For this reason we queue the RHideTemporarily() not
                 * now but after the wait_event (which waits for the background thread to finish the
                 * RExtractToNewMesh() above).
                 */
                if (hide)
                {
                    if (wait_event != null)
                        model.geometry.bkgnd_thread.RWaitForSync(() =>
                        {
                            wait_event.WaitOne();
                            wait_event.Dispose();
                        });
                    _HideTemporarily(enum_geoms);
                }
            }
            catch (NullReferenceException e)
            {
                Debug.LogException(e);
            }

            return shadow;
        }

        /// <summary>
        /// Swaps the prefab's first material for the transfer-temp material of the same color,
        /// turns light probes off, then queues the extraction on the background thread with a
        /// copied list of geometries.
        /// </summary>
        private static void ExtractToNewMesh(IEnumerable<AbstractGeometry> enum_geoms, MeshFilter mf,
                                             Action back_in_main_thread = null)
        {
            var rend = mf.GetComponent<Renderer>();
            var mat = rend.sharedMaterials;
            mat[0] = Selection.GetToolTransferTempMaterial(mat[0].color);
            rend.sharedMaterials = mat;

            rend.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            var geoms = new List<AbstractGeometry>(enum_geoms);
            model.geometry.bkgnd_thread.RExtractToNewMesh(geoms, mf, back_in_main_thread);
        }

        /// <summary>
        /// Every geometry hidden through _HideTemporarily since the last ShowAllGeometry.
        /// </summary>
        private static List<AbstractGeometry> temp_hidden = new List<AbstractGeometry>();

        /// <summary>
        /// Skips null geometry and any whose IsHidden is already true. For the rest, the flag is
        /// set on the main thread at once and the actual hiding is queued on the background thread.
        /// </summary>
        private static void _HideTemporarily(IEnumerable<AbstractGeometry> enum_geoms)
        {
            var hide = new List<AbstractGeometry>();
            foreach (var geom in enum_geoms)
            {
                if (geom == null || geom.IsHidden)
                    /* already hidden */
                    continue;
                geom._hidden_flag = true;
                hide.Add(geom);
            }

            if (hide.Count > 0)
            {
                temp_hidden.AddRange(hide);
                model.geometry.bkgnd_thread.RHideTemporarily(hide);
            }
        }

        /// <summary>
        /// Does nothing while lock_temp_hidden is set. Otherwise, under a read access, it clears
        /// the flags, queues RUnhideAll and forgets both the hidden list and the ignored-vertex
        /// table.
        /// </summary>
        protected static void ShowAllGeometry()
        {
            if (temp_hidden.Count > 0 && !lock_temp_hidden)
            {
                using (model.geometry.WaitReadAccess())
                {
                    foreach (var geom in temp_hidden)
                        geom._hidden_flag = false;
                    model.geometry.bkgnd_thread.RUnhideAll();
                    temp_hidden.Clear();
                    temp_ignore_vertices = null;
                }
            }
        }

        private static void AddAlignment(Vector3d initial_point, Selection.Select closest,
                    InputPoint ip, ref AdjustToken aatoken, AdjustOpt adjust_opt, bool base_ip)
        {
            /* For the InputPoint 'ip', check if by moving the resulting contact point
             * to the ip, we get a smaller subspace than the current one. */
            var final_subspace = aatoken.subspace;

            // ip.AddAlignment narrows a copy of the current subspace and reports which guide kinds
            // to draw; fixed_distance_origin is withheld from it when
            // fixed_distance_origin_not_for_remotes is set.
            var sadd = ip.AddAlignment(closest.GetPoint(), ref final_subspace, adjust_opt.ignore_snaps,
                                       adjust_opt.fixed_distance_origin_not_for_remotes
                                                    ? null : adjust_opt.fixed_distance_origin);
            if (final_subspace.Dimension() < aatoken.subspace.Dimension())
            {
                double distance_min;
                // The snap radius depends on the new dimension: vertex radius for a point, edge
                // radius for a line, face radius for a plane. Any other dimension returns before
                // any overlay is queued.
                switch (final_subspace.Dimension())
                {
                    case 0: distance_min = selection.DistanceVertexMin(); break;
                    case 1: distance_min = selection.DistanceEdgeMin(); break;
                    case 2: distance_min = selection.DistanceFaceMin(); break;
                    default:
                        return; /* to the caller */
                }

                var projected = final_subspace.ProjectPointInside(closest.GetPoint());

                // The narrower subspace is taken only if its projected point lies strictly inside
                // the radius from initial_point (squared ratio under 0.99) and outside every
                // ignored-snap subspace. Example: edge radius 0.01 with the projection 0.009 away
                // gives 0.81 and is accepted; at 0.01 away it gives 1.0 and is rejected.
                if (!IgnoreSnaps.Snap(adjust_opt.ignore_snaps, projected) &&
                        Vector3d.Distance2(initial_point, projected)
                        / (distance_min * distance_min) < 0.99f)
                {
                    /* We actually add the guide for this input-point's resolution of alignment. */
                    aatoken.subspace = final_subspace;
                    closest.Adjust(projected);
                }
                else
                    sadd = InputPoint.EInputPointGuide.None;
            }
            else
                sadd = InputPoint.EInputPointGuide.None;

            // With force_ip_overlay, the base input point's guide is drawn even when its alignment
            // was rejected.
            if (base_ip && adjust_opt.force_ip_overlay)
                sadd |= InputPoint.EInputPointGuide.Regular;

            if ((sadd & InputPoint.EInputPointGuide.Regular) != 0)
            {
                // Deferred until AutoAdjustDone: the guide from the final point to ip (thick for
                // the base point when requested), the input-point pointer unless ip is the
                // explicit guide point, and registration of the guide for locking.
                aatoken.aov += (final_position, token) =>
                {
                    OverlayEdgeForAlignment(final_position, ip.GetPosition(),
                                    (base_ip && adjust_opt.thick_ip_overlay) ? THICK_LINE : 0);

                    if (ip != explicit_guide_point)
                        OverlayPointer(ip.GetPosition(), Quaternion.identity, selection.inputPointPrefab);

                    LockableInputPointSetting.Add(ip, token.subspace);
                };
                if (base_ip)
                    aatoken.ip_overlay_drawn = true;
            }
            if ((sadd & InputPoint.EInputPointGuide.Remote) != 0)
            {
                aatoken.aov += (final_position, token) =>
                {
                    ip.OverlayRemoteSingleSelection(adjust_opt.fixed_distance_origin.Value, final_position);
                    LockableInputPointSetting.Add(ip, token.subspace);
                };
            }
        }

        /// <summary>
        /// max_inputpoints 0 means all points, and any limit is capped at the stack size; when
        /// hovering with no explicit limit, only the first two are used. Example: with 5 points,
        /// hovering and limit 0 give 2, while limit 3 gives 3 even when hovering.
        /// </summary>
        private static int NumInputPoints(AdjustOpt adjust_opt)
        {
            int n = adjust_opt.max_inputpoints;
            if (n == 0 || n > selection.input_points.Count)
                n = selection.input_points.Count;
            if (adjust_opt.hovering && adjust_opt.max_inputpoints == 0 && n > 2)
                n = 2;
            return n;
        }

        static bool RemoveAlignments(ref Selection.Select closest, InputPoint ip, AdjustOpt adjust_opt)
        {
            /* If there is an 'ip' that is removable (i.e., needed to contribute one of the guides
             * for the previous drag), then remove it and return True.  Return False if nothing to
             * do, in which case we fall back to the regular FindAlignment.
             */
            if (ip != null)
                if (ip.RemoveAlignment(ref closest, adjust_opt.ignore_snaps))
                    return true;

            // The base point is tried before the stack, and the first removal stops the search.
            int n = NumInputPoints(adjust_opt);
            for (int i = 0; i < n; i++)
                if (selection.input_points[i].RemoveAlignment(ref closest, adjust_opt.ignore_snaps))
                    return true;

            return false;
        }

        /// <summary>
        /// Sources are applied in a fixed order: base input point, explicit guide point, then the
        /// first NumInputPoints entries of the stack. Each can only lower the subspace's dimension,
        /// so earlier sources claim an alignment first. Fails only when the fixed-distance
        /// adjustment fails.
        /// </summary>
        static bool FindAlignment(ref Selection.Select closest, ref AdjustToken aatoken,
                   InputPoint ip, AdjustOpt adjust_opt, AffineSubspace restrict_subspace)
        {
            /* Locks alignment to input points on top of the base one. */
            LockableInputPointSetting.Start(ip);

            var initial_mousepos = closest.GetPoint();
            /* The distance criterion is measured from the controller position if there is one,
             * and otherwise from 'closest'.
             */
            Vector3d initial_point = adjust_opt.follow_ctrl != null
                                        ? GetPos(adjust_opt.follow_ctrl)
                                        : initial_mousepos;
            if (ip != null)
                AddAlignment(initial_point, closest, ip, ref aatoken, adjust_opt, base_ip: true);

            if (explicit_guide_point != null)
                AddAlignment(initial_point, closest, explicit_guide_point, ref aatoken, adjust_opt, base_ip: false);

            int num_input_points = NumInputPoints(adjust_opt);
            for (int i = 0; i < num_input_points; i++)
                AddAlignment(initial_point, closest, selection.input_points[i],
                             ref aatoken, adjust_opt, base_ip: false);

            /* Adjust at a specific distance from a fixed point, fail if AdjustAtDistance() fails.
             */
            if (!AdjustAtDistance(ref closest, ref aatoken, adjust_opt, restrict_subspace))
                return false;

            // The haptic check is queued too, so it sees the final subspace of the token.
            if (adjust_opt.follow_ctrl != null)
                aatoken.aov += (Vector3d final_position, AdjustToken token) =>
                {
                    if (!IgnoreSnaps.Snap(adjust_opt.ignore_snaps, final_position))
                        AlignmentHapticFeedback(token.subspace, adjust_opt.follow_ctrl,
                                                adjust_opt.hovering, 0, ip);
                };
            return true;
        }

        /// <summary>
        /// Stores the hint in this controller's slot; nothing is shown until SendCustomHint runs in
        /// OverlayDone. A later call in the same frame overwrites an earlier one, and OverlayStart
        /// clears the slots every frame.
        /// </summary>
        public static void CustomHint(Controller ctrl, string hint, bool others = false,
                                      bool all_hints_disabled = false,
                                      string touchpad_hint = null, string joystick_hint = null,
                                      Controller.CreateCustomHint create_custom_hint = null)
        {
            var ach = ctrl.GetAdditionalData(ref custom_hint);
            ach.hint = hint;
            ach.others = others;
            ach.all_hints_disabled = all_hints_disabled;
            ach.touchpad_hint = touchpad_hint;
            ach.joystick_hint = joystick_hint;
            ach.create_custom_hint = create_custom_hint;

        }
        /// <summary>
        /// An empty hint counts as none. Default hints are added only when the tool asked for
        /// others or gave none. When idle, the touchpad shows tool choice (or a loading note until
        /// textures are complete) if file actions are allowed, and the grip shows scaling if moving
        /// is allowed. In use, the touchpad shows the tool's own hint, or "cancel" when no scroll
        /// wheel is active.
        /// </summary>
        static void SendCustomHint(Controller ctrl)
        {
            var ach = ctrl.GetAdditionalData(ref custom_hint);
            if (ach.hint == "")
                ach.hint = null;

            String touchpad_hint = null, grip_hint = null, joystick_hint = null;
            if (ach.others || ach.hint == null)
            {
                if (clicking_status == 0)
                {
                    if (model.allowed_actions[2]/*AllowedActions.FILE*/)
                    {
                        if (model.geometry.textures_complete)
                            touchpad_hint = "choose tool";
                        else
                            touchpad_hint = "(loading...)";
                    }

                    if (model.MoveRotateAllowed)
                        grip_hint = "grip/scale";
                }
                else
                {
                    if (ach.touchpad_hint != null)
                        touchpad_hint = ach.touchpad_hint;
                    else if (!SceneLoader.Get<TextOnController>().ScrollWheelEnabled())
                        touchpad_hint = "cancel";
                }
            }
            String tool_hint = null;
            if (ToolBase.ShouldShowMenuButton(ctrl))
                tool_hint = "menu";

            // Only the listed controller models get the tool's joystick hint.
            if (ctrl.controllerModel == Controller.Model.OculusTouch
                || ctrl.controllerModel == Controller.Model.PicoNeo3
                || ctrl.controllerModel == Controller.Model.Other
                || ctrl.controllerModel == Controller.Model.Knuckles)
                joystick_hint = ach.joystick_hint;

            // With all hints disabled, only the tool's custom hint builder is passed on, and every
            // text hint is null.
            if (ach.all_hints_disabled)
                /* This customizes the controller, changing images of the touchpad, the trigger, etc. */
                ctrl.SetControllerHints(null, null, null, null, null, ach.create_custom_hint);
            else
                ctrl.SetControllerHints(ach.hint, grip_hint, joystick_hint, touchpad_hint, tool_hint, null);
        }

        /// <summary>
        /// Record a custom hint, and add to the current selection the value that will be auto-adjusted
        /// next frame.  This means that if the user does not move anything, for one frame this
        /// InputPoint displays its value, and we can choose it on the second consecutive frame.
        ///
        /// May be called many times per frame without inconvenience.
        /// </summary>
        protected static void CustomHintAndInputPoint(Controller ctrl, Selection.Select closest,
                                                      string hint, InputPoint ip = null)
        {
            var c = ctrl.GetAdditionalData(ref input_point_candidates);
            c.MaterializeNewInputPoint(ctrl, closest, ip);
            // Raising the counter marks this frame's controller as not idle for ControllersUpdate.
            called_custom_hint_and_input_point += 1;
            closest.FlashHiddenEdges();
            CustomHint(ctrl, hint);
        }

        /// <summary>
        /// Sets end_time.seconds to -1, the value MaterializeNewInputPoint stores after creating a
        /// point, and records closest and its subspace as the candidate.
        /// </summary>
        protected static void CustomHintSticky(Controller ctrl, Selection.Select closest,
                                                      string hint)
        {
            var c = ctrl.GetAdditionalData(ref input_point_candidates);
            c.end_time.seconds = -1;
            c.prev_select = closest;
            c.stick_to_subspace = closest.GetSubspace();
            closest.FlashHiddenEdges();
            CustomHint(ctrl, hint);
        }

        /// <summary>
        /// Per-controller dwell timer: a hovered selection must stay near the same one for 0.3 s,
        /// with the controller's velocity magnitude under 0.5, before it becomes a new input point
        /// on the selection stack.
        /// </summary>
        private class InputPointCandidate
        {
            public Timed.Time end_time;
            public VRSketch4.Selection.Select prev_select;
            public AffineSubspace stick_to_subspace;

            internal void MaterializeNewInputPoint(Controller ctrl, Selection.Select closest,
                                                   InputPoint initial_input_point=null)
            {
                // A void selection or a fast-moving controller resets the timer to seconds = 0.
                if (!(closest is Selection.SelectVoid) & ctrl.velocity.magnitude < 0.5f)
                {
                    /* The closest can also just be a LockableInputPointSetting.SelectLocked()
                     * that we never want to pass directly to 'SelectNear'.
                     */
                    if (closest is LockableInputPointSetting.SelectLocked)
                        closest = ((LockableInputPointSetting.SelectLocked)closest).original;

                    // seconds 0 means no timer is running; reaching a selection that is not near
                    // prev_select restarts the 0.3 s wait from it.
                    if (end_time.seconds == 0 || !selection.SelectNear(prev_select, closest))
                    {
                        end_time = Timed.time + 0.3f;
                        prev_select = closest;
                        stick_to_subspace = closest.GetSubspace();
                    }
                    else if (Timed.time >= end_time)
                    {
                        // The new point takes closest's position and subspace, and seconds is set
                        // to -1.
                        var new_ip = new InputPoint(selection);
                        new_ip.SetPosition(closest, closest.GetSubspace());
                        selection.AddInputPoint(new_ip);
                        end_time.seconds = -1;
                    }
                }
                else
                    end_time.seconds = 0;
            }
        }

        private class AnyCustomHint
        {
            internal string hint = null, touchpad_hint = null, joystick_hint = null;
            internal Controller.CreateCustomHint create_custom_hint = null;
            internal bool others;
            internal bool all_hints_disabled = false;
            /// <summary>
            /// Clear sets others to true, so on a frame where no tool calls CustomHint the default
            /// hints still appear; CustomHint itself defaults others to false.
            /// </summary>
            internal void Clear()
            {
                this.hint = null;
                this.touchpad_hint = null;
                this.joystick_hint = null;
                this.create_custom_hint = null;
                this.others = true;
                this.all_hints_disabled = false;
            }
        };
        /// <summary>
        /// Per-controller custom hint data.
        /// </summary>
        private static AnyCustomHint[] custom_hint;

        protected static void OverlayCrossForCtrl(Controller ctrl)
        {
            /* Draw a small black cross at the controller position */
            var v_material = Selection.GetMaterial(Color.black);
            Vector3d pos = GetPos(ctrl);
            // A half-length of 0.0065 world units converted to model units through the y scale,
            // laid along the three referential axes.
            double length = 0.0065f / model.transform.localScale.y;
            var d = model.ReferentialToVector(new Vector3d(length, 0, 0));
            OverlayEdge(pos + d, pos - d, v_material, 0);
            d = model.ReferentialToVector(new Vector3d(0, length, 0));
            OverlayEdge(pos + d, pos - d, v_material, 0);
            d = model.ReferentialToVector(new Vector3d(0, 0, length));
            OverlayEdge(pos + d, pos - d, v_material, 0);
        }

        /// <summary>
        /// Finds the closest object from ctrl, which is positioned in world space.  Returns also the most
        /// common subspace on which the point lies.  Loses the current selection of input points.
        /// </summary>
        public static Selection.Select FindClosest(Controller ctrl, int ignore = 0)
        {
            // Unless both a vertex bit and the edge bit are in 'ignore', NearbyVertices does the
            // search and the cross is drawn only when it fails. That path leaves
            // called_find_closest and the section-plane request untouched; only the position
            // overload updates them.
            if ((ignore & (Selection.IGN_VERTEX | Selection.IGN_VERTEX_ALONE)) == 0 || (ignore & Selection.IGN_EDGE) == 0)
            {
                /* Slow path */
                Selection.Select closest;
                if (!NearbyVertices.FindClosest(ctrl, ignore, out closest))
                    OverlayCrossForCtrl(ctrl);
                return closest;
            }

            /* Fast path */
            OverlayCrossForCtrl(ctrl);
            return FindClosest(ctrl, ignore, GetPos(ctrl));
        }

        /// <summary>
        /// Finds the closest object from the given point (in local coordinates).  Loses the current
        /// selection of input points.
        /// 
        /// 'ignore' is a bit field:
        ///    1        -> do not return SelectPoint
        ///    2        -> do not return SelectAlongEdge AND do not return SelectPoint
        ///    4, 8     -> do not return points along specific axes (dx, dy, dz / d1, d2, d3 in the plane)
        ///    0x10, etc -- ignore the eight signs x,y,z combination
        ///    0x100     -> ignore snap points placed by the user
        /// </summary>
        public static Selection.Select FindClosest(Controller ctrl, int ignore, Vector3d pos)
        {
            // ACCEPT_SECTIONPLANE requests the default section-plane pointer for this frame unless it
            // was already decided; OverlayStart resets the decision every frame.
            if ((ignore & Selection.ACCEPT_SECTIONPLANE) != 0)
                if (!default_section_plane_pointer_should_be_shown.HasValue)
                    default_section_plane_pointer_should_be_shown = true;
            // Vertices flagged through HideTemporarilyIgnoreVertices are passed along to the
            // search.
            var closest = NewClosestFinder.FindClosest(selection, ctrl, pos, ignore, temp_ignore_vertices);
            called_find_closest = closest;
            return closest;
        }

        /// <summary>
        /// Intersects the subspace with the restriction and moves the point into the result only
        /// when the intersection lowered the dimension.
        /// </summary>
        private static void ImposeInitialSubspaceRestriction(Selection.Select closest,
                       ref AffineSubspace subspace, AffineSubspace restrict_subspace)
        {
            /* We force an initial restriction on 'restrict_subspace'.
             */
            var prev_subspace = subspace;
            subspace = subspace.Intersect(restrict_subspace);

            /* If it restricts anything, move the point to the nearest location on the restricted
             * subspace.
             */
            if (subspace.Dimension() < prev_subspace.Dimension())
            {
                var p = subspace.ProjectPointInside(closest.GetPoint());
                closest.Adjust(p);
            }
        }

        /// <summary>
        /// Start adjusting
        /// </summary>
        protected static AdjustToken AutoAdjustStart(ref Selection.Select closest, AdjustOpt adjust_opt,
                            InputPoint ip = null, AffineSubspace restrict_subspace = null)
        {
            // Kept so that every retry below measures from the point before any adjustment.
            var prev_mousepos = closest.GetPoint();

            /* Is this the end of a drag?  If so, remove the last alignments added. */
            if (RemoveAlignments(ref closest, ip, adjust_opt))
            {
                var initial_point = prev_mousepos;
                if (adjust_opt.follow_ctrl != null)
                    initial_point = GetPos(adjust_opt.follow_ctrl);

                closest = closest.GiveUpSelection(initial_point);
            }

            // Each try takes closest's subspace, applies the restriction, then FindAlignment; on
            // failure GiveUpSelection replaces closest with a less specific selection at the
            // controller position, or at the original point, and the loop tries again. It ends
            // only on success or once closest is a SelectVoid.
            while (true)
            {
                var final_subspace = closest.GetSubspace();

                if (restrict_subspace != null)
                    ImposeInitialSubspaceRestriction(closest, ref final_subspace, restrict_subspace);

                var aatoken = new AdjustToken { subspace = final_subspace };

                if (FindAlignment(ref closest, ref aatoken, ip, adjust_opt, restrict_subspace))
                    return aatoken;

                /* Fail to align at the specific distance? */
                if (closest is Selection.SelectVoid)
                {
                    /* What to do by default in case the Void was returned: force it at the fixed
                     * distance from the fixed point, if any.
                     */
                    if (adjust_opt.fixed_distance_origin.HasValue && adjust_opt.fixed_distance >= EPSILON)
                        closest.AdjustAtDistance(adjust_opt.fixed_distance_origin.Value,
                                                 adjust_opt.fixed_distance);
                    return aatoken;
                }

                var initial_point = prev_mousepos;
                if (adjust_opt.follow_ctrl != null)
                    initial_point = GetPos(adjust_opt.follow_ctrl);

                closest = closest.GiveUpSelection(initial_point);
            }
        }

        /// <summary>
        /// Records the final point for locking, then runs every queued overlay with that point.
        /// </summary>
        protected static void AutoAdjustDone(Selection.Select closest, AdjustToken aatoken)
        {
            LockableInputPointSetting.SetFinalPosition(closest);
            if (aatoken.aov != null)
                aatoken.aov(closest.GetPoint(), aatoken);
        }

        /// <summary>
        /// Compute the final Selection for this movement, and adjust it onto input-points and dimension
        /// restrictions (with 'ignore' exceptions).  Force it exactly (allowing for floating-point
        /// rounding errors) at a fixed distance of a given point, if 'fixed_distance' is given
        /// with value != 0.
        ///
        /// 'ip' is an InputPoint specific to this method that is not yet inside the InputPoint stack.
        /// </summary>
        public static void AutoAdjust(ref Selection.Select closest, AdjustOpt adjust_opt,
                              InputPoint ip = null, AffineSubspace restrict_subspace = null)
        {
            AdjustToken aatoken = AutoAdjustStart(ref closest, adjust_opt, ip, restrict_subspace);
            AutoAdjustDone(closest, aatoken);
        }

        /// <summary>
        /// Updates 'current_centimeter_scale'.
        /// </summary>
        private static void ChangedSnapDistance()
        {
            /* Set the desired order of magnitude: given the scale of our model and the snap distance,
             * we want a reasonable scale such as a centimeter.  Compute the power of 10 ('order')
             * which we would like to use.
             */
            double order = 1.0f;
            // smaller_order is the snap scale relative to 0.0175, in model units; Imperial formats
            // then express it in feet. Example: a snap scale of 0.0175 at model scale 1 gives 1.
            double smaller_order = (VRSketch4.Dialog.SettingsOptions.GetSnapScale() / 0.0175)
                                    / model.transform.localScale.y;
            switch (model.length_format)
            {
                case Model.LengthFormat.Engineering:
                case Model.LengthFormat.Architectural:
                case Model.LengthFormat.Fractional:
                    smaller_order /= 0.3048;
                    break;
                default: /* Decimal */
                    break;
            }
            // The two loops pick the power of ten 'order' with roughly 0.7·order ≤ smaller_order ≤
            // 7·order. Example: 0.05 leaves the first loop at order 100, which is inverted to
            // 0.01; 10 makes the second loop raise order from 1 to 10.
            while (smaller_order < 0.7 / order)
                order *= 10;
            order = 1.0f / order;
            while (smaller_order > 7 * order)
                order *= 10;

            current_centimeter_scale = order;
            double ratio = smaller_order / order;
            // The step becomes order/100 times 1, 2 or 5, depending on how far smaller_order is
            // above order. Example: 1 gives 0.01 (1 cm), 3 gives 0.05, 10 gives 0.1, and 0.05
            // gives 0.0005.
            if (ratio > 2.8)
                current_centimeter_scale *= 0.05;
            else if (ratio > 1.4)
                current_centimeter_scale *= 0.02;
            else
                current_centimeter_scale *= 0.01;

            switch (model.length_format)
            {
                // Engineering uses the same 1-2-5 steps in feet; e.g. smaller_order 1/0.3048 =
                // 3.28 gives 0.05 ft, i.e. 0.01524 m.
                case Model.LengthFormat.Engineering:
                    current_centimeter_scale *= 0.3048;
                    break;
                case Model.LengthFormat.Architectural:
                case Model.LengthFormat.Fractional:
                    // Above 0.49 the steps stay in feet; below that, smaller_order (already in
                    // feet) picks a fixed inch step from the table. Example: 3.28 gives 1 inch
                    // (0.0254 m).
                    if (current_centimeter_scale > 0.49)
                        current_centimeter_scale *= 0.3048;
                    else
                    {
                        /* Below that, only allow these steps:
                         *      1/8 in, 1/4 in, 1/2 in, 1 in, 2 in, 6 in
                         */
                        if (smaller_order < 0.45)
                            current_centimeter_scale = 0.003175;  /* 0.125 in */
                        else if (smaller_order < 0.9)
                            current_centimeter_scale = 0.00635;   /* 0.25 in */
                        else if (smaller_order < 1.8)
                            current_centimeter_scale = 0.0127;    /* 0.5  in */
                        else if (smaller_order < 3.6)
                            current_centimeter_scale = 0.0254;    /* 1    in */
                        else if (smaller_order < 7.5)
                            current_centimeter_scale = 0.0508;    /* 2    in */
                        else
                            current_centimeter_scale = 0.1524;    /* 6    in */
                    }
                    break;
                default: /* Decimal */
                    break;
            }

            // The selection is told about the new scale after the step was updated.
            selection.ChangedTopLevelScale(model);
        }

        public static void ChangedTopLevelScalePositionRotation(bool more_changes_coming=false,
                                                                bool screen_is_black=false)
        {
            // The rounding step is recomputed first, then the section plane and the model-scale
            // effects are updated.
            ChangedSnapDistance();

            T_SectionPlane.UpdateCutPlaneEffect(false);
            model.ChangedModelScale();
            model.ChangeHoleInGround();

            /* These are a bit costly so don't do during the drag (only at the end) */
            if (!more_changes_coming)
            {
                SkyboxPicker.FixCustomSkyboxOrientation(screen_is_black);
                NearbyVertices.ClearCache();
            }
        }

        /// <summary>
        /// With no fixed origin nothing happens. A fixed_distance above EPSILON forces the point to
        /// that distance within its subspace and fails when that is impossible. A zero distance on
        /// a line lets the point snap to an isosceles length, or rounds its distance from the
        /// origin to the rounding step.
        /// </summary>
        private static bool AdjustAtDistance(ref Selection.Select closest, ref AdjustToken aatoken,
                                             AdjustOpt adjust_opt, AffineSubspace restrict_subspace)
        {
            if (!adjust_opt.fixed_distance_origin.HasValue)
                return true;

            // center is the fixed origin; subspace is the constraint reached so far.
            var center = adjust_opt.fixed_distance_origin.Value;
            var subspace = aatoken.subspace;

            /* Adjust at a specific distance? */
            if (adjust_opt.fixed_distance > ToolBase.EPSILON)
            {
                Vector3d? input_point = subspace.AdjustAtDistance(
                             center, closest.GetPoint(), adjust_opt.fixed_distance);

                /* Could the adjustment to a specific distance fail (e.g. 'center' is too far from our
                 * plane)?  Return False in that case.
                 */
                if (input_point == null)
                    return false;

                closest.Adjust(input_point.Value);
            }
            /* Snap to the cm-scale if this is enabled and the distance lies in our 1D line? */
            else if (subspace.Dimension() == 1 && closest.CanRoundToCmScale())
            {
                /* an "isocele snap" towards the latest line intended to be parallel to */
                if (adjust_opt.force_ip_overlay || adjust_opt.align_isocele)
                    if (AlignForIsoceleTriangle(closest, center, ref aatoken))
                        return true;

                // Rounding measures from a controller, so without one there is nothing to round.
                if (adjust_opt.follow_ctrl == null)
                    return true;

                /* Only if the center is in the crossing-point line: */
                if (!subspace.Contains(center))
                    return true;

                // The distance is measured to the controller rather than to the snapped point, so
                // the rounding follows the hand.
                var control = GetPos(adjust_opt.follow_ctrl);    /* instead of final_mousepos */
                var distance = Vector3d.Distance(center, control);

                // Zero after rounding is left alone.
                if (TryRoundDistanceToCmScale(ref distance))
                    if (distance > EPSILON)
                    {
                        /* Update final_mousepos */
                        var old_mod_mp = closest.GetPoint();

                        // The rounded distance is first tried along the current selection. It is
                        // kept when the point stays in the subspace and moved less than the vertex
                        // radius; otherwise the point at the rounded distance along the
                        // center-to-point direction is considered.
                        if (closest.AdjustAtDistance(center, distance)
                                && subspace.Contains(closest.GetPoint()) 
                                && Vector3d.Distance(closest.GetPoint(), old_mod_mp)
                                        < selection.DistanceVertexMin())
                        {
                            /* a simple AdjustAtDistance like this is fine, then, and it already succeeded */
                        }
                        else
                        {
                            // That point replaces the selection only if it is clearly closer to
                            // the controller: squared ratio under 0.95, about 2.5% nearer.
                            var direction = (closest.GetPoint() - center).normalized;
                            var new_mod_mp = center + distance * direction;

                            /* don't move the snap if the new point is not clearly closer to the
                             * controller.
                             */
                            if (Vector3d.Distance2(control, new_mod_mp) < 0.95
                                                    * Vector3d.Distance2(control, old_mod_mp))
                            {
                                /* make sure the new point is exactly within 'restrict_subspace'
                                 * by setting a new subspace, instead of relying on the adjustment above
                                 * which could theoretically fail because we change the point's distance
                                 * from 'center'.
                                 */
                                var new_subspace = new AffineSpace.Line(center, direction);
                                // The new line through center must lie inside restrict_subspace;
                                // otherwise EmptyIntersection is thrown to the caller.
                                if (restrict_subspace != null
                                        && !restrict_subspace.Contains(new_subspace))
                                    throw new AffineSpace.EmptyIntersection();

                                closest = closest.GiveUpSelection(new_mod_mp);
                                aatoken.subspace = new_subspace;
                            }
                            else
                            {
                                // The failed AdjustAtDistance may have moved the point, so it is
                                // put back.
                                closest.Adjust(old_mod_mp);
                            }
                        }
                    }
                return true;
            }
            return true;
        }

        /// <summary>
        /// For an edge selection whose line does not pass near org: for each endpoint on the
        /// current subspace, looks for a face triplet (other, vertex, next) whose next edge holds
        /// org. When the point's distance from that vertex is within the edge radius of |org -
        /// vertex|, it snaps to exactly that distance and queues two highlighted segments.
        /// </summary>
        private static bool AlignForIsoceleTriangle(Selection.Select closest, Vector3d org,
                                                    ref AdjustToken aatoken)
        {
            if (!(closest is Selection.SelectAlongEdge))
                return false;

            /* Does 'org' lie on our 1D line, too?  Then there is nothing to do.
             */
            var distance_edge_min = selection.DistanceEdgeMin();
            // org lying within half an edge radius of the line means there is no second edge to
            // match.
            if (aatoken.subspace.AbsoluteDistanceToPoint(org) < distance_edge_min * 0.5)
                return false;

            Vector3d vertex = ((Selection.SelectAlongEdge)closest).p1;
            Vector3d other = ((Selection.SelectAlongEdge)closest).p2;
            /* The first point of pt2 must be our current endpoint.  Because the SelectAlongEdge could
             * resolve in the other directionn, the check is a loop over p1 and then p2.
             */
            for (int i = 0; i < 2; i++)
            {
                // The swap runs before each pass, so the first pass tests p2 as the shared vertex
                // and the second pass tests p1.
                var new_vertex = other;
                other = vertex;
                vertex = new_vertex;
                if (!aatoken.subspace.Contains(vertex))
                    continue;

                FaceEdgeDefinition[] l;
                if (!closest.TryGetFaceEdgeDefinitions(out l))
                    continue;

                foreach (var fedef in l)
                {
                    if (!(fedef is FaceDefinition))
                        continue;

                    var fdef = (FaceDefinition)fedef;
                    // Triplets are enumerated in both directions, so the match works whichever way
                    // the face loop runs.
                    foreach (var triplet in fdef.EnumBiDirVertexTriplets())
                    {
                        if (triplet.v1 != other || triplet.v2 != vertex)
                            continue;

                        /* So we found a line at an extremity 'vertex'.
                         * Does 'org' lie on the next edge (between 'v2' and 'v3')?
                         */
                        if (!org.IsBetweenPoints(triplet.v2, triplet.v3, EPSILON))
                            continue;

                        /* Yes, it does.  Adjust to the same distance as from 'org' */
                        var desired_dist = Vector3d.Distance(org, vertex);
                        // The snap happens only when the point is already within the edge radius
                        // of the desired length, and only if AdjustAtDistance succeeds.
                        var distance = Vector3d.Distance(vertex, closest.GetPoint());
                        if (Math.Abs(distance - desired_dist) < distance_edge_min
                                    && closest.AdjustAtDistance(vertex, desired_dist))
                        {
                            aatoken.aov += (Vector3d final_position, AdjustToken token) =>
                            {
                                var col = Selection.ISOCELE_ALIGN_COLOR;
                                OverlayEdge(org, vertex, Selection.GetMaterial(col),
                                                0.006f);
                                OverlayEdge(vertex, final_position, Selection.GetMaterial(col),
                                                0.006f);
                            };
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// If the snap-round-distance option is enabled, round the 'distance' to the closest value
        /// equal to an integer times the 'current_centimeter_scale' and return True.
        /// </summary>
        protected static bool TryRoundDistanceToCmScale(ref double distance)
        {
            // Example: step 0.01 turns 0.1234 into 0.12. Math.Round rounds exact halves to the
            // even multiple.
            if (VRSketch4.Dialog.SettingsOptions.GetSnapRoundDistanceOption())
            {
                distance = current_centimeter_scale *
                    Math.Round(distance / current_centimeter_scale);
                return true;
            }
            return false;
        }

        protected static List<InputPoint> GetInputPoints()
        {
            return selection.input_points;
        }

        protected virtual bool CurrentlyRedLocked()
        {
            return false;
        }

        /// <summary>
        /// The default reports no lock. An override may report a lock for the other controller
        /// hovering at other_pos, giving a position to draw the lock pointer at and a hint; 'click'
        /// is true on a fresh press.
        /// </summary>
        protected virtual LockableInputPointSetting.LockResult HoverRedLock(Vector3d other_pos, out Vector3d lock_position,
                                                                            bool click, out string custom_hint)
        {
            lock_position = Vector3d.zero;
            custom_hint = null;
            return LockableInputPointSetting.LockResult.None;
        }

        /// <summary>
        /// Two lock sources compete for the other controller. The tool's own lock comes first; the
        /// alignment-guide lock replaces it when it reports Locked, or Unlocked while the tool
        /// reported None. Locked draws the lock pointer and goes on with a "remove lock" hint;
        /// Unlocked draws the open lock and its hint, then returns without adding input points.
        /// </summary>
        protected void AddOtherInputPointsLockable(Controller other_ctrl, ref Selection.Select closest,
                                                   InputPoint initial_ip = null)
        {
            // Teleporting is blocked while any lock is active.
            if (LockableInputPointSetting.CurrentlyLocked() || CurrentlyRedLocked())
                other_ctrl_can_teleport = false;

            // A controller over a keypad click zone does not count as hovering, so it can neither
            // lock nor unlock.
            bool hovering = other_ctrl != null && !DistanceKeypad.ControllerWasOverClickZone();
            Vector3d lock_position = Vector3d.zero;
            string remove_hint = null;
            string lock_hint = null;
            Vector3d? other_pos = hovering ? GetPos(other_ctrl) : (Vector3d?)null;
            bool click = hovering && PressDown(other_ctrl);
            bool red_lock = true;

            LockableInputPointSetting.LockResult result;
            if (hovering)
                result = HoverRedLock(other_pos.Value, out lock_position, click, out lock_hint);
            else
                result = LockableInputPointSetting.LockResult.None;

            if (result != LockableInputPointSetting.LockResult.Locked)
            {
                Vector3d guide_position;
                var guide_result = LockableInputPointSetting.HoverOverAlignmentGuide(
                                        other_pos, selection, initial_ip, out guide_position, click);
                // The tool's own Locked result is never replaced, because this whole block is
                // skipped for it.
                if (guide_result == LockableInputPointSetting.LockResult.Locked ||
                        (guide_result == LockableInputPointSetting.LockResult.Unlocked &&
                         result == LockableInputPointSetting.LockResult.None))
                {
                    result = guide_result;
                    lock_position = guide_position;
                    lock_hint = "lock alignment";
                    red_lock = false;
                }
            }

            // Only an alignment-guide lock wraps closest in SelectLocked; the tool's own lock
            // leaves the selection as it is.
            switch (result)
            {
                case LockableInputPointSetting.LockResult.Locked:
                    OverlayPointer(lock_position, Quaternion.identity,
                                   red_lock ? selection.lockRedPrefab : selection.lockPrefab,
                                   O_Pointer.EMirror.None);
                    remove_hint = "remove lock";
                    other_ctrl_can_teleport = false;
                    if (!red_lock)
                        closest = new LockableInputPointSetting.SelectLocked(closest);
                    break;

                case LockableInputPointSetting.LockResult.Unlocked:
                    Debug.Assert(hovering);
                    OverlayPointer(lock_position, GetRot(other_ctrl),
                                   red_lock ? selection.lockRedUnlockedPrefab : selection.lockUnlockedPrefab,
                                   O_Pointer.EMirror.None);
                    CustomHint(other_ctrl, lock_hint);
                    other_ctrl_can_teleport = false;
                    return;
            }
            AddOtherInputPoints(other_ctrl, remove_hint);
        }

        /// <summary>
        /// The other controller searches with fixed ignore flags, pulses on a change of alignment
        /// and shows a cross pointer. It blocks teleporting when it points at something, and a
        /// steady hover turns into an input point through CustomHintAndInputPoint. custom_hint is
        /// used only when the selection gives no text.
        /// </summary>
        protected static void AddOtherInputPoints(Controller other_ctrl = null, string custom_hint = null)
        {
            if (other_ctrl == null)
                return;

            var closest = FindClosest(other_ctrl, 0x50);
            AlignmentHapticFeedback(closest, other_ctrl, true);
            OverlayPointer(closest.GetPoint(), Quaternion.identity, selection.crossPointerPrefab,
                           O_Pointer.EMirror.None);
            if (!(closest is Selection.SelectVoid))
                other_ctrl_can_teleport = false;

            string hint = closest.GetText("align to ");
            if (custom_hint != null && hint == "")
                hint = custom_hint;
            CustomHintAndInputPoint(other_ctrl, closest, hint);
        }

        private static void AddOtherInputPointsForHover(Controller idle_ctrl, Selection.Select idle_ctrl_closest)
        {
            // When the idle controller's tool already searched this frame, that result is reused;
            // otherwise the controller searches with fixed ignore flags and a transparent cross is
            // drawn.
            var closest = idle_ctrl_closest;
            if (closest == null)
            {
                closest = FindClosest(idle_ctrl, 0x54);
                if (!(closest is Selection.SelectVoid))
                    OverlayPointer(closest.GetPoint(), Quaternion.identity,
                                   selection.crossTransparentPointerPrefab, O_Pointer.EMirror.None);
            }
            if (closest is Selection.SelectVoid)
                return;

            // Unlike CustomHintAndInputPoint, this only feeds the dwell timer: no hint is set and
            // the counter stays unchanged.
            var c = idle_ctrl.GetAdditionalData(ref input_point_candidates);
            c.MaterializeNewInputPoint(idle_ctrl, closest);
        }

        /// <summary>
        /// For a using block: overlays drawn inside go to a throw-away list, and Dispose cancels
        /// and destroys them and restores the previous list, so nothing drawn in the block remains.
        /// Blocks nest, because each saves the list it replaced.
        /// </summary>
        public class TemporaryHiddenOverlays : IDisposable
        {
            OverlayList prev_overlays;

            public TemporaryHiddenOverlays()
            {
                prev_overlays = overlays;
                overlays = new OverlayList("Temporary for blinking", null);
                overlays.Start();
            }

            public void Dispose()
            {
                overlays.CancelCurrentOverlays();
                overlays.Done();
                overlays.Destroy();
                overlays = prev_overlays;
            }
        }

        /// <summary>
        /// Collects vertices, normals and triangles of several polygons into one mesh. In two-sided
        /// mode each point is stored twice, PolygonThickness in front of and behind the plane, with
        /// opposite normals and windings.
        /// </summary>
        protected class PolygonBuilder
        {
            public bool singleSided;

            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<int> triangles = new List<int>();

            /// <summary>
            /// 0.0002 world units expressed in model units, so the slab keeps the same world
            /// thickness at any model scale.
            /// </summary>
            public static float PolygonThickness
            {
                get => 0.0002f / model.transform.localScale.y;
            }

            internal void AddConvexPolygon(Vector3d[] border, Vector3 normal)
            {
                Vector3 margin = normal * PolygonThickness;
                // prev starts at the last point, so a closing point equal to the first is dropped
                // too; any point within EPSILON of the previous kept point is skipped.
                Vector3d prev = border[border.Length - 1];
                int start = vertices.Count;

                foreach (var pt in border)
                {
                    if (Vector3d.Distance2(prev, pt) < EPSILON * EPSILON)
                        continue;   /* skip duplicate points */

                    normals.Add(normal);
                    if (singleSided)
                    {
                        vertices.Add((Vector3)pt);
                    }
                    else
                    {
                        vertices.Add((Vector3)pt + margin);
                        vertices.Add((Vector3)pt - margin);
                        normals.Add(-normal);
                    }
                    prev = pt;
                }

                // Fan triangles (start, j-1, j): k kept points give k - 2 triangles, and fewer
                // than three give none.
                if (singleSided)
                {
                    for (int j = start + 2; j < vertices.Count; j++)
                    {
                        triangles.Add(start);
                        triangles.Add(j - 1);
                        triangles.Add(j);
                    }
                }
                else
                {
                    // Kept point k lies at start+2k in front and start+2k+1 behind. Each step adds
                    // a front fan triangle and the matching back triangle in reverse order.
                    // Example: three kept points give (s, s+2, s+4) and (s+1, s+5, s+3).
                    for (int j = start + 4; j < vertices.Count; j += 2)
                    {
                        triangles.Add(start);
                        triangles.Add(j - 2);
                        triangles.Add(j);
                        triangles.Add(start + 1);
                        triangles.Add(j + 1);
                        triangles.Add(j - 1);
                    }
                }
            }

            /// <summary>
            /// Unpacks the center and half-axis vectors and forwards them to the vector overload.
            /// </summary>
            internal void AddBox(NotAlignedBounds nabounds, Material border_mat = null)
            {
                Vector3d center = (Vector3d)nabounds.center;
                Vector3d dx = (Vector3d)nabounds.dx;
                Vector3d dy = (Vector3d)nabounds.dy;
                Vector3d dz = (Vector3d)nabounds.dz;
                AddBox(center, dx, dy, dz, border_mat);
            }

            /// <summary>
            /// Each pass rotates the axes so every direction becomes a face normal once, adding the
            /// two opposite faces perpendicular to it.
            /// </summary>
            internal void AddBox(Vector3d center, Vector3d dx, Vector3d dy, Vector3d dz, Material border_mat = null)
            {
                var face = new Vector3d[4];
                for (int i = 0; i < 3; i++)
                {
                    Vector3d tmp = dx;
                    dx = dy;
                    dy = dz;
                    dz = tmp;   /* pass around */

                    Vector3 normal = Vector3.Cross((Vector3)dz, (Vector3)dy);
                    // A direction with no thickness (squared cross product under EPSILON to the
                    // fourth power) skips both faces of that pair, so a flat box still gets its
                    // other faces.
                    if (normal.sqrMagnitude < (EPSILON * EPSILON) * (EPSILON * EPSILON))
                        continue;   /* flat box in this direction */
                    normal = normal.normalized;

                    face[0] = center + dx - dy - dz;
                    face[1] = center + dx + dy - dz;
                    face[2] = center + dx + dy + dz;
                    face[3] = center + dx - dy + dz;
                    // normal = dz × dy; the +dx face gets -normal and the -dx face +normal,
                    // matching their opposite corner orders.
                    AddConvexPolygon(face, -normal);
                    if (border_mat != null)
                        OverlayLoop(face, border_mat);

                    face[0] = center - dx - dy - dz;
                    face[1] = center - dx - dy + dz;
                    face[2] = center - dx + dy + dz;
                    face[3] = center - dx + dy - dz;
                    AddConvexPolygon(face, normal);
                    if (border_mat != null)
                        OverlayLoop(face, border_mat);
                }
            }

            /// <summary>
            /// Writes everything collected so far into the given mesh; there must be at least one
            /// triangle.
            /// </summary>
            internal void ApplyToMesh(Mesh mesh)
            {
                Debug.Assert(triangles.Count > 0);
                MeshMaker.SetVerticesAndIndexFormat(mesh, vertices);
                mesh.SetNormals(normals);
                mesh.SetTriangles(triangles, 0);
            }

            /// <summary>
            /// Returns false without taking an overlay when nothing was triangulated;
            /// OverlayConvexPolygon then skips its border as well.
            /// </summary>
            internal bool BuildMesh(Material mat, Material mat2 = null)
            {
                if (triangles.Count == 0)
                    return false;

                Mesh mesh = OverlayMesh(mat, mat2);
                ApplyToMesh(mesh);
                return true;
            }
        }

        /// <summary>
        /// Command sent by the one-shot selection send: cmd fixes the command name, id_list holds
        /// the ids and v the packed vectors that every selected item pushed.
        /// </summary>
        [Serializable]
        public class KSelection : KBase
        {
            public string cmd = "selection";
            public int[] id_list;
            public double[] v;
        }

        /// <summary>
        /// If this is set to True in ControllersUpdate(), it means that the sphere for
        /// "other controller teleportation" is allowed to be displayed for the current tool operation
        /// in that frame.  If it has not been set, we assume it is disabled for the operation and
        /// bypass it completely (for that frame).
        /// </summary>
        protected static bool other_ctrl_can_teleport;

        /// <summary>
        /// The teleport tool, if the other controller is currently teleporting.
        /// </summary>
        private static T_Teleport other_ctrl_is_teleporting;

        /// <summary>
        /// Options for AutoAdjust. hovering limits the stack to two input points when
        /// max_inputpoints is 0 (all). With fixed_distance_origin, a fixed_distance above EPSILON
        /// forces that exact distance, while zero allows step rounding on lines. follow_ctrl, when
        /// set, is the origin for snap radii and rounding and receives the haptic pulses.
        /// </summary>
        public struct AdjustOpt
        {
            public bool hovering;
            public bool force_ip_overlay;
            public bool thick_ip_overlay;
            public bool align_isocele;
            public int max_inputpoints;
            public Vector3d? fixed_distance_origin;
            public bool fixed_distance_origin_not_for_remotes;
            public double fixed_distance;
            public Controller follow_ctrl;
            public IgnoreSnaps ignore_snaps;
        }
        /// <summary>
        /// subspace is the constraint reached so far; aov collects the overlays drawn by
        /// AutoAdjustDone; ip_overlay_drawn records that the base input point's guide was queued.
        /// </summary>
        public struct AdjustToken
        {
            internal AffineSubspace subspace;
            internal AOverlay aov;
            internal bool ip_overlay_drawn;
        }

        /// <summary>
        /// Subspaces in which snapping is suppressed; the static Snap helpers treat a null set as
        /// suppressing nothing.
        /// </summary>
        public class IgnoreSnaps
        {
            readonly AffineSubspace[] subspaces;

            private IgnoreSnaps(AffineSubspace[] subspaces)
            {
                this.subspaces = subspaces;
            }

            public static IgnoreSnaps AtPoint(Vector3d pt)
            {
                return new IgnoreSnaps(new AffineSubspace[]
                {
                    new AffineSpace.SinglePoint(pt)
                });
            }

            /// <summary>
            /// model.axes[0] to [2] serve as the directions of the three lines through pt.
            /// </summary>
            public static IgnoreSnaps AlongModelAxes(Vector3d pt)
            {
                return new IgnoreSnaps(new AffineSubspace[] {
                    new AffineSpace.Line(pt, model.axes[0].normalized),
                    new AffineSpace.Line(pt, model.axes[1].normalized),
                    new AffineSpace.Line(pt, model.axes[2].normalized),
                });
            }

            /// <summary>
            /// model.axes[3] to [5] serve as the normals of the three planes through pt.
            /// </summary>
            public static IgnoreSnaps AlongModelPlanes(Vector3d pt)
            {
                return new IgnoreSnaps(new AffineSubspace[] {
                    AffineSpace.Plane.FromPointAndNormal(pt, model.axes[3].normalized),
                    AffineSpace.Plane.FromPointAndNormal(pt, model.axes[4].normalized),
                    AffineSpace.Plane.FromPointAndNormal(pt, model.axes[5].normalized)
                });
            }

            public static IgnoreSnaps InSubspace(AffineSubspace subspace)
            {
                return new IgnoreSnaps(new AffineSubspace[] { subspace });
            }

            public static IgnoreSnaps InSubspaces(IEnumerable<AffineSubspace> subspaces)
            {
                return new IgnoreSnaps(subspaces.ToArray());
            }

            public int Count { get { return subspaces.Length; } }

            bool Snap(Vector3d point)
            {
                foreach (var x in subspaces)
                    if (x.Contains(point))
                        return true;

                return false;
            }

            bool Snap(Vector3d point1, Vector3d point2)
            {
                foreach (var x in subspaces)
                    if (x.Contains(point1) && x.Contains(point2))
                        return true;

                return false;
            }

            bool Snap(AffineSubspace subspace)
            {
                foreach (var x in subspaces)
                    if (x.Contains(subspace))
                        return true;

                return false;
            }

            /// <summary>
            /// True when any subspace of the set contains the point.
            /// </summary>
            public static bool Snap(IgnoreSnaps ignore_snaps, Vector3d point)
            {
                return ignore_snaps != null && ignore_snaps.Snap(point);
            }

            public static bool Snap(IgnoreSnaps ignore_snaps, Vector3d point1, Vector3d point2)
            {
                return ignore_snaps != null && ignore_snaps.Snap(point1, point2);
            }

            public static bool Snap(IgnoreSnaps ignore_snaps, AffineSubspace subspace)
            {
                return ignore_snaps != null && ignore_snaps.Snap(subspace);
            }
        }

        /// <summary>
        /// Per-controller memory for haptics: the last alignment subspace and extra alignment, and
        /// the earliest time the next pulse may fire.
        /// </summary>
        private class HapticFeedback
        {
            internal AffineSubspace subspace = WholeSpace.singleton;
            internal int extra_alignment = 0;

            internal Timed.Time silent_before;
            internal const float MIN_TIME_INTERVAL = 0.15f; /* seconds */

            internal const int STRENGTH_HOVERING = 300;
            internal const int STRENGTH_DRAGGING = 500;
        };
        /// <summary>
        /// Per-controller slots through GetAdditionalData; DeactivateOverlays sets the array back
        /// to null.
        /// </summary>
        private static HapticFeedback[] haptic_feedback;

        /// <summary>
        /// This is called either when clicking on a controller (for the controller that clicked) or
        /// while moving over a point.  We detect the change in dimensional alignment and feedback
        /// something.  'hovering' gives the kind of feedback in particular situations.
        /// </summary>
        protected static void AlignmentHapticFeedback(
                Selection.Select closest, Controller haptic_ctrl, bool hovering, 
                int extra_alignment = 0, InputPoint base_ip = null)
        {
            AlignmentHapticFeedback(closest.GetSubspace(), haptic_ctrl, hovering, extra_alignment, base_ip);
        }

        /// <summary>
        /// Pulses when the new subspace does not contain the previous one, or when extra_alignment
        /// rose; the new state is stored in every case. Example: moving from a plane onto a line
        /// within it pulses, moving back to the plane does not.
        /// </summary>
        protected static void AlignmentHapticFeedback(
                AffineSubspace subspace, Controller haptic_ctrl, bool hovering,
                int extra_alignment = 0, InputPoint base_ip = null)
        {
            var hfb = haptic_ctrl.GetAdditionalData(ref haptic_feedback);

            // For a base input point with a forced plane direction, an unchanged dimension gives
            // no pulse even if the subspace itself changed.
            if (base_ip != null && base_ip.HasForcedPlaneDirection()
                    && subspace.Dimension() == hfb.subspace.Dimension())
                /* no feedback, the vibration is too annoying for tools with a forced plane direction
                 */
            { }
            else if (!subspace.Contains(hfb.subspace) || extra_alignment > hfb.extra_alignment)
            {
                /* We do haptic feedback */
                SendHapticPulse(haptic_ctrl, hovering);
            }
            hfb.subspace = subspace;
            hfb.extra_alignment = extra_alignment;
        }

        /// <summary>
        /// Rate-limited per controller to one pulse per MIN_TIME_INTERVAL (0.15 s); hovering pulses
        /// at strength 300 and dragging at 500.
        /// </summary>
        protected static void SendHapticPulse(Controller ctrl, bool hovering)
        {
            const int STRENGTH_HOVERING = 300, STRENGTH_DRAGGING = 500;

            var hfb = ctrl.GetAdditionalData(ref haptic_feedback);

            Timed.Time now = Timed.time;
            if (now >= hfb.silent_before)
            {
                var strength = hovering ? STRENGTH_HOVERING : STRENGTH_DRAGGING;
                ctrl.HapticPulse(strength);
                hfb.silent_before = now + HapticFeedback.MIN_TIME_INTERVAL;
            }
        }
    }
}
