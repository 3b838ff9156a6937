/*
 * Implements an erase tool. While hovering, it picks a target in priority order: the explicit
 * guide point or its forced line first, then a text entity or note line when nothing else is near,
 * then a section plane, then model geometry. It highlights the target and records an EraseKind
 * when the trigger is pressed. Section planes, guide points and text entities are removed at once
 * on press, and note lines hand off to a T_Note.Erase object. Geometry is gathered into the shared
 * selection while dragging, then sent on accept as pick messages plus a command and a prebuilt
 * KApplyGeometry. Static menu helpers build hide, unhide-all, cut and paste-in-place requests the
 * same way.
 */
namespace VRSketch4 {

using UnityEngine;
using System.Collections.Generic;
using BaroqueUI;


public class T_Eraser : ToolBase {


    /// <summary>
    /// The GameObject of this pointer becomes the icon of the prebuilt "Hide" apply geometry.
    /// </summary>
    public O_Pointer hidePointer;
    public GameObject unhideAllIcon;


    protected override string GetStatToolName() {
        // The "F" format appends the enum name, so an erase of the selection reports
        // "T_EraserSelection".
        return "T_Eraser" + erase_kind.ToString("F");
    }


    enum EraseKind { Unknown, Single, Selection, SectionPlane, GuidePoint, NoteLine, TextEntity };
    /// <summary>
    /// Reset to Unknown on every hover and set only in the call where the trigger is pressed.
    /// </summary>
    EraseKind erase_kind;
    /// <summary>
    /// Snapshot of the user's selection taken when a single-item erase replaces it, put back in
    /// HandleAccept and dropped in HandleCancel.
    /// </summary>
    Selection.Select[] original_selection;
    /// <summary>
    /// While non-null, drag, accept and cancel are delegated to this object instead of the
    /// selection-based erase.
    /// </summary>
    T_Note.Erase note_erase;
    /// <summary>
    /// Overwritten by PickTextEntity on each hover that reaches it, and null when no text entity is
    /// under the controller.
    /// </summary>
    TextNoteDisplay erase_dpy;

    /// <summary>
    /// The point test runs before the line test, so a position within the vertex threshold of the
    /// guide point yields a SinglePoint even when it also lies on the forced line.
    /// </summary>
    private bool GuidePointOrLineSelected(Vector3d pos, out AffineSpace.AffineSubspace space) {
        var p = ToolBase.explicit_guide_point;
        if (Vector3d.Distance(p.GetPosition(), pos) < selection.DistanceVertexMin()) {
            space = new AffineSpace.SinglePoint(p.GetPosition());
            return true;
        }
        Vector3d forced;
        if (p.HasForcedLineDirection(out forced)) {
            space = new AffineSpace.Line(p.GetPosition(), forced);
            if (space.AbsoluteDistanceToPoint(pos) < selection.DistanceEdgeMin())
                return true;
        }
        // A line that was built but missed by more than the edge threshold is discarded here, so
        // callers get null whenever this returns false.
        space = null;
        return false;
    }

    protected override bool HandleHover(Controller ctrl) {
        EraseKind ek;
        string text;
        Selection.Select closest = null;
        AffineSpace.AffineSubspace haptic_subspace;

        // The guide point outranks every other target, so geometry lying under it cannot be erased
        // until the guide point is removed.
        if (explicit_guide_point != null &&
                GuidePointOrLineSelected(GetPos(ctrl), out haptic_subspace)) {
            ek = EraseKind.GuidePoint;
            text = "remove guide point/line";
            // The pointer is drawn at the projection onto the point or line, so it appears snapped
            // to the guide.
            Vector3d pos = haptic_subspace.ProjectPointInside(GetPos(ctrl));
            OverlayPointer(pos, GetRot(ctrl), 0.022f);
            OverlayPointer(pos, Quaternion.identity, selection.snatchIconGroupPrefabs[0], O_Pointer.EMirror.None);
            CustomHint(ctrl, text);
            AlignmentHapticFeedback(haptic_subspace, ctrl, true);
        }
        else {
            // This mask is the drag mask plus 128, so hovering skips one more layer than dragging
            // does.
            const int avoidlayers = 40 | 4096 | 128;

            closest = FindClosest(ctrl, avoidlayers);
            haptic_subspace = closest.GetSubspace();

            // Text and note lines are considered only when FindClosest found nothing.
            // PickNoteOrText can also swap closest for a group selection and still return false,
            // and that group then falls through to the geometry branch below.
            if (closest is Selection.SelectVoid && PickNoteOrText(ctrl, out ek, out text, ref closest, ref haptic_subspace)) {
                Vector3d pos = GetPos(ctrl);
                closest.Adjust(pos);
                OverlayPointer(pos, GetRot(ctrl), 0.022f);
            }
            else if (closest is T_SectionPlane.SelectSectionPlane) {
                ek = EraseKind.SectionPlane;
                text = closest.GetText("remove ");
                FlashFlat(ctrl, closest, Selection.DELETE_COLOR);
                OverlayPointer(closest.GetPoint(), GetRotConstrained(ctrl, closest.GetSubspace()), O_Pointer.EMirror.None);
            }
            else {
                bool is_selected = selection.IsSelected(closest);
                // Pointing at empty space while something is selected means the selection as a
                // whole is the erase target.
                bool selection_near = (closest is Selection.SelectVoid && selection.HasSelection());

                List<Selection.SelectAlongEdge> edges = null;
                // A vertex counts as selected if any incident edge is selected. If it has exactly
                // one edge, that edge becomes the target.
                if (closest is Selection.SelectVertex) {
                    edges = ((Selection.SelectVertex)closest).FindEdges();
                    foreach (var edge in edges)
                        is_selected |= selection.IsSelected(edge);
                    if (edges.Count == 1)
                        closest = edges[0];
                }

                // A selected target recolours the whole selection overlay, and a vertex flashes
                // each incident edge. Locked targets flash in the locked colour instead of the
                // delete colour.
                if (is_selected)
                    overlay_selection_color = DeleteColor();
                else if (edges != null)
                    foreach (var edge in edges) FlashFlat(ctrl, edge, DeleteColor());
                else if (closest.IsLocked())
                    FlashFlat(ctrl, closest, Selection.LOCKED_GROUP_COLOR);
                else
                    FlashFlat(ctrl, closest, DeleteColor());

                text = "erase ";
                if (is_selected || selection_near) {
                    ek = EraseKind.Selection;
                    text += "selection";
                }
                else {
                    ek = EraseKind.Single;
                    if (closest is Selection.SelectOnFace) text += "face";
                    else if (closest is Selection.SelectAlongEdge) text += "edge";
                    else if (closest is Selection.SelectVertex) text += "edges";
                    else {
                        text = closest.GetText(text);
                        closest.IsLocked(ref text);
                    }
                }
                OverlayPointer(closest.GetPoint(), GetRot(ctrl), 0.022f);
                closest.FlashSnatchIcon(true);
            }
            AlignmentHapticFeedback(haptic_subspace, ctrl, true);
            CustomHintSticky(ctrl, closest, text);
        }
        erase_kind = EraseKind.Unknown;

        // Only note-line and geometry erases return true and continue into a drag. The other kinds
        // act immediately and return false.
        if (PressDown(ctrl)) {
            erase_kind = ek;
            note_erase = null;
            original_selection = null;

            if (ek == EraseKind.SectionPlane) {
                T_SectionPlane.EraseSectionPlane();
                return false;
            }
            if (ek == EraseKind.GuidePoint) {
                ToolBase.explicit_guide_point = null;
                return false;
            }
            if (ek == EraseKind.NoteLine) {
                note_erase = new T_Note.Erase();
                return true;
            }
            if (ek == EraseKind.TextEntity) {
                T_Text.Erase(erase_dpy);
                return false;
            }
            // An infinite x coordinate cannot equal any real vertex, so the first vertex passed to
            // EnsureSelection is always expanded.
            _cache_vertex = new Vector3d(double.PositiveInfinity, 0, 0);
            // For a selection erase the existing selection is the target and is left alone.
            // Otherwise it is stashed and replaced by the hovered item.
            if (ek != EraseKind.Selection) {
                original_selection = selection.currently_selected.ToArray();
                selection.ClearSelection();
                EnsureSelection(closest);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Remembers the last vertex whose edges were added, so holding the drag on one vertex does not
    /// re-expand it every frame.
    /// </summary>
    Vector3d _cache_vertex;

    /// <summary>
    /// Returns true only if something new entered the selection, which HandleDrag turns into a
    /// haptic pulse. A vertex adds its incident edges rather than itself.
    /// </summary>
    private bool EnsureSelection(Selection.Select sel) {
        bool added = false;
        if (sel is Selection.SelectVertex) {
            if (sel.GetPoint() != _cache_vertex) {
                _cache_vertex = sel.GetPoint();
                foreach (var edge in ((Selection.SelectVertex)sel).FindEdges())
                    added |= EnsureSelection(edge);
            }
        }
        else {
            if (selection.EnsureSelection(sel)) {
                added = true;
            }
        }
        return added;
    }

    /// <summary>
    /// An active text entity becomes a TextEntity erase. An inactive one is turned into a group
    /// selection if possible, and the method returns false so the caller treats it as geometry.
    /// With no text entity, it checks for a note line within the edge threshold.
    /// </summary>
    private bool PickNoteOrText(Controller ctrl, out EraseKind ek, out string text, ref Selection.Select closest, ref AffineSpace.AffineSubspace haptic_subspace) {

        if (PickTextEntity(ctrl)) {
            if (erase_dpy.entity_ggeom.is_active_self) {
                haptic_subspace = new AffineSpace.SinglePoint(erase_dpy.d_textpivot); // original pivot point
                ek = EraseKind.TextEntity;
                text = "remove text";
                return true;
            }

            Selection.SelectGroup tts = selection.TryTurnToSelection(erase_dpy.entity_ggeom);
            if (tts != null && tts.topggeom != null) {
                haptic_subspace = new AffineSpace.SinglePoint(erase_dpy.d_textpivot); // original pivot point
                // The pick point is read from the void selection before closest is replaced by the
                // group.
                tts.pickpoint = closest.GetPoint();
                closest = tts;
            }
        }
        else {
            Vector3d pos;

            if (SceneLoader.Get<NoteLines>().HoverOverNodeLine(GetPos(ctrl), selection.DistanceEdgeMin(), out pos)) {
                Vector3d center = new Vector3d(192837, 914890, 3289712);
                AlignmentHapticFeedback(new AffineSpace.SinglePoint(center), ctrl, true);
                ek = EraseKind.NoteLine;
                text = "erase note";
                OverlayPointer(pos, GetRot(ctrl), selection.snatchIconPrefabs[0]);
                return true;
            }
        }
        ek = EraseKind.Unknown;
        text = null;
        return false;
    }

    /// <summary>
    /// The entity stays highlighted whenever one is picked. Only a sphere collider on an active
    /// entity gets a pointer, with its centre converted from world space into model-local space.
    /// </summary>
    private bool PickTextEntity(Controller ctrl) {
        Collider col;
        erase_dpy = T_Text.PickTextEntity(ctrl.position, out col);
        if (erase_dpy != null) {
            TextNotes.Highlight(erase_dpy, true);
            SphereCollider sp_col = col as SphereCollider;
            if (sp_col != null && erase_dpy.entity_ggeom.is_active_self) {
                Vector3 worldpos1 = sp_col.transform.TransformPoint(sp_col.center);
                Vector3 pos1 = model.transform.InverseTransformPoint(worldpos1);
                OverlayPointer((Vector3d)pos1, Quaternion.identity, selection.snatchIconPrefabs[0]);
            }
            return true;
        }
        return false;
    }

    private Color DeleteColor() {
        return Selection.DELETE_COLOR;
    }

    /// <summary>
    /// Each drag frame adds the closest item to the selection, except for a selection erase, which
    /// only recolours what is already selected.
    /// </summary>
    protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null) {
        if (note_erase != null) {
            note_erase.HandleDrag(follow_ctrl);
            return;
        }
        overlay_selection_color = DeleteColor();

        if (erase_kind == EraseKind.Selection)
            return;   // when erasing the already selected things, don't select new things

        // Same mask as hover without the 128 layer.
        const int avoidlayers = 40 | 4096;    // common layers to exclude
        var closest = FindClosest(follow_ctrl, avoidlayers);
        bool new_sel = EnsureSelection(closest);
        if (new_sel)
            SendHapticPulse(follow_ctrl, false);
        else
            AlignmentHapticFeedback(closest, follow_ctrl, true);

        OverlayPointer(closest.GetPoint(), Quaternion.identity, selection.verySmallSpherePrefab, Selection.GetMaterial(overlay_selection_color));
    }
    protected override bool AlwaysStopAfterTriggerRelease() { return true; }

    /// <summary>
    /// The stashed selection is discarded here, not restored.
    /// </summary>
    protected override void HandleCancel() {
        if (note_erase != null) {
            note_erase.Cancel();
            note_erase = null;
        }
        original_selection = null;
    }
    /// <summary>
    /// Pick messages are built from the unlocked selection before any clearing, because clearing
    /// first would leave nothing to send.
    /// </summary>
    protected override void HandleAccept() {
        if (note_erase != null) {
            note_erase.Accept();
            note_erase = null;
            return;
        }
        var sgt = ExecuteOp.GetNativeGroupTransform();
        List<KBase> kereq = new List<KBase>();

        foreach (Selection.Select sel in T_Select.GetUnlockedSelection())
            T_Select.AddPickMsg(sgt, kereq, sel, false);

        // For single-item erases the temporary selection is cleared and the user's original one is
        // restored, whether or not anything is then sent.
        if (erase_kind != EraseKind.Selection)
            selection.ClearSelection();
        if (original_selection != null) {
            selection.currently_selected.AddRange(original_selection);
            original_selection = null;
        }

        if (kereq.Count == 0)
            return;

        // The delete command and apply geometry must follow all pick messages in the request list.
        kereq.Add(new KSimpleCommand("edit_delete"));
        kereq.Add(apply_erase);
        ExecuteOp.ExecuteOperations(sgt, kereq, ExecuteOp.BlinkSelected.ForRemoval);

        selection.ClearSelection();
    }

    /// <summary>
    /// Built once in InitializeTool. The static menu helpers reach these through
    /// FindTool&lt;T_Eraser&gt;().
    /// </summary>
    KApplyGeometry apply_erase, apply_hide, apply_unhide_all, apply_paste_in_place;

    protected override void InitializeTool() {
        apply_erase = KApplyGeometry.Prebuild("Erase", GetToolPrefab());
        apply_hide = KApplyGeometry.Prebuild("Hide", hidePointer.gameObject);
        apply_unhide_all = KApplyGeometry.Prebuild("Unhide all", unhideAllIcon);
        apply_paste_in_place = KApplyGeometry.Prebuild("Paste in place", null);
    }

    /// <summary>
    /// The hide and unhide entries and the edge options appear only when editing is allowed. The
    /// frame toggle is always present.
    /// </summary>
    public static List<PopupMenuItem> HideMenuItems(bool can_edit) {
        bool HasUnlockedSelection = T_Select.AnyUnlockedSelection();
        var res = new List<PopupMenuItem>();
        if (can_edit) {
            res.Add(new PopupMenuItem("hide selection",
                PopupMenuItem.ActionIf(HasUnlockedSelection, T_Eraser.ExecuteHide)));
            res.Add(new PopupMenuItem("unhide all", T_Eraser.ExecuteUnhideAll,
                "Unhide all hidden geometry\n at the current level"));
        }
        // Flips the model flag and rebuilds the group frames at once so the change is visible.
        res.Add(new PopupMenuItem("show frame around groups", PopupMenuItem.CheckedIf(model.frameAroundGroups), () => {
            model.frameAroundGroups = !model.frameAroundGroups;
            SceneLoader.Get<StaticGroupFrames>().UpdateGroupFrames();
        }, "Draw a frame around non-nested\ngroups (in red) and components (in purple).\nCan also be changed permanently in\nthe settings, rendering page"));

        if (can_edit)
            res.AddRange(T_Select.GetSelectedEdgeOptions(false));
        return res;
    }

    /// <summary>
    /// Cut and paste-in-place come first, followed by a separator and the shared hide menu with
    /// editing enabled.
    /// </summary>
    public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl) {
        bool HasUnlockedSelection = T_Select.AnyUnlockedSelection();
        var res = new List<PopupMenuItem> {
            new PopupMenuItem("cut", PopupMenuItem.ActionIf(HasUnlockedSelection, ExecuteCut), "Cut the selection and put\nit in an internal clipboard"),
            new PopupMenuItem("paste in place", PopupMenuItem.ActionIf(model.can_paste, ExecutePasteInPlace), "Paste the most recently cut object\nat its original location (but possibly\nnow inside a different group)"),
            PopupMenuItem.separator
        };
        res.AddRange(HideMenuItems(can_edit: true));
        return res;
    }

    /// <summary>
    /// Follows the same pick-then-command pattern as HandleAccept, but sends "edit_hide" with the
    /// hide icon and always clears the selection afterwards.
    /// </summary>
    public static void ExecuteHide() {
        var sgt = ExecuteOp.GetNativeGroupTransform();

        var kereq = new List<KBase>();
        foreach (Selection.Select sel in T_Select.GetUnlockedSelection())
            T_Select.AddPickMsg(sgt, kereq, sel, false);
        if (kereq.Count == 0)
            return;

        kereq.Add(new KSimpleCommand("edit_hide"));
        kereq.Add(FindTool<T_Eraser>().apply_hide);
        ExecuteOp.ExecuteOperations(sgt, kereq, ExecuteOp.BlinkSelected.ForRemoval);
        selection.ClearSelection();
    }

    /// <summary>
    /// Sends no pick messages, because the command acts on all hidden geometry rather than on the
    /// selection.
    /// </summary>
    public static void ExecuteUnhideAll() {
        var sgt = ExecuteOp.GetNativeGroupTransform();

        var kereq = new List<KBase> {
                new KSimpleCommand("edit_unhide_all"),
                FindTool<T_Eraser>().apply_unhide_all,
            };
        ExecuteOp.ExecuteOperations(sgt, kereq, ExecuteOp.BlinkSelected.Ignore);
    }

    static void ExecuteCut() {
        // The cut is abandoned when CheckRubyVersion(100200) returns false.
        if (!SceneLoader.Get<NetworkConn>().CheckRubyVersion(100200))
            return;

        var sgt = ExecuteOp.GetNativeGroupTransform();

        var kereq = new List<KBase>();
        foreach (Selection.Select sel in T_Select.GetUnlockedSelection())
            T_Select.AddPickMsg(sgt, kereq, sel, false);
        if (kereq.Count == 0)
            return;

        kereq.Add(new KSimpleCommand("edit_clipboard_cut"));
        // The cut reuses the erase apply geometry, so it looks like an erase.
        kereq.Add(FindTool<T_Eraser>().apply_erase);
        ExecuteOp.ExecuteOperations(sgt, kereq, ExecuteOp.BlinkSelected.Ignore);

        // clipboard is non-empty after a cut
        model.can_paste = true;
    }

    /// <summary>
    /// Sends no pick messages; the command pastes the clipboard contents, and the menu enables this
    /// item only while model.can_paste is set.
    /// </summary>
    static void ExecutePasteInPlace() {
        var sgt = ExecuteOp.GetNativeGroupTransform();

        var kereq = new List<KBase> {
                new KSimpleCommand("edit_clipboard_paste_in_place"),
                FindTool<T_Eraser>().apply_paste_in_place,
            };
        ExecuteOp.ExecuteOperations(sgt, kereq, ExecuteOp.BlinkSelected.Ignore);
    }
}
}
