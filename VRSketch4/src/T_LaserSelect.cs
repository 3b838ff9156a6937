/*
 * Selects and deselects faces and subgroups with a laser ray from the controller. Hovering traces
 * the ray, and a press decides whether this drag adds or removes. Dragging applies that same
 * choice to each surface the ray crosses. A double-click opens a subgroup, grows the selection to
 * adjacent faces, or closes the current group when nothing is hit. A triple-click reuses the
 * adjacent-face path with a flag.
 */
using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;
using UnityEngine.Events;

namespace VRSketch4 {
    public class T_LaserSelect : ToolBase {
        
        public O_Pointer plusPointer;
        public O_Pointer minusPointer;
        public Material plusMat;
        public Material minusMat;
        public Material cantApplyMat;

        /// <summary>
        /// Target of the previous click, kept for double-click handling; cleared whenever a drag
        /// changes the selection.
        /// </summary>
        Selection.Select closest_double_click;
        /// <summary>
        /// Holds the controller of a double-click on a face, so a further double-click from that
        /// controller counts as a triple click.
        /// </summary>
        Controller detect_triple_click;
        /// <summary>
        /// Set on press: true if the pressed target was unselected. Every change during the drag
        /// then adds, or removes, accordingly.
        /// </summary>
        bool continuing_to_add;
        /// <summary>
        /// When set, the drag only shows this pointer and changes nothing.
        /// </summary>
        O_Pointer drag_inactive_pointer;
        /// <summary>
        /// Turn from the controller's forward direction to the ray direction, kept for the pointer
        /// drawn during inactive drags.
        /// </summary>
        Quaternion vturn;
        
        /// <summary>
        /// Drops cached laser results and any pending double-click.
        /// </summary>
        public override void HandleClickToolBoxButton() {
            LaserFinder.ClearCache();
            closest_double_click = null;
        }

        bool PickSelectionWithLaserLine(Controller ctrl, out Selection.Select closest,
                                        out bool currently_selected, bool drag) {
            var hit = LaserFinder.RayTrace(ctrl, out var ray, out var distance, out closest);
            // During a drag, the pointer shows the add/remove mode chosen at press, not the state
            // of the surface that was hit.
            if (!drag) currently_selected = closest != null && selection.IsSelected(closest);
            else currently_selected = !continuing_to_add;

            var pointer = currently_selected ? minusPointer : plusPointer;
            var mat = currently_selected ? minusMat : plusMat;
            // Only faces and subgroups count as hits; anything else is treated as a miss.
            if (closest != null && 
                    (closest is Selection.SelectOnFace || closest.IsSubgroup(false))) {
                /* ok */
            }
            else {
                closest = null;
                if (!drag) {
                    pointer = minusPointer;
                    mat = cantApplyMat;
                }
                // On a miss, the ray is drawn 15 world units long, converted into model-local
                // length.
                distance = model.transform.InverseTransformVector(LaserFinder.RayDirection(ctrl) * 15f).magnitude;
                hit = false;
            }

            var ctrl_rot = GetRot(ctrl);
            // Turns the pointer so it lines up with the traced ray rather than with the
            // controller.
            vturn = Quaternion.FromToRotation(ctrl_rot * Vector3.forward, ray.direction);
            OverlayPointer(GetPos(ctrl), vturn * ctrl_rot, pointer);
            OverlayRay(ray, distance, mat);
            
            return hit;
        }
        
        public override (bool, bool) EditToolMode() => (false, true);

        void HintOnSelect(Controller controller, Selection.Select closest, bool currently_selected, out string text)
        {
            if (!currently_selected)
                text = closest.GetText("select ");
            else
                text = closest.GetText("deselect ");

            if (closest is Selection.SelectOnFace)
                text += " (double/triple click for adjacent)";
            else if (closest.IsSubgroup(true))
                text += " (double-click to open)";

            if (!currently_selected)
                FlashFlat(controller, closest, Selection.ADD_COLOR);
            else
                FlashFlat(controller, closest, Selection.SELECTED_COLOR);
        }
        
        protected override bool HandleHover(Controller controller) {
            string text;
            if (PickSelectionWithLaserLine(controller, out var closest, out var currently_selected, false))
                HintOnSelect(controller, closest, currently_selected, out text);
            else {
                text = "deselect all";
                if (!selection.geometry.CurrentGroupIsTopLevel())
                    text += " (double-click to close)";
                closest = null;
            }
            
            CustomHint(controller, text);

            // Returns true only on a press that starts a selection drag.
            return PressDown(controller) && StartLaserSelection(controller, closest, currently_selected);
        }
        
        bool StartLaserSelection(Controller ctrl, Selection.Select closest, bool currently_selected) {
            // closest_double_click is still the target of the first click here, so the
            // double-click acts on that target and not on the current hover.
            if (PressDownDoubleClick(ctrl)) {
                if (closest_double_click != null) {
                    if (closest_double_click.IsSubgroup(true)){
                        /* Double-click on a subgroup */
                        selection.ClearSelection();
                        T_Select.ActionOpenCloseGroup(((Selection.SelectGroup)closest_double_click).topggeom, 0, false);
                        closest_double_click = null;
                        return false;
                    }
                    // Counts as a triple click if the previous double-click on a face came from
                    // this same controller.
                    var is_triple_click = detect_triple_click == ctrl;
                    detect_triple_click = ctrl;
                    if (closest_double_click is Selection.SelectOnFace) {
                        T_Select.SelectAdjacents(
                            new List<Selection.Select> {closest_double_click},
                            like_triple_click: is_triple_click);
                        // After selecting adjacent faces, the drag only shows the plus pointer, so
                        // it does not undo the new selection.
                        drag_inactive_pointer = plusPointer;
                        return true;
                    }
                }
                else if (closest == null) {
                    // Double-click on empty space clears the selection and calls
                    // ActionOpenCloseGroup with no group, which the hover hint calls closing.
                    selection.ClearSelection();
                    T_Select.ActionOpenCloseGroup(null, 1, false);
                    closest_double_click = null;
                    return false;
                }
            }

            /* Else, register this first click */
            closest_double_click = closest;
            detect_triple_click = null;
            // Decides whether the whole drag adds or removes, from the state of the target that
            // was pressed.
            continuing_to_add = !currently_selected;
            if (closest != null) {
                ContinueSelection(closest);
                drag_inactive_pointer = null;
            }
            else {
                // A single click on empty space clears everything, and the rest of the drag is
                // inactive.
                selection.ClearSelection();
                drag_inactive_pointer = minusPointer;
            }

            return true;
        }

        bool ContinueSelection(Selection.Select sel) {
            if (continuing_to_add) return selection.EnsureSelection(sel);
            else                   return selection.RemoveSelection(sel);
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null) {
            if (drag_inactive_pointer != null) {
                OverlayPointer(GetPos(follow_ctrl), vturn * GetRot(follow_ctrl), drag_inactive_pointer);
            }
            else if (PickSelectionWithLaserLine(follow_ctrl, out var closest, out var currently_selected, true)) {
                var change = ContinueSelection(closest);
                if (change) {
                    SendHapticPulse(follow_ctrl, false);
                    // Once a drag has changed the selection, the next click cannot pair with this
                    // one as a double-click.
                    closest_double_click = null;
                }
            }
        }
        
        /// <summary>
        /// The tool stops as soon as the trigger is released.
        /// </summary>
        protected override bool AlwaysStopAfterTriggerRelease() => true;

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl) {
            return FindTool<T_Select>().SelectionToolMenuCommands(ctrl, true);
        }
    }
}
