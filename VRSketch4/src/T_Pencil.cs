/*
 * Draws one straight edge between two snapped points and can chain further segments. Hovering
 * snaps to the nearest item, and a press calls StartPencil to record the start. HandleDrag tracks
 * the end point, with an optional typed length, and clears target_selection when the end equals
 * the start. HandleAccept sends a KAddEdge plus the prebuilt "Line" step. ContinueDragAfterAccept
 * then restarts from the end point unless both ends share an existing edge.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.AffineSpace;

namespace VRSketch4
{
    public class T_Pencil : ToolBase
    {
        public O_Pointer pencilActivePrefab;

        Selection.Select initial_selection;
        /// <summary>
        /// Null whenever the current end point equals the start, so accepting draws nothing.
        /// </summary>
        Selection.Select target_selection;

        InputPoint initial_input_point;
        IgnoreSnaps ignore_snaps;
        double fixed_distance;
        double current_distance;
        /// <summary>
        /// True when the current drag was started by chaining after an accept rather than by a
        /// press.
        /// </summary>
        bool continue_drawing;

        /// <summary>
        /// Reset to false when chaining starts. Once it becomes true during a chained drag, that
        /// drag is cancelled.
        /// </summary>
        public static bool got_msg_found_faces { get; set; }

        KApplyGeometry apply_line;

        protected override bool HandleHover(BaroqueUI.Controller ctrl)
        {
            Selection.Select closest = FindClosest(ctrl, 80);
            AutoAdjust(ref closest, new AdjustOpt { hovering = true, follow_ctrl = ctrl }, null, null);

            CustomHintAndInputPoint(ctrl, closest, "line" + closest.GetText(" from "));
            FlashFlat(ctrl, closest, Selection.SELECTED_COLOR);
            closest.FlashSnatchIcon(true);
            OverlayPointer(closest.GetPoint(), GetRot(ctrl), GetMirror(ctrl));

            if (PressDown(ctrl))
            {
                StartPencil(closest);
                return true;
            }
            return false;
        }

        void StartPencil(Selection.Select closest)
        {
            initial_selection = closest;
            target_selection = null;
            initial_input_point = new InputPoint(selection);
            initial_input_point.SetPosition(initial_selection.GetPoint());
            // The start position becomes the ignore_snaps passed to every drag adjustment.
            ignore_snaps = IgnoreSnaps.AtPoint(initial_input_point.GetPosition());
            fixed_distance = 0;
            current_distance = 0;
            continue_drawing = false;
            StartListening(new RecognizeNumbers.NumberRecognized(OnNumbersRecognized));
        }

        void OnNumbersRecognized(char operation, double value1)
        {
            RecognizeNumbers.Apply(operation, current_distance, value1, out fixed_distance);
        }

        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {            
            if (continue_drawing && got_msg_found_faces)
            {
                /* The normal action that is continue_drawing repeats just after
                   having accepted.  But to know if there are edges after a T_Pencil,
                   we must wait for the edges to be drawn from the EProducesLine spans.
                   So we obtain the corresponding message here, and stop the
                   drawing if there are edges found.
                 */
                Cancel();
            }
            else
            {
                Selection.Select closest = FindClosest(follow_ctrl, 80);
                AddOtherInputPointsLockable(other_ctrl, ref closest, initial_input_point);

                AdjustOpt opt = new AdjustOpt
                {
                    force_ip_overlay = true,
                    thick_ip_overlay = true,
                    fixed_distance_origin = initial_input_point.GetPosition(),
                    fixed_distance = fixed_distance,
                    follow_ctrl = follow_ctrl,
                    ignore_snaps = ignore_snaps,
                };
                // When a length has been typed, fixed_distance and its origin at the start point
                // constrain where the end point lands.
                AutoAdjust(ref closest, opt, initial_input_point, null /* empty subspace */);

                // An end point equal to the start gives a zero-length line. The hint then reads
                // "stop drawing" and release draws nothing.
                bool ok = (initial_selection.GetPoint() != closest.GetPoint());

                string r = !ok ? "stop drawing" : ((continue_drawing ? "continue drawing" : "draw line") + closest.GetText(" to "));
                CustomHintAndInputPoint(follow_ctrl, closest, r, initial_input_point);
                OverlayPointer(closest.GetPoint(), GetRot(follow_ctrl), pencilActivePrefab, GetMirror(follow_ctrl));

                if (!ok)
                {
                    target_selection = null;
                }
                else
                {
                    target_selection = closest;
                    closest.FlashSnatchIcon(false);
                    current_distance = OverlayDistanceKeypad(other_ctrl, initial_selection.GetPoint(), closest.GetPoint(),
                                                             fixed_distance != 0, OnNumbersRecognized);
                }
            }
        }

        protected override void HandleAccept()
        {
            if (target_selection == null)
                return;

            Vector3d wpoint1 = initial_selection.GetPoint();
            Vector3d wpoint2 = target_selection.GetPoint();
            OverlayEdge(wpoint1, wpoint2, null, 0);

            NativeTransform group = ExecuteOp.GetNativeGroupTransform();
            var p1 = group.Point3a(wpoint1);
            var p2 = group.Point3a(wpoint2);
            List<KBase> all_ops = new List<KBase>();
            // signal is set to 1 here, while the Offset tool's edges keep the default 0.
            all_ops.Add(new KAddEdge { v1 = p1, v2 = p2, signal = 1 });
            all_ops.Add(apply_line);
            
            ExecuteOp.ExecuteOperations(group, all_ops);
        }

        protected override void InitializeTool()
        {
            apply_line = KApplyGeometry.Prebuild("Line", GetToolPrefab());
        }

        /// <summary>
        /// Ends chaining when nothing was drawn or when the start and end lie on a common existing
        /// edge. Otherwise the next segment starts from an artificial vertex at the end point.
        /// </summary>
        protected override bool ContinueDragAfterAccept(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            if (target_selection == null)
                return false;

            /* If we draw toward an edge, stop.
             */
            List<Selection.SelectAlongEdge> edges1 = initial_selection.FindEdges();
            List<Selection.SelectAlongEdge> edges2 = target_selection.FindEdges();
            foreach (var v1 in edges1)
            {
                foreach (var v2 in edges2)
                    if (v1.SameAs(v2))
                        return false;
            }

            StartPencil(selection.SelectArtificialVertex(target_selection.GetPoint()));
            continue_drawing = true;
            got_msg_found_faces = false;
            return true;
        }

        /* Edit add edges.
         */
        [System.Serializable]
        public class KAddEdge : KBase
        {
            /// <summary>
            /// cmd names the operation; v1 and v2 hold the endpoints converted by the group
            /// transform.
            /// </summary>
            public string cmd = "edit_add_edge";
            public double[] v1;
            public double[] v2;
            public int signal;
        }

        /// <summary>
        /// Offers the selected-edge options, the lock item, and typing of the line length.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
        {
            List<PopupMenuItem> answer = new List<PopupMenuItem>();
            answer.AddRange(T_Select.GetSelectedEdgeOptions());
            answer.Add(LockMenuItem());
            answer.Add(DistanceMenuItem("set length...", ctrl, current_distance, OnNumbersRecognized));
            return answer;
        }
    }
}
