using System;
using System.Collections.Generic;
using System.Linq;
using BaroqueUI;
using UnityEngine;
using VRSketch4.Dialog;

namespace VRSketch4
{
    /// <summary>
    /// The selection tool: a click adds or removes the face, edge or subgroup near the controller,
    /// a click in empty space deselects all. Double-click opens a subgroup (or, in empty space,
    /// closes the current group) and selects the faces around a face; triple-click selects all the
    /// geometry connected to it. Also holds what the other tools share about the selection: the
    /// pick messages, the edit menus, opening and closing groups, and the prebuilt 'apply' steps of
    /// the settings pages.
    /// </summary>
    public class T_Select : ToolBase
    {
        internal KApplyGeometry apply_add_layer { get; private set; }
        internal KApplyGeometry apply_delete_layer { get; private set; }
        internal KApplyGeometry apply_rename_layer { get; private set; }
        internal KApplyGeometry apply_layer { get; private set; }
        internal KApplyGeometry apply_layer_transfer_notes { get; private set; }
        internal KApplyGeometry apply_hide_layer { get; private set; }
        internal KApplyGeometry apply_show_layer { get; private set; }
        internal KApplyGeometry apply_delete_component { get; private set; }
        internal KApplyGeometry apply_rename_component { get; private set; }
        internal KApplyGeometry apply_replace_component { get; private set; }
        internal KApplyGeometry apply_place_component { get; private set; }
        internal KApplyGeometry apply_place_warehouse_model { get; private set; }
        internal KApplyGeometry apply_delete_scene { get; private set; }
        internal KApplyGeometry apply_rename_scene { get; private set; }

        Selection.Select closest_double_click;
        Controller detect_triple_click;
        bool continuing_to_add;
        bool drag_inactive;

        protected override void InitializeTool()
        {
            apply_add_layer = KApplyGeometry.Prebuild("Add tag", null);
            apply_delete_layer = KApplyGeometry.Prebuild("Delete tag", null);
            apply_rename_layer = KApplyGeometry.Prebuild("Rename tag", null);
            apply_layer = KApplyGeometry.Prebuild("Apply tag", null);
            apply_layer_transfer_notes = KApplyGeometry.Prebuild("Tag notes", null);
            apply_hide_layer = KApplyGeometry.Prebuild("Hide tag", null);
            apply_show_layer = KApplyGeometry.Prebuild("Show tag", null);
            apply_delete_component = KApplyGeometry.Prebuild("Delete component", null);
            apply_rename_component = KApplyGeometry.Prebuild("Rename component", null);
            apply_replace_component = KApplyGeometry.Prebuild("Replace component", null);
            apply_place_component = KApplyGeometry.Prebuild("Place component", null);
            apply_place_warehouse_model = KApplyGeometry.Prebuild("Place model", null);
            apply_delete_scene = KApplyGeometry.Prebuild("Delete scene", null);
            apply_rename_scene = KApplyGeometry.Prebuild("Rename scene", null);
        }

        public override (bool, bool) EditToolMode() => (false, true);

        /// <summary>
        /// A vertex stands for its edge when it has exactly one; anything else that cannot be
        /// selected gives null.
        /// </summary>
        static Selection.Select Selectable(Selection.Select closest)
        {
            if (closest is Selection.SelectVertex)
            {
                var edges = closest.FindEdges();
                return edges.Count == 1 ? edges[0] : null;
            }
            return closest.IsDirectlyEditable() ? closest : null;
        }

        protected override bool HandleHover(Controller ctrl)
        {
            var closest = Selectable(FindClosest(ctrl, Selection.ACCEPT_SUBGROUP | Selection.IGN_VERTEX));
            bool currently_selected = closest != null && selection.IsSelected(closest);
            string text;
            if (closest == null)
            {
                text = selection.HasSelection() ? "deselect all" : "";
                if (!selection.geometry.CurrentGroupIsTopLevel())
                    text = (text + " (double-click to close group)").TrimStart();
            }
            else
            {
                text = closest.GetText(currently_selected ? "deselect " : "select ");
                if (closest is Selection.SelectOnFace)
                    text += " (double/triple click for adjacent)";
                else if (closest.IsSubgroup(true))
                    text += " (double-click to open)";
                FlashFlat(ctrl, closest, currently_selected ? Selection.SELECTED_COLOR : Selection.ADD_COLOR);
            }
            CustomHint(ctrl, text);
            OverlayPointer(closest != null ? closest.GetPoint() : GetPos(ctrl), GetRot(ctrl), GetMirror(ctrl));

            return PressDown(ctrl) && StartSelection(ctrl, closest, currently_selected);
        }

        /// <summary>
        /// Same click logic as the laser selection: the first click decides whether the drag adds
        /// or removes.
        /// </summary>
        bool StartSelection(Controller ctrl, Selection.Select closest, bool currently_selected)
        {
            if (PressDownDoubleClick(ctrl))
            {
                if (closest_double_click != null)
                {
                    if (closest_double_click.IsSubgroup(true))
                    {
                        var ggeom = ((Selection.SelectGroup)closest_double_click).topggeom;
                        closest_double_click = null;
                        ActionOpenCloseGroup(ggeom, 0, false);
                        return false;
                    }
                    var is_triple_click = detect_triple_click == ctrl;
                    detect_triple_click = ctrl;
                    if (closest_double_click is Selection.SelectOnFace)
                    {
                        SelectAdjacents(new List<Selection.Select> { closest_double_click },
                                        like_triple_click: is_triple_click);
                        drag_inactive = true;
                        return true;
                    }
                }
                else if (closest == null)
                {
                    ActionOpenCloseGroup(null, 1, false);
                    return false;
                }
            }

            closest_double_click = closest;
            detect_triple_click = null;
            continuing_to_add = !currently_selected;
            drag_inactive = closest == null;
            if (closest != null)
                ContinueSelection(closest);
            else if (selection.HasSelection())
            {
                RedoSelection.Save(selection.currently_selected);
                selection.ClearSelection();
            }
            return true;
        }

        bool ContinueSelection(Selection.Select sel)
        {
            if (continuing_to_add)
            {
                if (selection.IsSelected(sel))
                    return false;
                selection.currently_selected.Add(sel);
                return true;
            }
            return selection.RemoveSelection(sel);
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            OverlayPointer(GetPos(follow_ctrl), GetRot(follow_ctrl), GetMirror(follow_ctrl));
            if (drag_inactive)
                return;
            var closest = Selectable(FindClosest(follow_ctrl, Selection.ACCEPT_SUBGROUP | Selection.IGN_VERTEX));
            if (closest != null && ContinueSelection(closest))
            {
                SendHapticPulse(follow_ctrl, false);
                closest_double_click = null;
            }
        }

        protected override bool AlwaysStopAfterTriggerRelease() => true;

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            return SelectionToolMenuCommands(ctrl, true);
        }

        // ------------------------------------------------------------------
        // The selection as the other tools see it

        public static List<Selection.Select> GetUnlockedSelection()
        {
            return selection.currently_selected.Where(sel => !sel.IsLocked()).ToList();
        }

        public static bool AnyUnlockedSelection()
        {
            return selection.currently_selected.Any(sel => !sel.IsLocked());
        }

        public static IEnumerable<GroupGeometry> EnumUnlockedSelectedComponentInstances()
        {
            foreach (var sel in GetUnlockedSelection())
                if (sel is Selection.SelectGroup selg && selg.topggeom != null
                        && selg.topggeom.gdef.cdef.is_component_instance)
                    yield return selg.topggeom;
        }

        /// <summary>
        /// Makes the desktop modeller pick 'sel' before an edit command: a face by its id, an edge
        /// by its two ends (in the native frame), a subgroup by its group id. With
        /// 'pick_item_in_group', a face picked inside a subgroup is picked instead of the subgroup.
        /// Anything else (a vertex, empty space) adds nothing.
        /// </summary>
        public static void AddPickMsg(NativeTransform nat, List<KBase> ops, Selection.Select sel,
                                      bool pick_item_in_group)
        {
            if (pick_item_in_group && sel is Selection.SelectGroup ig && ig.item_select is Selection.SelectOnFace)
                sel = ig.item_select;

            switch (sel)
            {
                case Selection.SelectOnFace f when f.face != null && f.face.entity_id != 0:
                    ops.Add(new T_Move.KPickFace { id = f.face.entity_id });
                    break;
                case Selection.SelectAlongEdge e:
                    ops.Add(new T_Move.KPickNewEdge { v1 = nat.Point3a(e.p1), v2 = nat.Point3a(e.p2) });
                    break;
                case Selection.SelectGroup g when g.topggeom != null && g.topggeom.gdef.group_id != 0:
                    ops.Add(new T_Move.KPickGroup { id = g.topggeom.gdef.group_id });
                    break;
            }
        }

        /// <summary>
        /// The selection cleared by a click in empty space, which the "reselect" menu item brings
        /// back. It refers to the model's geometry: Reset runs at the end of every model update
        /// (Selection.UpdateComplete), which also puts the animated groups back.
        /// </summary>
        public static class RedoSelection
        {
            static Selection.Select[] saved;

            public static void Save(IEnumerable<Selection.Select> items) { saved = items.ToArray(); }
            public static bool CanRestore => saved != null;

            public static void Restore()
            {
                selection.ClearSelection();
                selection.currently_selected.AddRange(saved);
                saved = null;
            }

            public static void Reset()
            {
                saved = null;
                T_Animation.ModelWasUpdated();
            }
        }

        // ------------------------------------------------------------------
        // Opening and closing groups

        [Serializable]
        public class KOpenGroup : KBase
        {
            public string cmd = "edit_open_group";
            public int id;
        }

        [Serializable]
        public class KCloseGroup : KBase
        {
            public string cmd = "edit_close_group";
            public int levels;
        }

        /// <summary>
        /// Opens 'ggeom', a direct subgroup of the current group, or, when it is null, closes
        /// 'close_levels' levels. Natively opened groups are opened here; otherwise the desktop
        /// modeller opens its own group and sends the model again. The selection belongs to the
        /// group being left, so it is dropped unless 'keep_selection'.
        /// </summary>
        public static void ActionOpenCloseGroup(GroupGeometry ggeom, int close_levels, bool keep_selection)
        {
            var conn = SceneLoader.Get<NetworkConn>();
            if (ggeom == null && selection.geometry.CurrentGroupIsTopLevel())
                return;
            if (!keep_selection)
                selection.ClearSelection();

            if (conn.OpenGroupsNatively)
            {
                var bkgnd = selection.geometry.bkgnd_thread;
                if (ggeom != null)
                    bkgnd.RNativeOpenGroup(ggeom, () => SceneLoader.Get<TextOnController>().SetText(
                        TextOnController.Usage.Temporary, "cannot open:\nflat group"));
                else
                    bkgnd.RNativeCloseGroup(close_levels);
            }
            else if (conn.CouldOpenSketchupGroups)
            {
                KBase op;
                if (ggeom != null)
                    op = new KOpenGroup { id = ggeom.gdef.group_id };
                else
                    op = new KCloseGroup { levels = close_levels };
                conn.ExecuteOperations(new List<KBase> { op });
            }
            else
                SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.Temporary,
                                                            "cannot open\ngroups");
        }

        // ------------------------------------------------------------------
        // Adjacent and line-extension selection

        /// <summary>
        /// Adds to the selection the faces sharing an edge with the given faces; like a triple
        /// click, everything connected to them (faces and loose edges meeting at vertices), in the
        /// current group.
        /// </summary>
        public static void SelectAdjacents(List<Selection.Select> start, bool like_triple_click)
        {
            var done = new HashSet<FaceEdgeDefinition>();
            var frontier = new List<FaceEdgeDefinition>();
            foreach (var sel in start)
                if (sel is Selection.SelectOnFace f && f.face != null && done.Add(f.face))
                    frontier.Add(f.face);

            using (var bvh = selection.geometry.WaitBVHAccess())
            {
                while (frontier.Count > 0)
                {
                    var next = new List<FaceEdgeDefinition>();
                    var vertices = new HashSet<Vector3d>(frontier.SelectMany(fedef => fedef.EnumVertices()));
                    foreach (var near in bvh.AllCurrentFacesAndEdgesNear(vertices.ToList()))
                    {
                        if (done.Contains(near))
                            continue;
                        if (like_triple_click ? near.EnumVertices().Any(vertices.Contains)
                                : near is FaceDefinition && frontier.Any(fedef => fedef.EnumEdges().Any(near.ContainsEdge)))
                        {
                            done.Add(near);
                            next.Add(near);
                        }
                    }
                    frontier = like_triple_click ? next : new List<FaceEdgeDefinition>();
                }
            }

            foreach (var fedef in done)
            {
                Selection.Select sel;
                if (fedef is FaceDefinition fdef)
                    sel = selection.TurnToSelection(fdef);
                else if (fedef is EdgeDefinition edef)
                    sel = selection.TurnToSelection(edef.v1, edef.v2);
                else
                    continue;
                if (!selection.IsSelected(sel))
                    selection.currently_selected.Add(sel);
            }
        }

        /// <summary>
        /// Follows the chain of edges that continues 'edge' past its end v2 (v1 if not 'forward'),
        /// through every vertex where exactly one other visible edge starts, adding each to
        /// 'result'; stops at a branch, a dead end or when the chain closes. Runs on any thread
        /// holding 'bvh'.
        /// </summary>
        public static void SelectLineExtension(Geometry.BVHAccess bvh, SymEdge edge,
                                               HashSet<SymEdge> result, bool forward = true)
        {
            if (!forward)
                edge = edge.Reverse();
            while (true)
            {
                var others = EdgesAtVertex(bvh, edge.v2);
                others.Remove(edge);
                if (others.Count != 1)
                    return;
                var next = others.First();
                if (next.v1 != edge.v2)
                    next = next.Reverse();
                if (!result.Add(next))
                    return;
                edge = next;
            }
        }

        static HashSet<SymEdge> EdgesAtVertex(Geometry.BVHAccess bvh, Vector3d vertex)
        {
            var tiny = Vector3d.one * 1E-5;
            var bbox = new BVH.BBox((Vector3)(vertex - tiny), (Vector3)(vertex + tiny));
            var edges = new HashSet<SymEdge>();
            bvh.LocateSelect(node =>
            {
                if (node is AbstractGeometry geom)
                {
                    if (geom.group_geom.is_active_self)
                        geom.GetFaceEdgeDefinition().ForEachEdge(e =>
                        {
                            if (e.v1 == vertex || e.v2 == vertex)
                                edges.Add(e);
                        }, true);
                    return false;
                }
                return node.bbox.Touches(bbox);
            });
            return edges;
        }

        static void SelectLineExtensionsOfSelection()
        {
            var chains = new HashSet<SymEdge>();
            var edges = selection.currently_selected.OfType<Selection.SelectAlongEdge>()
                                 .Select(e => e.AsEdge()).ToList();
            using (var bvh = selection.geometry.WaitBVHAccess())
                foreach (var edge in edges)
                {
                    SelectLineExtension(bvh, edge, chains, forward: true);
                    SelectLineExtension(bvh, edge, chains, forward: false);
                }
            foreach (var edge in chains)
            {
                var sel = selection.TurnToSelection(edge.v1, edge.v2);
                if (!selection.IsSelected(sel))
                    selection.currently_selected.Add(sel);
            }
        }

        // ------------------------------------------------------------------
        // Menus

        /// <summary>
        /// Items acting on the selected edges, followed by a separator when there are any and
        /// 'separator_after'.
        /// </summary>
        public static List<PopupMenuItem> GetSelectedEdgeOptions(bool separator_after = true)
        {
            var items = new List<PopupMenuItem>();
            if (selection.currently_selected.Any(sel => sel is Selection.SelectAlongEdge))
            {
                items.Add(new PopupMenuItem("extend to whole lines",
                    SelectLineExtensionsOfSelection,
                    "Select the edges that continue\nthe selected ones, up to the\nnext branch"));
                if (separator_after)
                    items.Add(PopupMenuItem.separator);
            }
            return items;
        }

        [Serializable]
        public class KSave : KBase
        {
            public string cmd = "save";
            public string name;
        }

        /// <summary>
        /// Saves the model in the desktop modeller; a null name keeps its file, which the modeller
        /// may first ask to confirm ("model_filename_save").
        /// </summary>
        public static void ExecuteSave(string name)
        {
            SceneLoader.Get<NetworkConn>().ExecuteOperations(new List<KBase> { new KSave { name = name } });
        }

        static void ExecuteUndoRedo(string cmd)
        {
            ExecuteOp.ExecuteOperations(ExecuteOp.GetNativeGroupTransform(),
                                        new List<KBase> { new KSimpleCommand(cmd) });
        }

        /// <summary>
        /// The top of every editing tool's menu: undo, redo and save, then selecting or
        /// deselecting the items the controller is hovering.
        /// </summary>
        public List<PopupMenuItem> PrepareCommonMenuOptionsForAnyEditTool(IEnumerable<Selection.Select> hv_sel)
        {
            var items = new List<PopupMenuItem>();
            var history = model.undo_history ?? Array.Empty<string>();
            int done = history.Length - model.undone_operations;
            items.Add(new PopupMenuItem(done > 0 ? "undo " + history[done - 1] : "undo",
                PopupMenuItem.ActionIf(done > 0, () => ExecuteUndoRedo("undo"))));
            items.Add(new PopupMenuItem(done < history.Length ? "redo " + history[done] : "redo",
                PopupMenuItem.ActionIf(done < history.Length, () => ExecuteUndoRedo("redo"))));
            if (model.allowed_actions[Model.AA_SAVING])
                items.Add(new PopupMenuItem("save", () => ExecuteSave(null)));

            var hovered = hv_sel.ToList();
            if (hovered.Count > 0)
            {
                bool all_selected = hovered.All(selection.IsSelected);
                items.Add(PopupMenuItem.separator);
                items.Add(new PopupMenuItem(hovered[0].GetText(all_selected ? "deselect " : "select "), () =>
                {
                    foreach (var sel in hovered)
                        if (all_selected)
                            selection.RemoveSelection(sel);
                        else if (!selection.IsSelected(sel))
                            selection.currently_selected.Add(sel);
                }));
            }
            return items;
        }

        /// <summary>
        /// The menu of the selection tools. 'can_edit' adds the items that send edits (hiding,
        /// edges, animation).
        /// </summary>
        public IEnumerable<PopupMenuItem> SelectionToolMenuCommands(Controller ctrl, bool can_edit)
        {
            var items = new List<PopupMenuItem>();
            var single_group = selection.currently_selected.Count == 1
                ? selection.currently_selected[0] as Selection.SelectGroup : null;
            if (single_group != null && !single_group.IsSubgroup(true))
                single_group = null;

            items.Add(new PopupMenuItem("deselect all", PopupMenuItem.ActionIf(selection.HasSelection(), () =>
            {
                RedoSelection.Save(selection.currently_selected);
                selection.ClearSelection();
            })));
            items.Add(new PopupMenuItem("reselect", PopupMenuItem.ActionIf(RedoSelection.CanRestore, RedoSelection.Restore)));
            items.Add(new PopupMenuItem("open group", PopupMenuItem.ActionIf(single_group != null,
                () => ActionOpenCloseGroup(single_group.topggeom, 0, false))));
            items.Add(new PopupMenuItem("close group", PopupMenuItem.ActionIf(
                !selection.geometry.CurrentGroupIsTopLevel(), () => ActionOpenCloseGroup(null, 1, false))));
            items.Add(new PopupMenuItem("entity info...", () => PopupDialogsContainer.OpenDialog<EntityInfoDlg>(ctrl)));
            if (can_edit)
            {
                items.Add(new PopupMenuItem("edit animation...", PopupMenuItem.ActionIf(
                    single_group != null && !single_group.IsLocked(),
                    () => FindTool<T_Animation>().StartEditingAnimation(ctrl, single_group.topggeom)),
                    "Move or turn the selected group\nto give it an animation"));
                items.Add(PopupMenuItem.separator);
                items.AddRange(T_Eraser.HideMenuItems(can_edit));
                items.AddRange(GetSelectedEdgeOptions(false));
            }
            return items;
        }
    }
}
