/*
 * Implements the teleport tool. While hovering, it shows a pulsing ring pointer or an animation
 * highlight, performs swipe snap turns, and records joystick intent for continuous movement.
 * Pressing starts a drag that draws the teleport arc and destination icons. Accepting then
 * teleports instantly, walks there in timed steps, returns to the warehouse, or hands off to the
 * animation tool when the arc ended on an animated group. Static state is shared across calls: the
 * lazily built ring, walk settings cached from the registry, the position delay of the latest
 * step, and per-controller movement flags that HandleCustomJoystick sets and
 * DoJoystickTrackingForContinuousMovement consumes and clears.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using BaroqueUI;
using static BaroqueUI.Timed;
using Time = BaroqueUI.Timed.Time;
using System.Collections.Generic;
using System.Collections;
using ICSharpCode.SharpZipLib.Zip;
using HtmlAgilityPack;
using System;
using UnityEngine.UI;
using static SaveFile;
using VRSketchCloud;
using VRSketch4.DynComp;
using Ext;
using VRSketch4.Dialog;
using static VRSketch4.Serialization;

namespace VRSketch4 {
    public class T_Teleport : ToolBase
    {
        /// <summary>
        /// Color read from the ring's material when the ring is first built. Every brightness
        /// change scales from this stored value rather than from the current color, so repeated
        /// pulses do not compound.
        /// </summary>
        private static Color base_color = Color.clear;

        /// <summary>
        /// Records which buttons each controller already held when a walk began, so that only
        /// presses made after that moment interrupt the walk.
        /// </summary>
        class ButtonCheck
        {
            internal bool trigger, grip, touchpad, menu;
        }

        /// <summary>
        /// Builds the shared ring on first use from the prefab held by the T_Teleport tool, then
        /// gives every child renderer the same scaled color. When there are several renderers,
        /// base_color ends up holding the color of the last one visited.
        /// </summary>
        static void ChangeEmissionBrightness(float level, float alpha)
        {
            if (!teleportRing)
            {
                teleportRing = Instantiate(FindTool<T_Teleport>().teleportRingPrefab);
                GrayTool.Prefabify(teleportRing.gameObject);
                foreach (Renderer ren in teleportRing.GetComponentsInChildren<Renderer>())
                {
                    // Because each renderer now owns its own material, the later writes to
                    // sharedMaterial.color recolor only this ring instance.
                    ren.material = ren.material;   // causes it to instantiate, for now
                    base_color = GetMaterialColor(ren.sharedMaterial);
                }
            }
            // Unity's Color multiply scales alpha too. For example, with level 1.25 and alpha 0.5,
            // RGB becomes 1.25 times the base and alpha becomes base alpha times 0.625.
            var c = base_color * level;
            c.a *= alpha;
            foreach (Renderer ren in teleportRing.GetComponentsInChildren<Renderer>())
                ren.sharedMaterial.color = c;
        }

        /// <summary>
        /// The sine stays in [-1, 1], so brightness swings between 0.75 and 1.25 times the base
        /// color. The phase is derived from the current time through MultiplyModulo with SPEED and
        /// 2π.
        /// </summary>
        public static O_Pointer GetBlinkingTeleportRing(float alpha = 1)
        {
            const float SPEED = 5;
            const float AMPLITUDE = 0.25f;
            ChangeEmissionBrightness(1 + AMPLITUDE * Mathf.Sin(time.MultiplyModulo(SPEED, 2 * Math.PI)), alpha);
            return teleportRing;
        }

        /// <summary>
        /// A frequency of -1 marks that the registry has not been read yet. GetRunParameters
        /// replaces it with the parsed value, or with 0, and from then on uses the cache.
        /// </summary>
        static float _running_stride = 0f;
        static float _running_frequency = -1f;
        /// <summary>
        /// Both tables are indexed by the TRANS_ constants in ToolMenuCommands: teleport, walk,
        /// jog, run. Entry 0 holds zeros, which makes GetRunParameters return false and selects
        /// instant teleport. Jog, for instance, covers 1.2 × 2.75 = 3.3 units per second.
        /// </summary>
        static readonly float[] RUNNING_STRIDES = new float[] { 0f, 0.75f, 1.2f, 2.4f };
        static readonly float[] RUNNING_FREQUENCY = new float[] { 0f, 2f, 2.75f, 3f };
        /// <summary>
        /// The walk coroutine currently running, if any. It is stopped before a new walk starts, so
        /// two walks never run at once.
        /// </summary>
        UnityEngine.Coroutine _walk_coro;
        /// <summary>
        /// Per-controller storage reached through GetAdditionalData. When it is null,
        /// AnyNewButtonPressed reports a press, so clearing it ends a running walk.
        /// </summary>
        ButtonCheck[] button_checks;

        public O_Pointer teleportRingPrefab;
        /// <summary>
        /// Static, so all tool instances and both static helpers above share one ring.
        /// </summary>
        static O_Pointer teleportRing;

        public O_Pointer interactClosePointer;
        public GrayTool configurationPrefab;
        public Sprite backToWarehouseSprite;
        public Sprite lookLeftSprite;
        public Sprite lookRightSprite;
        public Sprite undoViewSprite;
        public Sprite rallySprite;
        public Sprite rallyAutoSprite;
        public T_FixingModel fixingModelTool;

        /// <summary>
        /// Set on each drag frame when the beam points steeply up and behind the head's facing.
        /// AcceptTeleport then goes to the warehouse instead of the arc target.
        /// </summary>
        bool back_to_warehouse;
        /// <summary>
        /// True once TeleportDown has been called for the current arc. This keeps the call to once
        /// per arc and tells AcceptTeleport whether TeleportUp can yield a destination.
        /// </summary>
        bool beam_enabled;


        /// <summary>
        /// Adds a configuration tool next to this one in the menu; executing it opens the settings
        /// dialog for the controller that used it.
        /// </summary>
        public override void PrepareMenuOptions(AddGrayedToolDelegate add_tool)
        {
            var tc = Instantiate(configurationPrefab, transform.parent);
            tc.executeCmd = ShowSettingsDialog;
            tc.transform.localPosition = new Vector3(-.25f, -.13f, 0);
            add_tool(tc, GetComponent<GrayTool>());
        }

        void ShowSettingsDialog(Controller ctrl)
        {
            PopupDialogsContainer.OpenDialog<SettingsDialog>(ctrl);
        }

        internal KApplyGeometry apply_add_scene { get; private set; }


        protected override void InitializeTool()
        {
            // Built once at initialization, labelled "Add scene" with a null second argument, and
            // exposed only through the internal getter.
            this.apply_add_scene = KApplyGeometry.Prebuild("Add scene", null);
        }

        /// <summary>
        /// Returns true only when a teleport drag starts. Hovering an animated group takes
        /// precedence over teleporting. When teleporting is not allowed, the code shows only a hint
        /// that tells apart a locked model from a general block.
        /// </summary>
        protected override bool HandleHover(Controller ctrl)
        {
            GroupGeometry hovering_over_anim_ggeom;
            string hint;
            bool draw_beam = true;
            bool can_teleport = model.TeleportingAllowed;
            O_Pointer pointer = null;
            if (T_Animation.TryFindHover(ctrl, out hovering_over_anim_ggeom))
            {
                // if we pick a geometry that is part of an animation, don't let the user
                // teleport, or do anything about it; just show a hint and indicate
                // whether they can play the animation or not.
                T_Animation.DrawMode mode;
                if (hovering_over_anim_ggeom.gdef.animation != null)
                {
                    hint = "drag animated component";
                    pointer = interactClosePointer;
                    mode = T_Animation.DrawMode.HighlightAtDistance;
                }
                else
                {
                    hint = "complex animation: cannot drag";
                    pointer = selection.cantUseToolPrefab;
                    mode = T_Animation.DrawMode.Invalid;
                }
                T_Animation.HighlightAnimationGroup(ctrl, hovering_over_anim_ggeom, mode);
                draw_beam = false;
            }
            else if (can_teleport)
            {
                // Swipe snap turns run only while the model is upright and not being gripped.
                // TrackController returns a nonzero sign when it detects a swipe.
                if (ScalerRotater.ModelIsStraightUp() && !ScalerRotater.CurrentlyGripping())
                {
                    int direction = SwipeDetection.TrackController(ctrl, 0.88f);
                    if (direction != 0)
                    {
                        int n = VRSketch4.Dialog.SettingsOptions.GetJoystickTurnAngleOption();
                        // An option value of 1 means smooth turning, handled through
                        // HandleCustomJoystick. Only larger values snap, passing the option value
                        // times the swipe sign to TurnModel.
                        if (n > 1)
                        {
                            Model.TeleportingTurnInPlace.TurnModel(n * direction);
                            ctrl.HapticPulse();
                        }
                    }
                }

                hint = "teleport";
                pointer = GetBlinkingTeleportRing();
            }
            else if (model.fixed_model_position)
                hint = "model locked in space, can't teleport";
            else
                hint = "teleport disabled";

            // In the blocked cases no pointer was chosen, so only the hint is drawn.
            if (pointer != null)
                OverlayPointer(GetPos(ctrl), GetRot(ctrl), pointer, O_Pointer.EMirror.None);

            CustomHint(ctrl, hint, draw_beam, false);

            if (PressDown(ctrl))
            {
                // The animation start is deferred to a one-shot event. The event re-checks that no
                // tool is in use and that the controller is ready, since either may have changed
                // before it runs. This path returns false, so hovering continues.
                if (hovering_over_anim_ggeom != null)
                {
                    SceneLoader.OneShotEvent(() =>
                    {
                        if (GetCurrentlyUsedTool() == null && ctrl.isReady)
                        {
                            var anim_tool = FindTool<T_Animation>();
                            if (anim_tool.StartAnimation(false, hovering_over_anim_ggeom, ctrl))
                                StartUsingTool(anim_tool, ctrl);
                        }
                    });
                }
                else if (can_teleport)
                {
                    StartTeleport(ctrl);
                    return true;
                }
            }
            else
                HandleCustomJoystick(ctrl);
            return false;
        }

        protected override CustomizeController.ETouchpadHighlight TouchpadHighlight(Controller ctrl)
        {
            return CustomizeController.ETouchpadHighlight.MenuIconLeftRight;
        }

        /// <summary>
        /// The animated group under the arc on the latest drag frame. It decides whether accepting
        /// teleports or starts the animation, and is cleared on cancel and on hand-off.
        /// </summary>
        GroupGeometry pointing_to_anim_ggeom;

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            // Clears the shared ToolBase flag other_ctrl_can_teleport while this drag runs.
            ToolBase.other_ctrl_can_teleport = false;
            // check_anim_ggeom asks the teleporter to report an animated group under the arc
            // through anim.anim_ggeom.
            Teleporter.TeleportAnim anim = new Teleporter.TeleportAnim { check_anim_ggeom = true };
            if (HandleTeleport(follow_ctrl, ref anim))
            {
                CustomHint(follow_ctrl, null);
                pointing_to_anim_ggeom = anim.anim_ggeom;
                if (pointing_to_anim_ggeom != null)
                {
                    // Groups that AnimationContext reports as clickable are highlighted at a
                    // distance; all others are highlighted locally.
                    var draw_mode = (DynComp.AnimationContext.GroupIsClickable(pointing_to_anim_ggeom.gdef)
                            ? T_Animation.DrawMode.HighlightAtDistance
                            : T_Animation.DrawMode.HighlightLocal);
                    T_Animation.HighlightAnimationGroup(follow_ctrl, pointing_to_anim_ggeom, draw_mode);
                }
            }
            else
                Cancel();
        }

        protected override void HandleAccept()
        {
            // When the arc ended on an animated group, the arc is cancelled here and
            // ContinueDragAfterAccept starts the animation instead.
            if (pointing_to_anim_ggeom == null)
                AcceptTeleport();
            else
                CancelTeleport();
        }

        protected override bool ContinueDragAfterAccept(Controller follow_ctrl, Controller other_ctrl = null)
        {
            // The field is cleared before the hand-off, so a later accept or cancel cannot reuse
            // the same group. StartAnimation receives true here but false from the hover path.
            var anim_which = pointing_to_anim_ggeom;
            if (anim_which != null)
            {
                pointing_to_anim_ggeom = null;
                var anim_tool = FindTool<T_Animation>();
                if (anim_tool.StartAnimation(true, anim_which, follow_ctrl))
                    StartUsingTool(anim_tool, follow_ctrl);
            }
            return false;   // not recursive into the T_Animation's HandleDrag
        }

        protected override void HandleCancel()
        {
            pointing_to_anim_ggeom = null;
            CancelTeleport();
        }

        public override void HandleClickToolBoxButton()
        {
            T_Animation.ResetAnimationFinder();
        }

        /// <summary>
        /// The drag ends as soon as the trigger is released.
        /// </summary>
        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return true;
        }

        public override (bool, bool) EditToolMode() => (false, false);

        /// <summary>
        /// Serializes the teleporter's current overlay with its id, if there is one.
        /// </summary>
        protected override void SerializeExtraOverlays(ISerialization ser)
        {
            var current = SceneLoader.Get<Teleporter>().GetCurrentOverlay();
            if (current != null)
                current.SerializeOverlayWithId(ser);
        }

        /// <summary>
        /// Reads both registry values on the first call only. An empty or unparsable value becomes
        /// 0. Returns true only when both values are positive, so the "teleport" mode or missing
        /// settings give an instant teleport.
        /// </summary>
        static bool GetRunParameters(out float stride, out float frequency)
        {
            if (_running_frequency < 0)
            {
                var s = MessageBox.ReadRegistry("unity_running_stride", "");
                if (s == "" || !float.TryParse(s, out _running_stride))
                    _running_stride = 0f;
                s = MessageBox.ReadRegistry("unity_running_frequency", "");
                if (s == "" || !float.TryParse(s, out _running_frequency))
                    _running_frequency = 0f;
            }
            stride = _running_stride;
            frequency = _running_frequency;
            return (stride > 0 && frequency > 0);
        }

        /// <summary>
        /// The menu is rebuilt each time it opens. Check marks and hints reflect the settings at
        /// that moment, and a locked model disables every action that would move the view.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            var teleporter = SceneLoader.Get<Teleporter>();
            var setting = teleporter.gravity_setting;
            bool locked = model.fixed_model_position;

            UnityAction back_to_warehouse_action = () =>
            {
                var teleport = new Model.TeleportingBackToWarehouse();
                teleport.Start();
            };

            // Enabled only if a previous location exists. The stored location is cleared before it
            // starts, so one teleport can be undone only once. The null re-check covers a change
            // between building the menu and clicking.
            UnityAction undo_latest_action = PopupMenuItem.ActionIf(
                Model.TeleportingBase.location_before_most_recent_teleport != null,
                () =>
                {
                    var back = Model.TeleportingBase.location_before_most_recent_teleport;
                    Model.TeleportingBase.location_before_most_recent_teleport = null;
                    if (back != null)
                        back.Start();
                });

            UnityAction show_scenes_list_action = () =>
            {
                var dialog = PopupDialogsContainer.OpenDialog<SettingsDialog>(ctrl);
                dialog.ActivatePage<SettingsScenes>();
            };

            PopupMenuItem rally_item;
            IMultiPlayerNetworking mp;
            // With a multiplayer connection the item has two columns: column 0 rallies through a
            // deferred one-shot event, and column 1 toggles auto rally. Otherwise a single item is
            // shown with a null action.
            if (SceneLoader.Get<NetworkConn>().IsConnectedMultiplayer(out mp))
            {
                var auto_rally = VRSketch4.Dialog.SettingsCollaborators.AutoRally;
                rally_item = new PopupMenuItem(
                    new string[] { "    “rally” everybody here",
                                   auto_rally ? "✓    auto" : "    auto" },
                    new Sprite[] { rallySprite,
                                   rallyAutoSprite },
                    new Color(0.75f, 0, 0), (int column) =>
                    {
                        switch (column)
                        {
                        case 0:
                            SceneLoader.OneShotEvent(() =>
                            {
                                VRSketch4.Dialog.SettingsCollaborators.RallyToMe();
                            });
                            break;
                        case 1:
                            VRSketch4.Dialog.SettingsCollaborators.ToggleAutoRally();
                            break;
                        }
                    },
                    "Forces everybody else to teleport to your\nlocation.  If 'auto' is set, 'rally' is\ndone everytime you use the teleporter.\nNote: for best results, everybody\nmust use VR Sketch version 19 or more.");
            }
            else
            {
                rally_item = new PopupMenuItem(
                    "“rally” everybody here", rallySprite,
                    new Color(0.75f, 0, 0), null,
                    "In multiplayer, this forces everybody\nelse to teleport to your location.");
            }

            // The SET_ values are the gravity_setting numbers and follow the order of the four arc
            // columns. The TRANS_ values index both running tables and follow the order of the
            // four transport columns.
            const int SET_SHORT = 0;
            const int SET_REGULAR = 1;
            const int SET_LONG = 2;
            const int SET_FLAT = 3;
            const int TRANS_TELEPORT = 0;
            const int TRANS_WALK = 1;
            const int TRANS_JOG = 2;
            const int TRANS_RUN = 3;

            // The return value is ignored here; stride and frequency are used only to place the
            // check mark, within 0.01 of a table entry.
            GetRunParameters(out float stride, out float frequency);
            bool cont_moves = VRSketch4.Dialog.SettingsOptions.GetContinuousMovementOption();

            List<PopupMenuItem> result = new List<PopupMenuItem>();

            result.AddRange(new PopupMenuItem[]
            {
                new PopupMenuItem("curve of teleport arc", PopupMenuItem.ECheckbox.Centered, null),
                new PopupMenuItem(new string[] {
                                    (setting==SET_SHORT ? "✓" : "") + "short",
                                    (setting==SET_REGULAR ? "✓" : "") + "regular",
                                    (setting==SET_LONG ? "✓" : "") + "long",
                                    (setting==SET_FLAT ? "✓" : "") + "flat"
                                 },
                                (int new_setting) => {
                                    teleporter.gravity_setting = new_setting;
                                },
                    "Shape of the teleport arc, from\nstrongly curved reaching only nearby\nlocations, to completely straight"),

                new PopupMenuItem("transport mode", PopupMenuItem.ECheckbox.Centered, null),
                new PopupMenuItem(new string[] {
                                    (Mathf.Abs(stride - RUNNING_STRIDES[TRANS_TELEPORT]) < 0.01f &&
                                            Mathf.Abs(frequency - RUNNING_FREQUENCY[TRANS_TELEPORT]) < 0.01f ? "✓" : "") + "teleport",
                                    (Mathf.Abs(stride - RUNNING_STRIDES[TRANS_WALK]) < 0.01f &&
                                            Mathf.Abs(frequency - RUNNING_FREQUENCY[TRANS_WALK]) < 0.01f ? "✓" : "") + "walk",
                                    (Mathf.Abs(stride - RUNNING_STRIDES[TRANS_JOG]) < 0.01f &&
                                            Mathf.Abs(frequency - RUNNING_FREQUENCY[TRANS_JOG]) < 0.01f ? "✓" : "") + "jog",
                                    (Mathf.Abs(stride - RUNNING_STRIDES[TRANS_RUN]) < 0.01f &&
                                            Mathf.Abs(frequency - RUNNING_FREQUENCY[TRANS_RUN]) < 0.01f ? "✓" : "") + "run"
                                 },
                                (int set) => {
                                    // Updates the cache and persists it with two decimals;
                                    // choosing jog, for example, writes "1.20" and "2.75". Later
                                    // calls to GetRunParameters use the cache without re-reading
                                    // the registry.
                                    _running_stride = RUNNING_STRIDES[set];
                                    _running_frequency = RUNNING_FREQUENCY[set];
                                    MessageBox.WriteRegistry("unity_running_stride", string.Format("{0:F2}", _running_stride));
                                    MessageBox.WriteRegistry("unity_running_frequency", string.Format("{0:F2}", _running_frequency));
                                },
                    "How you are transported to the target:\n'teleport' is a single blink where you appear\nat the destination immediately; the alternatives\nare going there at walk/jog/run speed.\nThese modes are done as a series of 'jumps'."),

                new PopupMenuItem("continuous movements", PopupMenuItem.CheckedIf(cont_moves),
                    () =>
                    {
                        // Toggles relative to the value captured when the menu was built.
                        VRSketch4.Dialog.SettingsOptions.SetContinuousMovementOption(!cont_moves);
                    },
                    "Lets you walk around with the joystick up/down\nor touching the touchpad near the top/bottom.\nIt is more natural at first try than teleporting.\nKnown to cause motion sickness to some people, either\nquickly or after a while. In that case, please take\na break, and consider disabling this feature for the\nbest experience."),

                PopupMenuItem.separator,
                new PopupMenuItem("flip world 90°", PopupMenuItem.CheckedIf(!ScalerRotater.ModelIsStraightUp()),
                    PopupMenuItem.ActionIf(!locked,
                                        () => ScalerRotater.TiltOrUntiltModel(ctrl)),
                                        locked ? "Model locked in space, can't flip"
                                               : "Flip the model on its side,\n90° from the direction you\nare facing now"),

                new PopupMenuItem("position model in space...",
                                        () => T_FixingModel.PositionModelInSpace(ctrl, fixingModelTool),
                                        "Set or adjust the position\nof the model in space.\nUseful in passthrough modes")
            });


            // Offered only once a fixed position has been saved.
            if (T_FixingModel.HasSavedFixedPosition)
                result.Add(new PopupMenuItem("lock to chosen position", PopupMenuItem.CheckedIf(locked),
                                        T_FixingModel.ToggleLockToChosenPosition,
                                        "Lock or unlock the model in space\nto its chosen position"));

            result.AddRange(new PopupMenuItem[]
            {
                PopupMenuItem.separator,
                new PopupMenuItem("go to warehouse", backToWarehouseSprite, new Color(0.75f, 0, 0),
                    PopupMenuItem.ActionIf(!locked, back_to_warehouse_action),
                                        locked ? "Model locked in space, can't teleport"
                                               : "Go back to the warehouse scene\nwhere every model starts"),
                new PopupMenuItem("go back", undoViewSprite, new Color(0.75f, 0, 0),
                    PopupMenuItem.ActionIf(!locked, undo_latest_action),
                                        locked ? "Model locked in space, can't teleport"
                                               : "Cancel the latest teleport"),
                new PopupMenuItem("list of scenes...", show_scenes_list_action),
                rally_item,
                PopupMenuItem.separator,
                new PopupMenuItem("turn left", lookLeftSprite, new Color(0, 0.75f, 0),
                    PopupMenuItem.ActionIf(!locked,
                                        () => _Turn(ctrl, -1)),
                                        locked ? "Model locked in space, can't turn"
                                               : "turn the view left by 90 degrees"),
                new PopupMenuItem("turn right", lookRightSprite, new Color(0, 0.75f, 0),
                    PopupMenuItem.ActionIf(!locked,
                                        () => _Turn(ctrl, +1)),
                                        locked ? "Model locked in space, can't turn"
                                               : "turn the view right by 90 degrees")
            });
            return result;
        }

        /// <summary>
        /// Turns by a quarter turn: -1 gives -90° (left) and +1 gives +90° (right).
        /// </summary>
        static void _Turn(Controller ctrl, int direction)
        {
            var teleport = new Model.TeleportingTurnInPlace(ctrl, direction * 90f);
            teleport.Start();
        }

        /// <summary>
        /// Resets per-drag state. Setting beam_enabled to false makes the first HandleTeleport call
        /// TeleportDown.
        /// </summary>
        public void StartTeleport(Controller ctrl)
        {
            back_to_warehouse = false;
            beam_enabled = false;
            pointing_to_anim_ggeom = null;
        }

        /// <summary>
        /// Variant that does not detect animated groups along the arc.
        /// </summary>
        public bool HandleTeleport(Controller follow_ctrl)
        {
            Teleporter.TeleportAnim anim = new Teleporter.TeleportAnim { check_anim_ggeom = false };
            return HandleTeleport(follow_ctrl, ref anim);
        }

        /// <summary>
        /// Returns false only when teleporting is disallowed, and true on every other frame,
        /// whether or not an arc is drawn.
        /// </summary>
        public bool HandleTeleport(Controller follow_ctrl, ref Teleporter.TeleportAnim anim)
        {
            if (!model.TeleportingAllowed)
                return false;

            var teleporter = SceneLoader.Get<Teleporter>();

            Vector3 user_head_origin, user_head_direction;
            teleporter.BeamOriginAndDirection(follow_ctrl, out user_head_origin, out user_head_direction);
            user_head_direction = user_head_direction.normalized;

            back_to_warehouse = false;
            // The warehouse gesture needs the normalized beam to point more than about 53° above
            // horizontal and not toward the head's flattened forward. For example, beam (0, 0.9,
            // -0.436) with head forward (0, 0, 1) gives y > 0.8 and a dot of -0.436 ≤ 0, so the
            // warehouse is chosen. Only the sign of the dot product matters, so head_forward is
            // not normalized.
            if (user_head_direction.y > 0.8f)
            {
                Vector3 head_forward = BaroqueUI.Baroque.GetHeadTransform().forward;
                head_forward.y = 0;
                back_to_warehouse = (Vector3.Dot(head_forward, user_head_direction) <= 0);
            }

            if (back_to_warehouse)
            {
                // Clearing beam_enabled here makes pointing back down start a fresh arc with
                // TeleportDown.
                teleporter.CancelArc();
                beam_enabled = false;
            }
            else
            {
                if (!beam_enabled)
                {
                    teleporter.TeleportDown();
                    beam_enabled = true;
                }
                List<Teleporter.TeleportIcon> icons = new List<Teleporter.TeleportIcon>();
                teleporter.TeleportDrag(follow_ctrl, icons, ref anim);

                // Each icon is turned to face horizontally away from the controller, with y zeroed
                // so it stays upright. Its position and rotation are converted into the model's
                // local frame before it is overlaid.
                foreach (var icon in icons)
                {
                    Vector3 vect = icon.center - follow_ctrl.position;
                    vect.y = 0;
                    var quat = Quaternion.LookRotation(vect);
                    OverlayPointer(
                        (Vector3d)model.transform.InverseTransformPoint(icon.center),
                        Quaternion.Inverse(model.transform.rotation) * quat,
                        icon.selected ? icon.icon_active : icon.icon_inactive,
                        O_Pointer.EMirror.None);
                }
            }
            return true;
        }

        public void AcceptTeleport()
        {
            // TeleportUp may produce no destination, in which case nothing moves.
            if (beam_enabled)
            {
                if (!back_to_warehouse)
                {
                    Vector3 global_dest_pt;
                    if (SceneLoader.Get<Teleporter>().TeleportUp(out global_dest_pt))
                        StartTeleportingTo(global_dest_pt);
                }
                else
                    SceneLoader.Get<Teleporter>().CancelArc();
            }

            // Checked independently of beam_enabled, which HandleTeleport has already cleared in
            // the warehouse case.
            if (back_to_warehouse)
            {
                var teleport = new Model.TeleportingBackToWarehouse();
                teleport.Start();
            }
        }

        public void CancelTeleport()
        {
            SceneLoader.Get<Teleporter>().CancelArc();
        }

        /// <summary>
        /// Teleports instantly when walk settings are disabled or the model's y scale differs from
        /// 1 by more than EPSILON. Otherwise it walks in steps toward the destination, which is
        /// kept in model-local coordinates.
        /// </summary>
        public void StartTeleportingTo(Vector3 global_dest_pt)
        {
            Vector3 dest_pt = model.transform.InverseTransformPoint(global_dest_pt);
            float stride, frequency;

            if (!GetRunParameters(out stride, out frequency) ||
                    Mathf.Abs(model.transform.localScale.y - 1) > EPSILON)
            {
                var teleport = new Model.TeleportingRegular { destination_position = dest_pt };
                teleport.Start();
            }
            else
            {
                // Any earlier walk is stopped, and buttons held right now are snapshotted so they
                // do not abort the new walk.
                if (_walk_coro != null)
                {
                    SceneLoader.StopCustomCoroutine(_walk_coro);
                }
                ResetButtonPressed();
                _walk_coro = SceneLoader.StartCustomCoroutine(_DoWalk(stride, frequency, dest_pt));
            }
        }

        /// <summary>
        /// Records each controller's current button state as the baseline that AnyNewButtonPressed
        /// compares against.
        /// </summary>
        void ResetButtonPressed()
        {
            foreach (var ctrl in Baroque.GetControllers())
            {
                var bc = ctrl.GetAdditionalData(ref button_checks);
                bc.trigger = ctrl.triggerPressed;
                bc.grip = ctrl.gripPressed;
                bc.touchpad = ctrl.touchpadPressed;
                bc.menu = ctrl.menuPressed;
            }
        }

        /// <summary>
        /// Clearing the snapshot makes AnyNewButtonPressed return true, so a running walk ends at
        /// its next per-frame check without the final teleport.
        /// </summary>
        public void HandActionStopWalking()
        {
            button_checks = null;
        }

        /// <summary>
        /// Only a transition from released in the snapshot to pressed now counts. A button that was
        /// held at the start and is still held does not.
        /// </summary>
        bool AnyNewButtonPressed()
        {
            if (button_checks == null)
                return true;

            foreach (var ctrl in Baroque.GetControllers())
            {
                var bc = ctrl.GetAdditionalData(ref button_checks);
                if (ctrl.triggerPressed && !bc.trigger) return true;
                if (ctrl.gripPressed && !bc.grip) return true;
                if (ctrl.touchpadPressed && !bc.touchpad) return true;
                if (ctrl.menuPressed && !bc.menu) return true;
            }
            return false;
        }

        /// <summary>
        /// Waits one frame, then repeatedly recomputes the remaining camera offset to dest_pt and
        /// takes one equal share of it. For example, 5.0 remaining with stride 1.2 gives ceil(4.17)
        /// = 5 shares of 1.0; the next pass has 4.0 left and ceil(3.33) = 4 shares, again 1.0. When
        /// no more than one stride remains, a final regular teleport lands exactly.
        /// GetRunParameters guarantees a positive stride and frequency, so the divisions are
        /// defined.
        /// </summary>
        IEnumerator _DoWalk(float stride, float frequency, Vector3 dest_pt)
        {
            int num_steps = 0;

            yield return null;

            Vector3 delta;
            while (true)
            {
                delta = Model.TeleportingRegular.ComputeCameraPositionDelta(dest_pt);
                float remaining_length = delta.magnitude;
                if (remaining_length <= stride)
                {
                    break;
                }
                delta /= Mathf.Ceil(remaining_length / stride);
                var tp = new Model.TeleportingStep { fadeout_time = 0, model_offset = delta };
                // The step counter makes every step after the first, including the final one, call
                // KeepOldStateTeleportingBack.
                if (num_steps++ > 0)
                    tp.KeepOldStateTeleportingBack();
                tp.Start();
                PhotoImageFrame.SkipNextFrame();
                // Steps are spaced 1/frequency seconds apart (0.5 s when walking). The step's
                // offset and end time are published for GetPositionDelay.
                Time end_time = time + 1.0f / frequency;
                position_delay_end_time = end_time;
                position_delay_per_second = delta * frequency;
                do
                {
                    yield return null;
                    // A new button press abandons the walk where it stands, skipping the final
                    // teleport.
                    if (AnyNewButtonPressed())
                        yield break;
                } while (time < end_time);
            }

            var tp_end = new Model.TeleportingRegular { fadeout_time = 0, destination_position = dest_pt };
            if (num_steps++ > 0)
                tp_end.KeepOldStateTeleportingBack();
            tp_end.Start();
            PhotoImageFrame.SkipNextFrame();

            // After the loop, delta is the whole undivided remainder, so the published delay
            // covers the last jump.
            position_delay_end_time = time + 1.0f / frequency;
            position_delay_per_second = delta * frequency;
        }

        static Vector3 position_delay_per_second;
        static Time position_delay_end_time;

        /// <summary>
        /// Returns the part of the latest jump not yet "elapsed", shrinking linearly to zero. For
        /// example, a step of (1, 0, 0) at frequency 2 publishes (2, 0, 0) per second for 0.5 s;
        /// 0.2 s later, 0.3 s remain, giving (0.6, 0, 0).
        /// </summary>
        public static Vector3 GetPositionDelay()
        {
            Time time = Timed.time;
            if (time < position_delay_end_time)
            {
                return position_delay_per_second * (float)(position_delay_end_time - time);
            }
            else
                return Vector3.zero;
        }

        /// <summary>
        /// Per-controller movement flags, set by HandleCustomJoystick during hover and cleared by
        /// DoJoystickTrackingForContinuousMovement.
        /// </summary>
        class TrackCM
        {
            internal bool updown = false;
            internal bool leftright = false;
        }

        static T_Teleport.TrackCM[] controllers_tracking_movement;
        /// <summary>
        /// True while smooth movement is in progress, so that exactly one
        /// TeleportingContinuousMovementDone is started when it stops.
        /// </summary>
        static bool continuous_movement = false;

        /// <summary>
        /// Both flags are cleared as they are read, so movement happens only on frames where hover
        /// set them again. Movement uses the average of the controller's and head's flattened
        /// forward, at up to 2.1 units per second, scaled by touchpad y. Turning runs at 145 per
        /// second in the sign of touchpad x.
        /// </summary>
        public static void DoJoystickTrackingForContinuousMovement(Controller[] controllers)
        {
            const float speed = 2.1f;
            const float turning_speed = 145;

            if (model.geometry == null)
                return;
            Vector3 cont_movement = Vector3.zero;
            float cont_turning = 0f;

            foreach (var ctrl in controllers)
            {
                var tcm = ctrl.GetAdditionalData(ref controllers_tracking_movement);
                if (tcm.updown)
                {
                    tcm.updown = false;
                    // The threshold depends on whether the touchpad is touched. The axis must also
                    // exceed 1.25 times the other: position (0.2, 0.9) passes because 0.9 > 0.25.
                    float update_or_down = ctrl.touchpadTouched ? 0.75f : CURRENT_GROUP_BOUNDS_EXPAND;
                    if (!ctrl.touchpadPressed &&
                            Mathf.Abs(ctrl.touchpadPosition.y) > update_or_down &&
                            Mathf.Abs(ctrl.touchpadPosition.y) > Mathf.Abs(ctrl.touchpadPosition.x) * 1.25f)
                        {
                            var head_transform = Baroque.GetHeadTransform();
                            Vector3 direction = ctrl.forward + head_transform.forward;
                            direction.y = 0;
                            direction.Normalize();
                            direction *= speed * ctrl.touchpadPosition.y;
                            cont_movement += direction;
                        }
                }

                if (tcm.leftright)
                {
                    tcm.leftright = false;
                    float update_or_down = ctrl.touchpadTouched ? 0.75f : CURRENT_GROUP_BOUNDS_EXPAND;
                    if (!ctrl.touchpadPressed &&
                            Mathf.Abs(ctrl.touchpadPosition.x) > update_or_down &&
                            Mathf.Abs(ctrl.touchpadPosition.x) > Mathf.Abs(ctrl.touchpadPosition.y) * 1.25f)
                    {
                        cont_turning += Mathf.Sign(ctrl.touchpadPosition.x) * turning_speed;
                    }
                }
            }

            // Because && binds tighter than ||, this stops either when there is no input or when
            // the model is locked. The done event is started only if movement was in progress.
            if (cont_movement == Vector3.zero && cont_turning == 0f || model.fixed_model_position)
            {
                if (continuous_movement)
                {
                    var tp = new Model.TeleportingContinuousMovementDone { fadeout_time = 0 };
                    tp.Start();
                    continuous_movement = false;
                }
                return;
            }

            Vector3 offset = cont_movement * UnityEngine.Time.deltaTime;

            // Floor and wall handling applies only in the Outside tableau; elsewhere the raw
            // offset is applied.
            if (TableauChanger.currentTableau == TableauChanger.Tableau.Outside)
            {
                GeomColliders.LazilyUpdateAllVisibleMeshes();
                Vector3 hmpos = BaroqueUI.Baroque.GetHeadTransform().position;
                // The probe starts at the head's horizontal position at world height 0.1, already
                // shifted by this frame's offset.
                hmpos.y = 0.1f;
                hmpos = hmpos + offset;

                RaycastHit hit;

                // lift up if foots are below the floor level
                if (SphereCastIncludingAtStartingPosition(hmpos + 0.5099f * Vector3.up, 0.1f,
                        Vector3.down, out hit, 1.5296999f,
                        263168))
                {
                    if (hit.distance < EPSILON)
                    {
                        // A sphere that already overlaps geometry at its start reports distance 0;
                        // the move is then slowed to 40% instead of lifted.
                        offset *= 0.4f;
                    }
                    else
                    {
                        // A hit at 0.4 raises the user by 0.1099. A hit farther than 0.5099 gives
                        // a negative value and lowers them instead.
                        offset.y += (0.5099f - hit.distance);
                    }
                }

                // don't walk through walls (unless we setup for it)
                if (!VRSketch4.Dialog.SettingsOptions.GetWalkThroughWallsOption())
                {
                    // this is Monte-Carlo 4 simulation steps:
                    // the delta should respect two constraints: we should only move by
                    // 'offset' for the first part of the way, but then we should move
                    // with less distance than that, at least for the height movement.

                    Vector3 hm_pos = BaroqueUI.Baroque.GetHeadTransform().position;
                    // The capsule spans from the head down by this height, with a floor of
                    // EXTRATHICK_LINE, and has radius 0.085. Its origin is pushed 0.085 ahead in
                    // the move direction.
                    float height = Mathf.Max(hm_pos.y - 0.5099f - 0.085f, EXTRATHICK_LINE);
                    Vector3 new_pos = hm_pos;
                    for (int counter = 4; counter > 0; counter -= 1)
                    {
                        float remains = offset.magnitude;
                        if (remains < EPSILON)
                            break;
                        Vector3 direction = offset / remains;
                        Vector3 origin = new_pos + direction * 0.085f;
                        if (!CapsuleCastIncludingAtStartingPosition(origin, origin + Vector3.down * height,
                                 0.085f, direction, out hit, remains + 0.1f,
                                263168))
                        {
                            new_pos = new_pos + offset;
                            break;
                        }
                        // Starting inside a wall stops the user in place.
                        if (hit.distance < EPSILON)
                            break;
                        // Advances half of the free distance, keeping a 0.1 margin: a hit at 0.5
                        // moves the user 0.2. The remaining offset then loses its component into
                        // the wall so it slides along it. The loop stops once the remaining offset
                        // no longer points into the surface.
                        Vector3 move_towards_vert = direction * Mathf.Max(0.0f, (hit.distance - 0.1f) * 0.5f);
                        new_pos += move_towards_vert;
                        offset -= move_towards_vert;
                        float scalar = Vector3.Dot(hit.normal, offset);
                        if (scalar > -1e-5)
                            break;
                        offset -= hit.normal * scalar;
                    }
                    // The unmoved remainder of offset is discarded.
                    offset = new_pos - hm_pos;   // amount that the user was moved
                }
            }

            // The user is moved by shifting the model the opposite way.
            model.transform.position -= offset;

            // Smooth turning applies only on frames without translation.
            if (cont_turning != 0f && cont_movement == Vector3.zero)
            {
                float turn = cont_turning * UnityEngine.Time.deltaTime;
                Model.TeleportingTurnInPlace.TurnModel(turn);
            }

            ChangedTopLevelScalePositionRotation();
            continuous_movement = true;
        }

        /// <summary>
        /// Physics.SphereCast ignores colliders the sphere already overlaps at its origin, so
        /// overlap is checked first. That case reports a hit at distance 0 with otherwise default
        /// fields, including a zero normal, which the callers detect through their EPSILON checks.
        /// </summary>
        static bool SphereCastIncludingAtStartingPosition(Vector3 origin, float radius,
                        Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            if (Physics.CheckSphere(origin, radius, layerMask))
            {
                hitInfo = new RaycastHit { distance = 0 };
                return true;
            }
            else
                return Physics.SphereCast(origin, radius, direction, out hitInfo, maxDistance, layerMask);
        }

        /// <summary>
        /// Capsule counterpart of the sphere helper: an overlap at the start reports a distance-0
        /// hit with a default normal.
        /// </summary>
        static bool CapsuleCastIncludingAtStartingPosition(Vector3 point1, Vector3 point2, float radius,
                        Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            if (Physics.CheckCapsule(point1, point2, radius, layerMask))
            {
                hitInfo = new RaycastHit { distance = 0 };
                return true;
            }
            else
                return Physics.CapsuleCast(point1, point2, radius, direction, out hitInfo, maxDistance, layerMask);
        }

        /// <summary>
        /// Called from HandleHover on frames without a press. It arms this controller's flags for
        /// the next DoJoystickTrackingForContinuousMovement pass. Smooth turning is armed only when
        /// the turn-angle option equals 1; larger values are snap turns handled in HandleHover.
        /// </summary>
        protected override bool HandleCustomJoystick(Controller ctrl)
        {
            bool cont_move_setting = VRSketch4.Dialog.SettingsOptions.GetContinuousMovementOption();
            bool joystick_turning = VRSketch4.Dialog.SettingsOptions.GetJoystickTurnAngleOption() == 1;
            TrackCM tcm = ctrl.GetAdditionalData(ref controllers_tracking_movement);
            tcm.updown = cont_move_setting;
            tcm.leftright = joystick_turning;
            return cont_move_setting || joystick_turning;
        }
    }
}
