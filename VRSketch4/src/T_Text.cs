/*
 * A VR tool that creates, moves, edits, restyles and erases text notes with leader lines, and
 * opens the voice player of a note. On hover it picks the nearest note and, by which collider was
 * hit, offers listening, moving or editing, or away from any note, adding one that points at the
 * closest scene element; a press starts the matching action. Add and move keep their state in
 * mode, new_position, add_end_closest, move_dpy and initial_input_point, which HandleDrag previews
 * and HandleAccept or HandleCancel finish. Every change goes to ExecuteOp.ExecuteOperations as a
 * KAddText or KMoveText record followed by a prebuilt KApplyGeometry.
 */
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using BaroqueUI;
using VRSketch4.Dialog;

namespace VRSketch4
{
    public class T_Text : ToolBase
    {
        /// <summary>
        /// Used as the note text when the anchor is neither an edge, a face nor a group.
        /// </summary>
        public const string DEFAULT_TEXT = "enter text...";

        /// <summary>
        /// Operation record for a new note; both points are in native group coordinates from
        /// NativeTransform.Point3a, and cmd names the operation.
        /// </summary>
        [Serializable]
        public class KAddText : KBase
        {
            public double[] arrowend;
            public double[] textpivot;
            public string text;
            public string cmd = "edit_add_text";
        }

        /// <summary>
        /// Operation record for changing an existing note, identified by id. Each caller here fills
        /// only the fields of its change: a moved point, erase = 1, flags for the arrow style, or
        /// text with settext.
        /// </summary>
        [Serializable]
        public class KMoveText : KBase
        {
            public int id, erase, flags, record;
            public double[] arrowend, textpivot;
            public string text;
            public int settext;     // 1 if you want to change the text
            public string cmd = "edit_move_text";
        }

        public O_Pointer textToolAddPointer, textToolEditPointer, textToolMovePointer;
        public Material lineNewMat;

        /// <summary>
        /// Built once in InitializeTool and appended after each operation record sent to
        /// ExecuteOperations.
        /// </summary>
        KApplyGeometry apply_add_text, apply_move_text, apply_edit_text, apply_erase_text, apply_arrow_style;
        internal KApplyGeometry apply_record_set { get; private set; }
        internal KApplyGeometry apply_record_erase { get; private set; }

        /// <summary>
        /// Pointer shown when an action is refused.
        /// </summary>
        static O_Pointer cantDoThat { get { return selection.cantUseToolPrefab; } }

        /// <summary>
        /// Per-controller slot holding the note last found by HandleHover, read again by
        /// ToolMenuCommands.
        /// </summary>
        class DpyOnCtrl
        {
            public TextNoteDisplay dpy;
        }

        /// <summary>
        /// Physics layer of note colliders; PickTextEntity queries with the mask 1 &lt;&lt; 9.
        /// </summary>
        const int TEXT_NOTE_LAYER = 9;
        internal static GameObject FirstChild(GameObject go) => go.transform.GetChild(0).gameObject;

        /// <summary>
        /// Each apply object gets the first child of the matching pointer prefab, or null for
        /// operations without one.
        /// </summary>
        protected override void InitializeTool()
        {
            apply_add_text = KApplyGeometry.Prebuild("Text", FirstChild(GetToolPrefab()));
            apply_move_text = KApplyGeometry.Prebuild("Move Text", FirstChild(textToolMovePointer.gameObject));
            apply_edit_text = KApplyGeometry.Prebuild("Edit Text", FirstChild(textToolEditPointer.gameObject));
            apply_erase_text = KApplyGeometry.Prebuild("Erase Text", null);
            apply_arrow_style = KApplyGeometry.Prebuild("Text Arrow style", null);
            apply_record_set = KApplyGeometry.Prebuild("Record Voice", null);
            apply_record_erase = KApplyGeometry.Prebuild("Erase Recording", null);
        }

        public override void HandleClickToolBoxButton()
        {
            // Drops the per-controller note cache filled by HandleHover.
            dpys_on_controller = null;
        }

        /// <summary>
        /// Returns the note whose collider scores lowest, or null if note colliders cannot be
        /// enabled or nothing usable is near. Only box and sphere colliders on the note layer
        /// within 0.05 × the clamped global scale are scored.
        /// </summary>
        public static TextNoteDisplay PickTextEntity(
                Vector3 global_position, out Collider closest_coll)
        {
            closest_coll = null;

            if (!SceneLoader.Get<TextNotes>().EnableCollidersOnTextNotes()) return null;
            float global_radius = 0.05f * TextNotes.GetClampedGlobalScale();

            float closestKnownValue = float.PositiveInfinity;
            TextNoteDisplay best = null;

            foreach (Collider c in Physics.OverlapSphere(global_position, global_radius,
                        1 << TEXT_NOTE_LAYER, QueryTriggerInteraction.Collide)) {

                float value;

                // Box score is the box distance in the box's local x/y plane, z ignored: negative
                // inside, positive outside. Example: half-size (0.2, 0.05) and a point at local
                // (0.1, 0) from the center give max(-0.1, -0.05) = -0.05.
                BoxCollider bc = c as BoxCollider;
                if (bc != null) {
                    Vector2 tmp = bc.transform.InverseTransformPoint(global_position);
                    tmp -= (Vector2)bc.center;
                    tmp = new Vector2(Mathf.Abs(tmp.x), Mathf.Abs(tmp.y));
                    tmp -= (Vector2)bc.size * 0.5f;
                    value = Mathf.Max(tmp.x, tmp.y);
                }
                else {
                    // Sphere score is the world distance to the sphere's center; other collider
                    // types are skipped.
                    SphereCollider sc = c as SphereCollider;
                    if (sc != null)
                        value = Vector3.Distance(
                            sc.transform.TransformPoint(sc.center), global_position);
                    else
                        continue;
                }

                if (value < closestKnownValue) {
                    // The note is searched below the collider; if none is found and the collider
                    // carries an O_Pointer, under its parent instead. Grayed-out notes never win.
                    var cand = c.GetComponentInChildren<TextNoteDisplay>();
                    if (cand == null && c.GetComponent<O_Pointer>() != null)
                        cand = c.transform.parent.GetComponentInChildren<TextNoteDisplay>();
                    if (cand != null && !cand.IsGrayedOut) {
                        closestKnownValue = value;
                        closest_coll = c;
                        best = cand;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Returns true only when the press starts an add or move; edit and sound open their own UI
        /// and return false, as do refusals.
        /// </summary>
        protected override bool HandleHover(Controller ctrl)
        {
            // Cleared on every hover; only a press below sets one of them again.
            add_end_closest = null;
            move_dpy = null;

            // The hovered note is stored per controller for ToolMenuCommands, including null when
            // none is near.
            var dpys = ctrl.GetAdditionalData(ref dpys_on_controller);

            // is there an existing TextNoteDisplay that we are near to?
            Collider closest_coll;
            var dpy = PickTextEntity(ctrl.position, out closest_coll);
            dpys.dpy = dpy;

            // if so, highlight it
            if (dpy != null) {
                TextNotes.Highlight(dpy);

                // The loudspeaker counts only when the hit collider is a sphere on that note's
                // loudspeakerPointer.
                bool near_loudspeaker =
                    closest_coll is SphereCollider && dpy.loudspeakerPointer != null &&
                        closest_coll.gameObject == dpy.loudspeakerPointer.gameObject;

                // Notes in a group that is not the active one may only be listened to, and only if
                // they already hold sound; everything else is refused.
                if (!dpy.entity_ggeom.is_active_self && (!near_loudspeaker || !dpy.has_sound)) {
                    CustomHint(ctrl, "text in subgroup");
                    OverlayPointer(GetPos(ctrl), GetRot(ctrl), cantDoThat);
                    return false;
                }
                else if (near_loudspeaker) {
                    dpy.HighlightLoudspeaker(false);
                    CustomHint(ctrl, dpy.has_sound ? "listen" : "record your voice");
                    // Notes outside the active group open the player with auto_close set.
                    return PressDown(ctrl) && StartSound(ctrl, dpy, !dpy.entity_ggeom.is_active_self);
                }
                else if (closest_coll is SphereCollider) {
                    // A sphere that is not the loudspeaker is the note's move handle; the pointer
                    // is drawn at its center, converted into model space.
                    var sc = (SphereCollider)closest_coll;
                    CustomHint(ctrl, "move text");
                    OverlayPointer(model.transform.InverseTransformPoint(sc.transform.TransformPoint(sc.center)), GetRot(ctrl), textToolMovePointer);
                    return PressDown(ctrl) && StartMoveText(ctrl, dpy);
                }
                else {
                    // Remaining case is a box collider, the text itself.
                    CustomHint(ctrl, "edit text");
                    OverlayPointer(GetPos(ctrl), GetRot(ctrl), textToolEditPointer);
                    return PressDown(ctrl) && StartEditText(ctrl, dpy);
                }
            }
            // Adding is refused while text labels are off in the rendering settings; existing
            // notes are still handled above.
            if (!Dialog.SettingsRendering.GetOptionTextLabels()) {
                CustomHint(ctrl, "Text Labels disabled (Settings, Rendering)");
                OverlayPointer(GetPos(ctrl), GetRot(ctrl), cantDoThat);
                return false;
            }

            // else register it as an "add text" operation
            var closest = FindClosest(ctrl, ignore: 32);
            // An empty result means the closest element gave no description, hence the fallback.
            string s = closest.GetText("attach text to ");
            if (s == "")
                s = "add text pointing here";
            CustomHintSticky(ctrl, closest, s);

            OverlayPointer(closest.GetPoint(), GetRot(ctrl), textToolAddPointer);
            // StartAddText only records the anchor; the note is created in HandleAcceptAdd.
            return PressDown(ctrl) && StartAddText(closest);
        }


        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            switch (mode)
            {
                case Mode.Add:
                    HandleDragAdd(follow_ctrl);
                    break;
                case Mode.MoveTextPivot:
                case Mode.MoveArrowEnd:
                    HandleDragMove(follow_ctrl, other_ctrl);
                    break;
            }
        }

        /// <summary>
        /// Only moves need undoing, because they change the note directly while dragging; an add is
        /// only drawn as overlays until accepted.
        /// </summary>
        protected override void HandleCancel()
        {
            switch (mode)
            {
                case Mode.MoveTextPivot:
                case Mode.MoveArrowEnd:
                    HandleCancelMove();
                    break;
            }
        }

        protected override void HandleAccept()
        {
            switch (mode)
            {
                case Mode.Add:
                    HandleAcceptAdd();
                    break;
                case Mode.MoveTextPivot:
                case Mode.MoveArrowEnd:
                    HandleAcceptMove();
                    break;
            }
        }

        /// <summary>
        /// Set by the Start methods; selects the drag, cancel and accept handlers.
        /// </summary>
        enum Mode { Add, MoveTextPivot, MoveArrowEnd }
        Mode mode;
        Vector3d new_position;
        DpyOnCtrl[] dpys_on_controller;
        /// <summary>
        /// Scene element the new note points at, fixed at press time.
        /// </summary>
        Selection.Select add_end_closest;
        /// <summary>
        /// Endpoint position when the move started; used for cancel, locking and AutoAdjust.
        /// </summary>
        InputPoint initial_input_point;


        bool StartAddText(Selection.Select closest)
        {
            mode = Mode.Add;
            add_end_closest = closest;
            return true;
        }

        /// <summary>
        /// Previews the leader from the pointer to the anchor plus the two arrowhead strokes from
        /// ComputeArrowEnd.
        /// </summary>
        void HandleDragAdd(Controller follow_ctrl)
        {
            new_position = GetPos(follow_ctrl);

            OverlayPointer(new_position, GetRot(follow_ctrl), textToolAddPointer);

            // given 'new_position' and the end-point 'add_end_closest', draw the correct lines
            var other_position = add_end_closest.GetPoint();

            OverlayEdge(new_position, other_position, lineNewMat, thickness: HALFTHICK_LINE);
            TextNotes.ComputeArrowEnd((Vector3)new_position, (Vector3)other_position,
                out Vector3 arrow_end1, out Vector3 arrow_end2);

            OverlayEdge(arrow_end1, other_position, lineNewMat, thickness: HALFTHICK_LINE);
            OverlayEdge(arrow_end2, other_position, lineNewMat, thickness: HALFTHICK_LINE);
        }

        /// <summary>
        /// Picks a default text from the anchor: an edge gets its length, a face its area, a group
        /// its definition name (or "image", "component" or "group" if unnamed); anything else keeps
        /// DEFAULT_TEXT.
        /// </summary>
        void HandleAcceptAdd()
        {
            string text = DEFAULT_TEXT;
            var edge = add_end_closest as Selection.SelectAlongEdge;
            if (edge != null) {
                text = Distance2Text(Vector3d.Distance(edge.p1, edge.p2));
            }
            else {
                var face = add_end_closest as Selection.SelectOnFace;

                if (face != null && face.face != null) {
                    text = Area2Text(face.face.FaceArea());
                }
                else {
                    var group = add_end_closest as Selection.SelectGroup;

                    if (group != null && group.topggeom != null) {
                        // The selected subgroup if any, else the top group.
                        var ggeom = group.ggeom ?? group.topggeom;
                        var cdef = ggeom.gdef.cdef;
                        text = cdef.cdef_name;
                        if (string.IsNullOrEmpty(text))
                            text = cdef.is_image ? "image" : cdef.is_component_instance ? "component" : "group";
                    }
                }
            }

            // Both points are converted by the same native group transform, so the record is in
            // the coordinates of the group being edited.
            NativeTransform nat = ExecuteOp.GetNativeGroupTransform();
            List<KBase> ops = new List<KBase>();
            ops.Add(new KAddText
            {
                arrowend = nat.Point3a(add_end_closest.GetPoint()),
                textpivot = nat.Point3a(new_position),
                text = text,
            });
            ops.Add(apply_add_text);

            OverlayEdge(new_position, add_end_closest.GetPoint(), null, 0);
            ExecuteOp.ExecuteOperations(nat, ops);
        }

        TextNoteDisplay move_dpy;
        IgnoreSnaps ignore_snaps;

        /// <summary>
        /// Moves whichever endpoint is closer to the controller by squared distance; a
        /// hidden-leader note always moves its text pivot. Example: pivot 0.1 away and arrow end
        /// 0.3 away, so the pivot moves.
        /// </summary>
        bool StartMoveText(Controller ctrl, TextNoteDisplay dpy)
        {
            var pos = GetPos(ctrl);
            Vector3d p;
            if (Vector3d.Distance2(pos, dpy.d_textpivot) < Vector3d.Distance2(pos, dpy.d_arrowend) ||
                dpy.style == TextDefinition.Style.NoLeader)
            {
                mode = Mode.MoveTextPivot;
                p = dpy.d_textpivot;
            }
            else
            {
                mode = Mode.MoveArrowEnd;
                p = dpy.d_arrowend;
            }

            // Remembers the start point for cancel, for AddOtherInputPointsLockable in
            // HandleDragMove and for AutoAdjust.
            initial_input_point = new InputPoint(selection);
            initial_input_point.SetPosition(p);
            ignore_snaps = IgnoreSnaps.AtPoint(p);

            move_dpy = dpy;
            return true;
        }

        /// <summary>
        /// Updates the note live on each drag through MoveTo; if move_dpy is gone the move is
        /// cancelled.
        /// </summary>
        void HandleDragMove(Controller follow_ctrl, Controller other_ctrl = null)
        {
            Selection.Select c;

            if (mode == Mode.MoveArrowEnd)        // only for the arrow end we allow snapping
            {
                const int MAX_MOVE_TEXT = 80;
                c = FindClosest(follow_ctrl, ignore: MAX_MOVE_TEXT);
                AddOtherInputPointsLockable(other_ctrl, ref c, initial_input_point);

                ToolBase.AutoAdjust(ref c, new AdjustOpt
                {
                    follow_ctrl = follow_ctrl,
                    ignore_snaps = ignore_snaps
                }, initial_input_point);

                CustomHintAndInputPoint(follow_ctrl, c, "move leader" + c.GetText(" to "), initial_input_point);
            }
            else
            {
                // The text pivot takes the raw controller position, still passed through
                // AddOtherInputPointsLockable.
                c = new Selection.SelectVoid { position = GetPos(follow_ctrl) };
                AddOtherInputPointsLockable(other_ctrl, ref c, initial_input_point);
            }

            new_position = c.GetPoint();

            OverlayPointer(new_position, GetRot(follow_ctrl), textToolAddPointer);

            if (!MoveTo(new_position))
                Cancel();
        }

        /// <summary>
        /// Writes pos into the endpoint that mode selects and refreshes the leader; false when no
        /// note is being moved.
        /// </summary>
        bool MoveTo(Vector3d pos)
        {
            if (move_dpy != null) {
                switch (mode) {
                    case Mode.MoveTextPivot: move_dpy.d_textpivot = pos; break;
                    case Mode.MoveArrowEnd: move_dpy.d_arrowend = pos; break;
                }
                move_dpy.UpdateLeaderLength();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Restores the moved endpoint to where it started; mode still tells which one.
        /// </summary>
        void HandleCancelMove()
        {
            var initial_position = initial_input_point.GetPosition();
            MoveTo(initial_position);
            move_dpy = null;
        }

        /// <summary>
        /// Only the moved endpoint is filled in; the other stays null in the record.
        /// </summary>
        void HandleAcceptMove()
        {
            var nat = ExecuteOp.GetNativeGroupTransform();
            var p = nat.Point3a(new_position);
            var op = new KMoveText();
            switch (mode) {
                case Mode.MoveTextPivot: op.textpivot = p; break;
                case Mode.MoveArrowEnd: op.arrowend = p; break;
            }
            ExecuteMove(nat, move_dpy, op, apply_move_text, null);
        }

        /// <summary>
        /// Skips a null note, a note not owned by the group being edited (nat.owner) and a note
        /// with id 0; otherwise sends [op, apply]. org_pos, given only by Erase, holds the note's
        /// pivot and arrow end and goes to OverlayEdge.
        /// </summary>
        void ExecuteMove(NativeTransform nat, TextNoteDisplay dpy, KMoveText op, KApplyGeometry apply, Vector3d[] org_pos)
        {
            if (dpy == null || nat.owner != dpy.entity_ggeom)
                return;
            op.id = dpy.entity_id;
            if (op.id == 0)
                return;

            var ops = new List<KBase> { op, apply };

            if (org_pos != null)
                OverlayEdge(org_pos[0], org_pos[1], null, 0f, false, true);

            ExecuteOp.ExecuteOperations(nat, ops);
        }

        /// <summary>
        /// Static entry point; looks up the T_Text instance to reach its apply objects.
        /// </summary>
        public static void Erase(TextNoteDisplay dpy)
        {
            var tool = FindTool<T_Text>();
            var org_pos = new Vector3d[] { dpy.d_textpivot, dpy.d_arrowend };

            var nat = ExecuteOp.GetNativeGroupTransform();
            tool.ExecuteMove(nat, dpy, new KMoveText { erase = 1 }, tool.apply_erase_text, org_pos);
        }

        /// <summary>
        /// Hands editing to TextNoteEdit and closes the player; returns false.
        /// </summary>
        bool StartEditText(Controller ctrl, TextNoteDisplay dpy)
        {
            TextNoteEdit.Start(ctrl, dpy);
            PopupDialogsContainer.CloseDialog<AudioDlgPlayer>();
            return false;
        }

        public static bool ChangeText(TextNoteDisplay dpy, string newtext)
        {
            // Empty text is refused unless the note has a recording; true otherwise.
            if (newtext == "" && !dpy.has_sound)
                return false;
            var tool = FindTool<T_Text>();
            var nat = ExecuteOp.GetNativeGroupTransform();
            tool.ExecuteMove(nat, dpy, new KMoveText { text = newtext, settext = 1 }, tool.apply_edit_text, null);
            return true;
        }

        /// <summary>
        /// Closes any open player before opening one bound to dpy; always returns false.
        /// </summary>
        public static bool StartSound(Controller ctrl, TextNoteDisplay dpy, bool auto_close = false)
        {
            PopupDialogsContainer.CloseDialog<AudioDlgPlayer>();
            if (dpy == null)
                return false;
            var player = PopupDialogsContainer.OpenDialog<AudioDlgPlayer>(ctrl);
            player.dpy = dpy;
            player.AutoClose = auto_close;
            return false;
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            // Acts on the note stored by this controller's last hover.
            var dpy = ctrl.GetAdditionalData(ref dpys_on_controller).dpy;

            // Style items are enabled only for a note in the active group; the flags number is
            // passed unchanged in KMoveText.flags.
            UnityAction cmd_style(int flags) =>
                PopupMenuItem.ActionIf(dpy != null && dpy.entity_ggeom.is_active_self,
                    () => {
                        var nat = ExecuteOp.GetNativeGroupTransform();
                        ExecuteMove(nat, dpy, new KMoveText { flags = flags }, apply_arrow_style, null);
                    });

            // Null when no note is hovered, so no style item is checked.
            TextDefinition.Style? curr_style =
                dpy == null ? (TextDefinition.Style?)null : dpy.style;
            // "arrow style" has no action and heads the four style choices.
            return new PopupMenuItem[] {
                new PopupMenuItem("tape player", PopupMenuItem.ActionIf(dpy != null,
                    () => StartSound(ctrl, dpy)) ),
                PopupMenuItem.separator,
                new PopupMenuItem("arrow style", PopupMenuItem.ECheckbox.Centered, null),
                new PopupMenuItem("open arrow",
                    PopupMenuItem.CheckedIf(curr_style == TextDefinition.Style.Arrow),
                        cmd_style(102)),
                new PopupMenuItem("dot",
                    PopupMenuItem.CheckedIf(curr_style == TextDefinition.Style.Dot),
                    cmd_style(166)),
                new PopupMenuItem("no arrow",
                    PopupMenuItem.CheckedIf(curr_style == TextDefinition.Style.NoArrow),
                    cmd_style(38)),
                new PopupMenuItem("hidden leader",
                    PopupMenuItem.CheckedIf(curr_style == TextDefinition.Style.NoLeader),
                    cmd_style(6)),
            };
        }
    }
}
