/*
 * Push/pull tool. Hovering over a face checks that the group transform keeps the face normal
 * perpendicular to the face, and a press records the face and whether its edges touch other faces.
 * Dragging then offsets a copy of the face along its normal while overlays show the new face and
 * its side walls. The distance comes from the snapped pointer or from typed numbers, or is rounded
 * to a centimetre scale. HandleAccept sends one edit_push_pull command followed by the prebuilt
 * geometry application; whether the original face is kept depends on the menu choice or, in auto
 * mode, on found_adjacent_faces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VRSketch4 {
    public class T_PushPull : ToolBase {
        public O_Pointer pushPull2;
		public Material newBorderMat;
		public Material newSummitMat;

        static O_Pointer cantDoThat => selection.cantUseToolPrefab;

        FaceDefinition source_face;
        FaceDefinition target_face;
        /// <summary>
        /// Signed offset along the source face normal, computed by HandleDrag and used by the
        /// overlays and the final command.
        /// </summary>
        double move_distance;
        /// <summary>
        /// Length typed through number recognition. 0 means none; any other value replaces the
        /// dragged length while keeping the drag's sign.
        /// </summary>
        double fixed_distance;
        /// <summary>
        /// Length last shown by the distance keypad, used as the base value for typed operations.
        /// </summary>
        double current_distance;
        ERemoveOrgFace remove_org_face;
        /// <summary>
        /// True when every edge of the source face lies on some other nearby face; this drives the
        /// auto choice.
        /// </summary>
        bool found_adjacent_faces;
        Vector3d source_point;
        IgnoreSnaps ignore_snaps;
        KApplyGeometry apply_push_pull;

        /// <summary>
        /// Tangents v1 and v2 are built in the face's own space and pushed, together with the
        /// normal, through the native group transform. If the transformed normal is still
        /// perpendicular to both, push/pull is allowed; otherwise it is refused. Returns true only
        /// after StartPushPull succeeds.
        /// </summary>
        protected override bool HandleHover(BaroqueUI.Controller ctrl) {
            Selection.Select closest = FindClosest(ctrl, 35);
            Selection.SelectOnFace sfrag = closest as Selection.SelectOnFace;
            if (sfrag != null) {
                var ngt = ExecuteOp.GetNativeGroupTransform();
                var plane_norm = sfrag.face.plane.normal;
                Vector3d v1;
                // Picks a tangent that cannot be zero. With |x| at least 0.5, the first form has
                // length at least 0.5; otherwise y and z carry the rest of the normal. For normal
                // (0,0,1), this gives v1 = (0,1,0) and v2 = (-1,0,0).
                if (Math.Abs(plane_norm.x) >= 0.5)
                    v1 = new Vector3d(plane_norm.y, -plane_norm.x, 0);
                else
                    v1 = new Vector3d(0, plane_norm.z, -plane_norm.y);
                var v2 = Vector3d.Cross(plane_norm, v1);
                plane_norm = ngt.transform.MultiplyVector(plane_norm).normalized;
                v1 = ngt.transform.MultiplyVector(v1).normalized;
                v2 = ngt.transform.MultiplyVector(v2).normalized;

                if (Math.Abs(Vector3d.Dot(plane_norm, v1)) < EPSILON &&
                    Math.Abs(Vector3d.Dot(plane_norm, v2)) < EPSILON) {
                    OverlayPointer(closest.GetPoint(), GetRotConstrained(ctrl, closest.GetSubspace()),
                                   pushPull2, O_Pointer.EMirror.None);
                    CustomHintSticky(ctrl, closest, "push/pull");
                    FlashFlat(ctrl, closest, Selection.ADD_COLOR);
                    if (PressDown(ctrl) && StartPushPull(closest))
                        return true;
                }
                else {
                    OverlayPointer(closest.GetPoint(), GetRotConstrained(ctrl, closest.GetSubspace()),
                                   cantDoThat, O_Pointer.EMirror.None);
                    CustomHintSticky(ctrl, closest, "can't push/pull: group transform changes normal");
                    FlashFlat(ctrl, closest, Selection.DELETE_COLOR);
                }
            }
            else if (closest is Selection.SelectGroup) {
                closest = closest.GiveUpSelection(GetPos(ctrl));
                OverlayPointer(GetPos(ctrl), GetRot(ctrl), cantDoThat, O_Pointer.EMirror.None);
                CustomHint(ctrl, "can't push/pull" + closest.GetText(" "));
            }
            else {
                OverlayPointer(GetPos(ctrl), GetRot(ctrl), O_Pointer.EMirror.None);
            }
            AlignmentHapticFeedback(closest, ctrl, true, 0);
            return false;
        }

        /// <summary>
        /// Resets the distances, remembers the clicked point, and tells snapping to ignore the
        /// face's own plane. It then checks each edge of the face against the faces the BVH reports
        /// near its vertices, hides the source face and starts listening for typed numbers.
        /// </summary>
        bool StartPushPull(Selection.Select closest) {
            source_face = ((Selection.SelectOnFace)closest).face;
            if (source_face == null)
                return false;

            move_distance = 0;
            fixed_distance = 0;
            current_distance = 0;
            source_point = closest.GetPoint();
            ignore_snaps = IgnoreSnaps.InSubspace(source_face.plane);

            var source_edges = source_face.loop.EnumEdges().ToList();
            bool[] source_edges_found_adjacent_faces = new bool[source_edges.Count];
            using (var bvh = selection.geometry.WaitBVHAccess()) {
                var src_verts = new List<Vector3d>(source_face.EnumVertices());
                foreach (var elem in bvh.AllCurrentFacesAndEdgesNear(src_verts)) {
                    if (!(elem is FaceDefinition))
                        continue;
                    var face = (FaceDefinition)elem;
                    if (face == source_face)
                        continue;
                    // Marks each source edge contained in this other face; an edge stays marked
                    // once it has been marked.
                    for (int i = 0; i < source_edges_found_adjacent_faces.Length; i++)
                        if (!source_edges_found_adjacent_faces[i] && face.ContainsEdge(source_edges[i]))
                            source_edges_found_adjacent_faces[i] = true;
                }
            }
            // A single edge without a neighbouring face makes auto mode keep the original face. An
            // empty edge list counts as all found.
            found_adjacent_faces = Enumerable.All(source_edges_found_adjacent_faces, found => found);

            HideTemporarily(source_face);
            StartListening(OnNumbersRecognized);
            return true;
        }

        /// <summary>
        /// Combines the typed operation and value with the displayed distance into fixed_distance.
        /// </summary>
        void OnNumbersRecognized(char operation, double value1) {
            RecognizeNumbers.Apply(operation, current_distance, value1, out fixed_distance);
        }

        /// <summary>
        /// Returns a copy of the loop with each vertex moved by delta; the source loop is left
        /// untouched.
        /// </summary>
        FaceDefinition.Loop ShiftLoop(FaceDefinition.Loop loop, Vector3d delta) {
		    var shift = new Vector3d[loop.Length];
		    for (int i = 0; i < loop.Length; i++)
			    shift[i] = loop[i] + delta;
            return new FaceDefinition.Loop(shift);
		}


        enum ERemoveOrgFace { Auto, Yes, No}

        /// <summary>
        /// Auto defers to found_adjacent_faces.
        /// </summary>
        bool RemoveOriginalFace {
            get {
                switch (remove_org_face) {
                    case ERemoveOrgFace.Yes: return true;
                    case ERemoveOrgFace.No: return false;
                    default: return found_adjacent_faces;
                }
            }
        }

        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl=null) {
            AddOtherInputPoints(other_ctrl);

            var closest = FindClosest(follow_ctrl, 80);

            var opt = new AdjustOpt {
                max_inputpoints = 1,
                follow_ctrl = follow_ctrl,
                ignore_snaps = ignore_snaps,
            };
            // Snapping is limited to one input point and skips the source plane. The test below
            // checks the snapped subspace against movement along the normal, and AutoAdjustDone
            // runs only when the selection is kept.
            var adj = AutoAdjustStart(ref closest, opt);
            var plane_norm = source_face.plane.normal;
            if (new AffineSpace.Line(source_point, plane_norm).ProjectSubspaceInside(adj.subspace).Dimension() > 0) {
                /* if the selected space is orthogonal to the push/pull direction, it doesn't contain
                   the normal of the original plane and adj.subspace will have a smaller dimension.
                   We then ignore this selection. */
                closest = closest.GiveUpSelection(GetPos(follow_ctrl));
            }
            else {
                AutoAdjustDone(closest, adj);
            }
            CustomHintAndInputPoint(follow_ctrl, closest, null);

            var destination_point = closest.GetPoint();
            // Signed offset along the normal from the source plane to the destination. With normal
            // (0,0,1) and plane distance -2, a destination at z = 3.5 gives 1.5, and the
            // translated plane below gets distance -3.5.
            move_distance = source_face.plane.distance + Vector3d.Dot(plane_norm, destination_point);
            // A typed length overrides the drag but keeps its direction. Rounding applies only
            // when the snap does not already lie within the destination plane.
            if (fixed_distance != 0)
                move_distance = (move_distance > 0 ? fixed_distance : -fixed_distance);
            else if (!AffineSpace.Plane.FromPointAndNormal(destination_point, plane_norm).Contains(adj.subspace))
                TryRoundDistanceToCmScale(ref move_distance);

            var translated_plane = new AffineSpace.Plane(plane_norm, source_face.plane.distance - move_distance);
            var move_vec = plane_norm * move_distance;

            // The pointer is drawn on the moved plane, not at the raw snapped point.
            destination_point = translated_plane.ProjectPointInside(destination_point);
            OverlayPointer(destination_point, GetRotConstrained(follow_ctrl, translated_plane),
                           pushPull2, O_Pointer.EMirror.None);
            closest.FlashSnatchIcon(false);

            // When the original face will be kept, it is shown again in the summit material,
            // because StartPushPull hid it.
            if (!RemoveOriginalFace)
                OverlayGeneralPolygon(source_face, newSummitMat);
            FaceDefinition.Loop[] holes = null;
            if (source_face.holes != null) {
                holes = new FaceDefinition.Loop[source_face.holes.Length];
                for (int i = 0; i < source_face.holes.Length; i++)
                    holes[i] = ShiftLoop(source_face.holes[i], move_vec);
            }
            var mat = model.materials.GetDefaultMaterial();
            // Preview face with entity id 0 and the default material on both sides. HandleAccept
            // sends only the source face id and the distance, not this face.
            var target = new FaceDefinition(0, ShiftLoop(source_face.loop, move_vec), holes,
                                            translated_plane, mat, mat);
            target_face = target;
            DrawOverlayFaces();

            var p1 = source_point;
            var p2 = p1 + move_vec;
            // The keypad shows the segment from p1 to p2 and returns the distance that typed
            // operations reuse.
            current_distance = OverlayDistanceKeypad(other_ctrl, p1, p2, fixed_distance != 0,
                                                     OnNumbersRecognized);
            OverlayEdge(p1, p2, Selection.GetMaterial(Color.gray), 0);

            CustomHintSticky(follow_ctrl, closest, "push/pull" + closest.GetText(" aligned to "));
            // When something was snapped, a second gray edge links the snapped point to the moved
            // point.
            if (!(closest is Selection.SelectVoid))
                OverlayEdge(destination_point, p2, Selection.GetMaterial(Color.gray), 0);
        }

        /// <summary>
        /// Draws the moved face, then one side quad per edge of the outer loop and of every hole.
        /// Each quad runs from loop[i] to loop[j] and back along move_vec. Because i trails j, the
        /// closing edge from the last vertex to the first is drawn first.
        /// </summary>
        void DrawOverlayFaces() {
            OverlayGeneralPolygon(target_face, newSummitMat);
            var move_vec = source_face.plane.normal * move_distance;

            int loop_index = 0;
            // The update step loads the next hole only after the body has run. With two holes, the
            // order is outer loop, holes[0], holes[1], and the break fires once loop_index reaches
            // 2.
            for (var loop = source_face.loop;
                 true;
                 loop = source_face.holes[loop_index++]) {
    			var points3 = new Vector3d[4];
                for (int i = loop.Length - 1, j = 0; j < loop.Length; i = j++) {
                    points3[0] = loop[i];
                    points3[1] = loop[j];
                    points3[2] = points3[1] + move_vec;
                    points3[3] = points3[0] + move_vec;
                    var normal = Vector3.Cross(loop[j] - loop[i], move_vec);
                    OverlayConvexPolygon(points3, normal, newBorderMat, null);
                }
                if (source_face.holes == null || source_face.holes.Length == loop_index)
                    break;
            }
		}

        /// <summary>
        /// Does nothing for a near-zero move. Otherwise it sends the push/pull for the source face
        /// in one ExecuteOperations call, followed by the prebuilt geometry application. The
        /// distance is scaled through the native group transform along the normal, and copy is 1
        /// when the original face is kept.
        /// </summary>
        protected override void HandleAccept() {
            if (Math.Abs(move_distance) < EPSILON)
                return;

			DrawOverlayFaces();

            var ngt = ExecuteOp.GetNativeGroupTransform();
            var operations = new List<KBase> {
                new KPushPull {
                    id = source_face.entity_id,
                    distance = ngt.ScaleOfVec3a(source_face.plane.normal, move_distance),
                    copy = RemoveOriginalFace ? 0 : 1,
                },
                apply_push_pull,
            };
            ExecuteOp.ExecuteOperations(ngt, operations);
        }

        /// <summary>
        /// Serialized command: cmd names the operation, and copy is 0 to replace the original face
        /// or 1 to keep it.
        /// </summary>
        [Serializable]
        public class KPushPull : KBase {
            public string cmd = "edit_push_pull";
            public int id;
            public double distance;
            public int copy;
        }

        protected override void InitializeTool() {
            apply_push_pull = KApplyGeometry.Prebuild("Push/Pull",
                                                      GetToolPrefab());
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl) {
            var items = new List<PopupMenuItem>();

            items.Add(new PopupMenuItem("remove original face?",
                                        PopupMenuItem.ECheckbox.Centered));
            // Menu indices 0, 1 and 2 are cast straight to Auto, Yes and No, so the enum order
            // must match these labels.
            items.Add(new PopupMenuItem(new[] { WithCheckmarkIfChosen(0, "auto"), WithCheckmarkIfChosen(1, "remove"), WithCheckmarkIfChosen(2, "keep") },
                                        (int num) => remove_org_face = (ERemoveOrgFace)num,
                                        "Whether the original face should\nbe kept or removed"));
            items.Add(PopupMenuItem.separator);

			// Passes the last displayed distance and the same number handler that the drag uses.
			items.Add(DistanceMenuItem("set distance...", ctrl, current_distance, OnNumbersRecognized));

            return items;
        }

        /// <summary>
        /// Prefixes a checkmark when num matches the current remove_org_face taken as an integer.
        /// </summary>
        string WithCheckmarkIfChosen(int num, string text) {
            if (num == (int)remove_org_face)
                text = "✓" + text;
            return text;
        }
    }
}
