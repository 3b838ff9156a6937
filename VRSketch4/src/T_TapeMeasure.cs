/*
 * Lets the user drag a measuring tape from a snapped start point to an end point, which becomes
 * the shared static explicit_guide_point. A press in HandleHover records the start and resets the
 * state, then starts number recognition. After that, HandleDrag runs each frame: it snaps the end
 * and draws the dashed edge with its distance readout. HandleAccept runs last and stores the end
 * point. A typed or menu-entered number goes through OnNumbersRecognized into fixed_distance,
 * which the next drag passes to AutoAdjust.
 */
using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// The tape measure: drag from a point to another to read the distance (or type one); the end
    /// point becomes the explicit guide point, which every tool then snaps to until the Eraser or
    /// the menu removes it.
    /// </summary>
    public class T_TapeMeasure : ToolBase
    {
        /// <summary>
        /// Set on press and read through the whole drag; p1 always comes from here, not from the
        /// adjusted input point.
        /// </summary>
        Selection.Select initial_selection;
        InputPoint initial_input_point;
        /// <summary>
        /// Null until a drag ends away from the start, so accepting without moving creates no guide
        /// point.
        /// </summary>
        Vector3d? end_point;
        IgnoreSnaps ignore_snaps;
        /// <summary>
        /// current_distance is the last displayed length; fixed_distance stays 0 until a number is
        /// recognized.
        /// </summary>
        double fixed_distance, current_distance;

        public override (bool, bool) EditToolMode() => (false, true);

        protected override bool HandleHover(Controller ctrl)
        {
            var closest = FindClosest(ctrl, 80);
            AutoAdjust(ref closest, new AdjustOpt { hovering = true, follow_ctrl = ctrl });
            CustomHintAndInputPoint(ctrl, closest, "measure" + closest.GetText(" from "));
            FlashFlat(ctrl, closest, Selection.SELECTED_COLOR);
            closest.FlashSnatchIcon(true);
            OverlayPointer(closest.GetPoint(), GetRot(ctrl), GetMirror(ctrl));

            if (!PressDown(ctrl))
                return false;
            initial_selection = closest;
            initial_input_point = new InputPoint(selection);
            initial_input_point.SetPosition(closest.GetPoint());
            // Built once from the start point and handed to every drag's AutoAdjust.
            ignore_snaps = IgnoreSnaps.AtPoint(closest.GetPoint());
            end_point = null;
            fixed_distance = current_distance = 0;
            // Numbers can be spoken or typed during the drag, not only through the menu.
            StartListening(new RecognizeNumbers.NumberRecognized(OnNumbersRecognized));
            return true;
        }

        void OnNumbersRecognized(char operation, double value1)
        {
            // The recognized operation is applied to the measured length, not to any earlier typed
            // value.
            RecognizeNumbers.Apply(operation, current_distance, value1, out fixed_distance);
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            var closest = FindClosest(follow_ctrl, 80);
            AddOtherInputPointsLockable(other_ctrl, ref closest, initial_input_point);
            AutoAdjust(ref closest, new AdjustOpt
            {
                force_ip_overlay = true,
                fixed_distance_origin = initial_input_point.GetPosition(),
                fixed_distance = fixed_distance,
                follow_ctrl = follow_ctrl,
                ignore_snaps = ignore_snaps,
            }, initial_input_point);

            var p1 = initial_selection.GetPoint();
            var p2 = closest.GetPoint();
            CustomHintAndInputPoint(follow_ctrl, closest, "guide point" + closest.GetText(" at "), initial_input_point);
            OverlayPointer(p2, GetRot(follow_ctrl), GetMirror(follow_ctrl));
            // A zero-length tape clears end_point and draws nothing.
            if (p1 == p2)
            {
                end_point = null;
                return;
            }
            end_point = p2;
            OverlayEdge(p1, p2, Selection.GetThickDashedLineMaterial(Color.black), 0, use_uv: true);
            // The flag fixed_distance != 0 tells the keypad overlay whether a length was typed.
            current_distance = OverlayDistanceKeypad(other_ctrl, p1, p2, fixed_distance != 0, OnNumbersRecognized);
        }

        protected override void HandleAccept()
        {
            // Covers the press-release case where no drag ever moved the end.
            if (end_point == null)
                return;
            explicit_guide_point = new InputPoint(selection);
            explicit_guide_point.SetPosition(end_point.Value);
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            return new List<PopupMenuItem> {
                LockMenuItem(),
                DistanceMenuItem("set length...", ctrl, current_distance, OnNumbersRecognized),
            };
        }

        public static void AddGuidePointCommands(List<PopupMenuItem> cmds)
        {
            // The menu entry exists only while a guide point is set.
            if (explicit_guide_point != null)
                cmds.Add(new PopupMenuItem("remove guide point", () => explicit_guide_point = null));
        }

        /// <summary>
        /// Draws the explicit guide point, and its line when it has a forced direction.
        /// </summary>
        public static void AddOverlayExplicitGuidePoint()
        {
            // Reads explicit_guide_point without a null check, so callers must check it first.
            var p = explicit_guide_point.GetPosition();
            OverlayPointer(p, Quaternion.identity, selection.inputPointFromTapeMeasurePrefab);
            if (explicit_guide_point.HasForcedLineDirection(out var direction))
            {
                var d = direction.normalized * (5.0 / model.transform.localScale.y);
                OverlayEdge(p - d, p + d, Selection.GetThickDashedLineMaterial(Color.gray), 0, use_uv: true);
            }
        }
    }
}
