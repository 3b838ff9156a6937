/*
 * A freehand move and copy tool for a VR sketch model. On hover it picks the closest element and
 * shows hints and a pointer. On trigger press, StartMovement decides what moves: a section plane,
 * or the faces, edges and subgroups returned by T_Rotate.FindWhatToMove. Each drag frame rebuilds
 * freehand_matrix from how far the controller has moved and turned since the press. When a single
 * group moves, it also snaps that group's bounding box onto nearby model faces, using candidates
 * found on a background thread. Accept sends picking, KMove and apply operations through
 * ExecuteOp, and copy mode keeps dragging afterwards. A single moving group can instead be dropped
 * into physics through the FreeFaller component, whose settled pose is turned back into
 * freehand_matrix and executed.
 */
using BaroqueUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using VRSketch4.Annot;
using VRSketch4.Asys;
using VRSketch4.AffineSpace;
using VRSketch4.Geom;
using static VRSketch4.Model;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch4
{
    public class T_MoveFreehand : ToolBase
    {
        /// <summary>
        /// Pointer shown while copy is true. Its game object is also the icon for the "Copy
        /// freehand" apply operation built in InitializeTool.
        /// </summary>
        public O_Pointer copyIcon;

        /// <summary>
        /// Tint for the drag overlays and the waiting-blink overlays when moving. copyMat replaces
        /// it in the drag overlays when copying.
        /// </summary>
        public Material moveMat;
        public Material copyMat;
        /// <summary>
        /// Used for the edges drawn around a whole moved face, under the tinted edges.
        /// </summary>
        public Material blackMat;
        /// <summary>
        /// Material of the outline polygons drawn on model faces that the moving group snaps onto.
        /// </summary>
        public Material outlineSnappingMat;
        /// <summary>
        /// Prefabs handed to TransferTemporarilyAllContent to build groups_shadow, one for move
        /// mode and one for copy mode.
        /// </summary>
        public MeshFilter groupsMoveMeshPrefab;
        public MeshFilter groupsCopyMeshPrefab;

        /// <summary>
        /// What is being moved, set by StartMovement and set to null by HandleCancel; CouldFreeFall
        /// and WillContinue treat null as "nothing active".
        /// </summary>
        List<T_Rotate.MoveFaceOrEdge> move_faces_or_edges;
        List<GroupGeometry> move_subgroups;
        /// <summary>
        /// True when a selection existed at press time, which chooses the KeepSelected variant of
        /// the apply operation; MoveFreehandAccept clears it when the drag will continue.
        /// </summary>
        bool keep_selected;
        bool copy;
        /// <summary>
        /// Toggled from the menu; when set, ComputeFreehandMatrix keeps only the horizontal turn of
        /// the controller.
        /// </summary>
        bool lock_z;
        /// <summary>
        /// Controller pose at the press. After the falling group is grabbed again, both are
        /// recomputed so that the formula in ComputeFreehandMatrix reproduces the group's current
        /// placement.
        /// </summary>
        Vector3d freehand_start_position;
        Quaternion freehand_start_orientation;
        /// <summary>
        /// Transform applied to the moving geometry relative to its starting placement; identity at
        /// the press.
        /// </summary>
        Matrix4x4 freehand_matrix;
        /// <summary>
        /// Game object showing the moving groups. StartFreefalling hands it to the FreeFaller and
        /// clears this field, and TransferFreefallerBackToMatrix takes it back.
        /// </summary>
        GameObject groups_shadow;
        /// <summary>
        /// Non-null when the drag moves a section plane instead of geometry.
        /// </summary>
        T_SectionPlane.SelectSectionPlane drag_section_plane;
        /// <summary>
        /// Non-null only while a group is falling; HandleDrag then runs HandleDragWhileFreefalling
        /// instead of the normal preview.
        /// </summary>
        FreeFaller freefaller;
        /// <summary>
        /// Set when the falling group was grabbed with the other controller, so later drag frames
        /// follow other_ctrl.
        /// </summary>
        bool switched_controllers;  // when freefalling
        /// <summary>
        /// Set after an accepted copy continues dragging. It blocks SwapMoveCopy and makes
        /// ExecuteMove compose matrices.
        /// </summary>
        bool is_already_continuing;

        /// <summary>
        /// Matrix sent in the latest KMove. For a continued copy, the new freehand_matrix is
        /// multiplied onto it on the right.
        /// </summary>
        Matrix4x4d latest_sent_matrix;

        /// <summary>
        /// A pending fall request. StraightDown starts the fall with no controller motion;
        /// FollowCtrlMovement passes the follow controller's position, velocity and angular
        /// velocity to the faller.
        /// </summary>
        enum EAskForFreefall { No, StraightDown, FollowCtrlMovement }
        EAskForFreefall ask_for_freefall;

        /// <summary>
        /// Pressing the toolbox button drops any preview, hidden geometry or falling object left by
        /// this tool.
        /// </summary>
        public override void HandleClickToolBoxButton()
        {
            ShowAllGeometry();
        }

        O_Pointer GetPointer() { return copy ? copyIcon : GetComponent<GrayTool>().toolPrefab; }

        /// <summary>
        /// Per-frame hover: finds the closest element, shows pointer, hint and gravity feedback,
        /// and starts the movement on trigger press.
        /// </summary>
        protected override bool HandleHover(Controller ctrl)
        {
            ProcessDefaultControllerWheelOnHover(ctrl);

            // Copy mode adds the lowest bit to the mask passed to FindClosest.
            int selectwhat = 168;
            if (copy)
                selectwhat |= 1;

            Selection.Select closest = FindClosest(ctrl, selectwhat);
            AlignmentHapticFeedback(closest, ctrl, true);
            string hint;

            Selection.SelectGroup group_selection = null;
            bool has_sel = selection.HasSelection();

            // Section planes get their own hint and never count as a group for the gravity
            // feedback below.
            if (!(closest is T_SectionPlane.SelectSectionPlane))
            {
                // With a selection, the selection is what moves, so the hovered element is only
                // flashed when nothing is selected.
                if (!has_sel)
                    FlashFlat(ctrl, closest, Selection.SELECTED_COLOR);

                hint = "freehand move ";
                if (has_sel)
                    hint += "selection" + closest.GetText(" from ");
                else if (closest is Selection.SelectOnFace)
                    hint += "face";
                else if (closest is Selection.SelectAlongEdge)
                    hint += "edge";
                else
                    hint = closest.GetText(hint);

                // The group that could fall is the hovered group, or else the only selected item
                // if it is a group; locked groups are excluded.
                if (closest is Selection.SelectGroup)
                    group_selection = (Selection.SelectGroup)closest;
                else if (selection.currently_selected.Count == 1)
                    group_selection = selection.currently_selected[0] as Selection.SelectGroup;
                
                if (group_selection != null && group_selection.IsLocked())
                    group_selection = null;
            }
            else
            {
                FlashFlat(ctrl, closest, Selection.SELECTED_COLOR);
                hint = "move section plane";
            }

            OverlayPointer(closest.GetPoint(), GetRot(ctrl), GetPointer(),
                           O_Pointer.EMirror.None);
            CustomHintSticky(ctrl, closest, hint);

            // We want visual feedback that the tool will work on a freefall of blocks if we do it now.
            if (group_selection != null)
                ApplyHighVisGravity3(ctrl.position, /*for_icon_only=*/!has_sel);
            else
                ClearHighVisGravity3();

            // HandleHover returns true only when StartMovement accepted the press.
            if (PressDown(ctrl))
            {
                if (StartMovement(ctrl, closest))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true only when there is something to drag. For a vertex it returns false and
        /// defers handing the press to T_Move.
        /// </summary>
        bool StartMovement(Controller ctrl, Selection.Select closest)
        {
            if (closest is Selection.SelectVertex closest_vertex)
            {
                // Deferred so it runs outside the current hover; it rechecks that no tool is in
                // use and the controller is still ready.
                SceneLoader.OneShotEvent(() =>
                {
                    if (GetCurrentlyUsedTool() == null && ctrl.isReady)
                    {
                        var tool = FindTool<T_Move>();
                        if (tool.StartMovementOfSingleVertex(ctrl, closest_vertex))
                            StartUsingTool(tool, ctrl);
                    }
                });
                return false;
            }

            // Resets the per-drag state and records the press pose that ComputeFreehandMatrix
            // measures from.
            switched_controllers = false;
            ask_for_freefall = EAskForFreefall.No;
            is_already_continuing = false;
            freehand_matrix = Matrix4x4.identity;
            freehand_start_position = GetPos(ctrl);
            freehand_start_orientation = GetRot(ctrl);

            drag_section_plane = null;
            // For a section plane the lists are empty but not null, so later Count checks and
            // loops still work. CouldFreeFall and WillContinue are then false.
            if (closest is T_SectionPlane.SelectSectionPlane spclos)
            {
                drag_section_plane = spclos;
                move_subgroups = new List<GroupGeometry>();
                move_faces_or_edges = new List<T_Rotate.MoveFaceOrEdge>();
            }
            else
            {
                // Pointing at empty space with no selection starts nothing.
                if (!selection.HasSelection() && closest is Selection.SelectVoid)
                {
                    /* noop: just don't start the tool */
                    return false;
                }
                else
                {
                    List<T_Rotate.MoveFaceOrEdge> move_faces_or_edges1;
                    List<GroupGeometry> move_subgroups1;
                    T_Rotate.FindWhatToMove(closest, out move_faces_or_edges1, out move_subgroups1);
                    if (move_faces_or_edges1.Count == 0 && move_subgroups1.Count == 0)
                    {
                        return false;   // still nothing to move
                    }
                    else
                    {
                        move_subgroups = move_subgroups1;
                        move_faces_or_edges = move_faces_or_edges1;
                        // Remembers whether the drag started from a selection, for the
                        // KeepSelected choice in ExecuteMove.
                        keep_selected = selection.HasSelection();

                        StartMovementForMoveOrCopy();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Called at the press and again when move/copy is swapped mid-drag. ShowAllGeometry runs
        /// first so the previous hiding and shadow are undone before they are rebuilt for the new
        /// mode.
        /// </summary>
        void StartMovementForMoveOrCopy()
        {
            /* Start the move or the copy, hiding and overlaying things according
             * to what we want to have the user see.
             */
            ShowAllGeometry();

            // A section plane needs no hidden geometry or shadow.
            if (drag_section_plane != null)
                return;

            if (!copy)
            {
                /* Hide temporarily the faces and edges that are moving.
                 */
                var faces_uids_to_hide = new HashSet<FaceEdgeDefinition>();
                foreach (var move_fe in move_faces_or_edges)
                {
                    faces_uids_to_hide.Add(move_fe.fedef);
                    // Each moving face or edge is hidden except for the parts its point_moves
                    // flags leave out.
                    HideTemporarilyIgnoreVertices(move_fe.fedef, move_fe.point_moves);
                }

                HideTemporarily(faces_uids_to_hide);

                /* Add a shadow object to display the moving groups, hiding the original groups.
                 */
                TransferTemporarilyGroups(groupsMoveMeshPrefab, hide: true);
            }
            else
            {
                /* "copy" is true: we need to create in "groups_shadow" a copy of the group,
                 * without hiding the original. 
                 */
                TransferTemporarilyGroups(groupsCopyMeshPrefab, hide: false);
            }

            UpdateTextOnControllers();
            // Clears the hover-time gravity feedback once the movement has begun.
            ApplyGravityRows();
        }

        /// <summary>
        /// Clears the global gravity vector; called when a movement starts and when a falling group
        /// is grabbed again.
        /// </summary>
        void ApplyGravityRows()
        {
            ClearHighVisGravity3();
        }

        void ClearHighVisGravity3()
        {
            Shader.SetGlobalVector("HighVisGravity3", Vector4.zero);
        }

        /// <summary>
        /// Sets the global shader vector to (force, -force*y, 2, 0). For example, a controller at y
        /// = 1.5 with force 20 gives (20, -30, 2, 0).
        /// </summary>
        void ApplyHighVisGravity3(Vector3 ctrl_position, bool for_icon_only = false)
        {
            float force = for_icon_only ? 100 : 20f;
            Shader.SetGlobalVector("HighVisGravity3", new Vector4(force, -force * ctrl_position.y, 2.0f, 0));
        }

        /// <summary>
        /// Builds the wheel label: the up arrow pairs with the current mode, which scrolling up
        /// swaps. The down arrow pairs with the fall request, and FALL appears only when
        /// CouldFreeFall holds.
        /// </summary>
        void UpdateTextOnControllers()
        {
            string text = "<right!><size=90>";
            text += copy ? "copy" : "move";
            text += "</size> ▲   \n";
            if (CouldFreeFall())
                text += "<size=90><i>FALL</i></size> ";
            text += "▼   ";

            SetTextOnControllersWithWheel(text);
        }

        protected override string GetStatToolName()
        {
            if (drag_section_plane != null)
                return "T_MoveFreehandSectionPlane";
            return "T_MoveFreehand";
        }

        /// <summary>
        /// Ignored while falling. Scrolling up swaps move and copy; scrolling down asks for a fall
        /// that follows the controller's motion.
        /// </summary>
        protected override void MoveScrollWheel(Controller ctrl, bool up)
        {
            if (freefaller != null)
                return;

            if (up)
                SwapMoveCopy(!copy);
            else
                AskForFreefallNow(ctrl, dynamic: true);   // ask it dynamically, in HandleDrag()
        }

        /// <summary>
        /// No-op when the mode is unchanged or a copy is already continuing. During an active
        /// non-falling drag the hidden parts and shadow are rebuilt for the new mode.
        /// </summary>
        void SwapMoveCopy(bool to_copy)
        {
            if (copy == to_copy || is_already_continuing)
                return;

            copy = to_copy;

            if (CurrentlyUsingThisTool && /*not falling*/freefaller == null)
                StartMovementForMoveOrCopy();
        }

        /// <summary>
        /// Undoes everything this tool displays: the shadow, the temporarily hidden geometry (via
        /// ToolBase), any falling object, and the gravity shader vector.
        /// </summary>
        void ShowAllGeometry()
        {
            if (groups_shadow != null)
            {
                groups_shadow.DestroyGameObjectImmediate();
                groups_shadow = null;
            }

            ToolBase.ShowAllGeometry();

            // Unity's bool conversion is false for a destroyed object as well as null. The falling
            // object is the former shadow, so this removes it too.
            if (freefaller)
                freefaller.gameObject.DestroyGameObject();
            freefaller = null;
            ClearHighVisGravity3();
        }

        /// <summary>
        /// Nothing is built when no subgroups move. When the single-group fall is possible, the
        /// moving subgroup is passed as an extra argument and hide is passed for two flags.
        /// </summary>
        void TransferTemporarilyGroups(MeshFilter groups_prefab, bool hide)
        {
            if (move_subgroups.Count > 0)
            {
                if (CouldFreeFall())
                    groups_shadow = TransferTemporarilyAllContent(
                        move_subgroups, groups_prefab,
                        25000,
                        hide, hide,
                        move_subgroups[0]);
                else
                    groups_shadow = TransferTemporarilyAllContent(
                        move_subgroups, groups_prefab,
                        100000, hide, false);
            }
        }

        /// <summary>
        /// The rotation delta is current * inverse(start). The translation dp makes the start
        /// position land on the current controller position. Example: no rotation, start (0,1,0),
        /// now (0.5,1,0) gives drp = (0,1,0) and dp = (0.5,0,0).
        /// </summary>
        void ComputeFreehandMatrix(Controller follow_ctrl)
        {
            Quaternion rot = GetRot(follow_ctrl);
            Quaternion delta_rotation = rot * Quaternion.Inverse(freehand_start_orientation);
            // Keeps only the yaw: the rotated forward vector is flattened onto the horizontal
            // plane and turned back into a rotation.
            if (lock_z)
            {
                var v = delta_rotation * Vector3.forward;
                v.y = 0;
                delta_rotation = Quaternion.LookRotation(v);
            }
            var drp = delta_rotation * (Vector3)freehand_start_position;
            var dp = (Vector3)GetPos(follow_ctrl) - drp;
            freehand_matrix = Matrix4x4.TRS(dp, delta_rotation, Vector3.one);

            // Single-group movement: do a bit more computation to snap colliding
            // faces together.
            if (move_faces_or_edges.Count == 0 &&
                move_subgroups.Count == 1 &&
                AdjustFreehandPositionRotation(GetPos(follow_ctrl)))
            {
                SendHapticPulse(follow_ctrl, false);
            }
        }

        BkgndThread.Dispatcher dispatcher_group_borders = new BkgndThread.Dispatcher();

        /// <summary>
        /// One candidate model face for one box face. axis is 0 to 2 and sign is -1 or +1; dist,
        /// face_center_point and use_me are refilled on the main thread each call.
        /// </summary>
        class FaceGeomDist
        {
            // candidate face near the center of the bounding box face on a signed axis
            internal int axis;
            internal int sign;
            internal FaceGeometry fgeom;
            internal double dist;
            internal Vector3 face_center_point;
            internal bool use_me;
        };
        /// <summary>
        /// Shared between the background search and the main thread under a lock; the background
        /// replaces lst as a whole with a new list.
        /// </summary>
        class FacesNearCenters
        {
            internal List<FaceGeomDist> lst = new List<FaceGeomDist>();
        }

        /// <summary>
        /// Created lazily and dropped by HandleCancel.
        /// </summary>
        FacesNearCenters faces_near_centers;

        /// <summary>
        /// Changes freehand_matrix in place and returns true only when the set of snapped faces
        /// differs from the previous call.
        /// </summary>
        bool AdjustFreehandPositionRotation(Vector3d ctrl_position)
        {
            /* Try to snap any of the 6 faces of the bounding box of the moving subgroup onto
             * nearby faces of the model, first by rotating and then by translating.  The candidate
             * faces are searched in a bkgnd thread; here we use the latest results available.
             */
            if (faces_near_centers == null)
                faces_near_centers = new FacesNearCenters();
            // Local copy so the background delegate keeps writing to this instance even if
            // HandleCancel drops the field.
            var faces_near_centers1 = faces_near_centers;
            var geometry = selection.geometry;
            Debug.Assert(move_subgroups.Count == 1);
            var move_subgroup = move_subgroups[0];

            Bounds bounds;
            // When read access is not available, this frame is left unsnapped.
            using (var roac = geometry.TryReadAccess())
            {
                if (roac == null)
                    return false;
                bounds = roac.ComputeBounds(move_subgroup.gdef.cdef);
            }

            Matrix4x4 gdef_matrix = (Matrix4x4)move_subgroup.GetRotatedGDefMatrix();
            // The moving group's bounding box under the current matrix. Its center plus or minus
            // GetAxis(axis) is used as the center of a box face.
            var nabounds1 = new NotAlignedBounds(bounds, freehand_matrix * gdef_matrix);

            // Find the faces closest to the bounding box faces in a bkgnd thread
            dispatcher_group_borders.Schedule(delegate
            {
                // Without BVH access nothing is stored and the previous list stays.
                if (!geometry.TryBVHAccess(out var bvh_access))
                    return;
                using (bvh_access)
                {
                    double COS_DELTA = Math.Cos(0.1832595714594046);   // 10.5 degrees

                    var fgds = new List<FaceGeomDist>();
                    /* Compute the faces closest to the centers of each of the six faces of the bounding box */
                    for (int axis = 0; axis < 3; axis++)
                    {
                        Vector3 v = nabounds1.GetAxis(axis);
                        Vector3d d_norm = ((Vector3d)v).normalized;
                        for (int sign = -1; sign <= 1; sign += 2)
                        {
                            Vector3 p = nabounds1.center + sign * v;

                            var found = ClosestFinder.SearchClosestGeometry(bvh_access, p, 3,
                                /*filter*/delegate (FaceGeometry fgeom)
                                {
                                    // Rejects faces of the moving subgroup: starting at the face's
                                    // group, while it is active recursively but not active itself,
                                    // it climbs parents and rejects on reaching move_subgroup or
                                    // null. Faces whose normal is within COS_DELTA of the box
                                    // axis, in either direction, are kept.
                                    var fgd_geom = fgeom.group_geom;
                                    if (fgd_geom.is_active_rec)
                                        while (!fgd_geom.is_active_self)
                                        {
                                            if (fgd_geom == move_subgroup)
                                                return false;
                                            fgd_geom = fgd_geom.parent;
                                            if (fgd_geom == null)
                                                return false;
                                        }

                                    return Math.Abs(Vector3d.Dot(fgeom.GetLocalPlane().normal, d_norm)) > COS_DELTA;
                                });

                            if (found is FaceGeometry near_fg)
                                fgds.Add(new FaceGeomDist { fgeom = near_fg, axis = axis, sign = sign });
                        }
                    }

                    /* Store the list of candidate faces in faces_near_centers1.lst */
                    lock (faces_near_centers1)
                        faces_near_centers1.lst = fgds;
                }
            });

            /* Check the list of candidate faces. Apply and compute rotations first, and then translations.
             */
            List<FaceGeomDist> lst;
            lock (faces_near_centers1)
                lst = faces_near_centers1.lst;
            // With no candidates, the previous outline is forgotten so the next non-empty result
            // reports a change.
            if (lst.Count == 0)
            {
                prev_faces_near_centers = null;
                return false;
            }

            var nabounds = nabounds1;

            /* Sort the candidate faces by their distance to the center of their bounding box face.
             */
            foreach (var fgd in lst)
            {
                fgd.face_center_point = nabounds.center + fgd.sign * nabounds.GetAxis(fgd.axis);
                fgd.dist = fgd.fgeom.GetLocalPlane().AbsoluteDistanceToPoint((Vector3d)fgd.face_center_point);
                fgd.use_me = false;
            }
            lst.Sort((fgd1, fgd2) => fgd1.dist.CompareTo(fgd2.dist));

            // One bit per axis that has already snapped, so at most three faces get use_me.
            int done_rotation_mask = 0;
            Vector3 common_axis = Vector3.zero;
            // A separate cosine threshold used for the rotation step.
            double cos_delta_rotation = Math.Cos(0.22907446432425577);

            foreach (var fgd in lst)
            {
                if ((done_rotation_mask & (1 << fgd.axis)) != 0)
                    continue;   // already snapped along this axis

                Plane g7_plane = fgd.fgeom.GetLocalPlane();
                Vector3 dirvec_cf_normalized = nabounds.GetAxis(fgd.axis).normalized;

                // Now compute the rotation, if applicable
                float dot = Vector3.Dot((Vector3)g7_plane.normal, dirvec_cf_normalized);
                // The absolute value accepts normals pointing the same way as the box axis or the
                // opposite way.
                if (Math.Abs(dot) < cos_delta_rotation)
                    /* If too far apart: not parallel (only faces that face the same way, or in opposite way) */
                    continue;

                // Faces farther from the box face center than the vertex snapping distance are
                // skipped.
                if (g7_plane.AbsoluteDistanceToPoint((Vector3d)fgd.face_center_point) > selection.DistanceVertexMin())
                    /* If too far apart from the center of the bounding box face */
                    continue;

                /* A face was found to be in the right direction and at a reasonable distance from moving group of geometry */
                Vector3 sign_normal = (Vector3)(dot < 0 ? -g7_plane.normal : g7_plane.normal);
                var rotation = Quaternion.FromToRotation(dirvec_cf_normalized, sign_normal);

                // The first snapped axis fixes common_axis, which a later rotation must leave
                // unchanged.
                if (done_rotation_mask == 0)   // first rotation
                {
                    common_axis = sign_normal;
                }
                else
                {
                    /* If we already rotated, a new rotation is only allowed if it leaves the first
                     * axis unchanged, and after it no further rotation is allowed.  A face that is
                     * already aligned needs no rotation.
                     */
                    if ((dirvec_cf_normalized - sign_normal).sqrMagnitude > 1.0000000000000002e-10)
                    {
                        // A second rotation must map common_axis onto itself. After it,
                        // common_axis is zero, so any later rotation that is not already aligned
                        // is skipped.
                        if ((rotation * common_axis - common_axis).sqrMagnitude > 1.0000000000000002e-10 ||
                            common_axis == Vector3.zero)
                        {
                            continue;
                        }
                        common_axis = Vector3.zero;
                    }
                    else
                    {
                        // already aligned
                        rotation = Quaternion.identity;
                    }
                }

                /* Make sure to keep the controller position at the same place. */
                freehand_matrix = Matrix4x4.Translate((Vector3)ctrl_position) *
                                  Matrix4x4.Rotate(rotation) *
                                  Matrix4x4.Translate(-(Vector3)ctrl_position) *
                                  freehand_matrix;

                // Rebuilt so the next candidate is measured against the rotated box.
                nabounds = new NotAlignedBounds(bounds, freehand_matrix * gdef_matrix);   /* Update the bounding box */
                fgd.use_me = true;

                done_rotation_mask |= (1 << fgd.axis);
            }

            /* Compute the vector to translate the group of geometry in order to snap as many bounding faces as possible.
             */
            Vector3d snapping_translation = Vector3d.zero;
            foreach (var fgd in lst)
                if (fgd.use_me)
                {
                    Plane plane = fgd.fgeom.GetLocalPlane();
                    Vector3 dirvec_cf = nabounds.GetAxis(fgd.axis);
                    Vector3d face_center_point = (Vector3d)(nabounds.center + fgd.sign * dirvec_cf);

                    Vector3d intersection = plane.ProjectPointInside(face_center_point);
                    snapping_translation += intersection - face_center_point;
                }

            // Applied on the left, so the offset is in world space after the rotations.
            freehand_matrix = Matrix4x4.Translate((Vector3)snapping_translation) * freehand_matrix;
            nabounds = new NotAlignedBounds(bounds, freehand_matrix * gdef_matrix);   // update the bounding box

            // Overlay the outline of the snapping faces, clipped to the bounding box.
            var outline_faces = new FaceGeometry[6];
            foreach (var fgd in lst)
                if (fgd.use_me)              // make visual contour of the outline of this face
                {
                    // The face boundary is clipped to the slab of the box along each of the two
                    // other axes, so the outline stays within the box's footprint.
                    IEnumerable<Vector3d> iteratepoints = fgd.fgeom.EnumVerticesBoundary();

                    for (int delta_axis = 0; delta_axis < 3; delta_axis++)
                        if (delta_axis != fgd.axis)
                        {
                            Vector3 delta_vInA1 = nabounds.GetAxis(delta_axis);
                            Vector3d norm__delta_vInA1 = ((Vector3d)delta_vInA1).normalized;
                            iteratepoints = Plane.FromPointAndNormal((Vector3d)(nabounds.center + delta_vInA1), -norm__delta_vInA1).BoundaryInHalfSpace(iteratepoints);
                            iteratepoints = Plane.FromPointAndNormal((Vector3d)(nabounds.center - delta_vInA1), norm__delta_vInA1).BoundaryInHalfSpace(iteratepoints);
                        }

                    OverlayPolygon(iteratepoints.ToArray(), fgd.fgeom.GetLocalPlane(),
                                   outlineSnappingMat);

                    int index = (int)fgd.axis + (fgd.sign < 0 ? 3 : 0);
                    outline_faces[index] = fgd.fgeom;
                }

            // Element-wise reference comparison. An unchanged set returns false, so no haptic
            // pulse repeats every frame.
            if (prev_faces_near_centers != null &&
                prev_faces_near_centers.SequenceEqual(outline_faces))
                return false;

            prev_faces_near_centers = outline_faces;
            return true;
        }

        FaceGeometry[] prev_faces_near_centers;

        /// <summary>
        /// Per-frame drag: computes the matrix, draws the preview, and starts a pending fall when
        /// possible.
        /// </summary>
        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            overlay_selection_color = Color.clear;

            // While falling, the physics object is the preview and the matrix is not recomputed.
            if (freefaller != null)
            {
                HandleDragWhileFreefalling(follow_ctrl, other_ctrl);
                return;
            }

            if (switched_controllers && other_ctrl != null)
                follow_ctrl = other_ctrl;

            OverlayPointer(GetPos(follow_ctrl), GetRot(follow_ctrl), GetPointer(), O_Pointer.EMirror.None);

            // While a fall request is pending, the matrix stays frozen at the last placement
            // shown.
            if (ask_for_freefall == EAskForFreefall.No)
                ComputeFreehandMatrix(follow_ctrl);

            Matrix4x4d matrix = (Matrix4x4d)freehand_matrix;

            // A section plane receives the matrix directly and draws itself.
            if (drag_section_plane != null)
            {
                drag_section_plane.MoveHandleDrag(matrix);
            }
            else
            {
                Material mat = copy ? copyMat : moveMat;
                var edges_mesh_blk = OverlayInstanced<O_InstancedEdges>(selection.instancedEdgesPrefab, blackMat);
                var edges_mesh = OverlayInstanced<O_InstancedEdges>(selection.instancedEdgesPrefab, mat);
                var cylinders_mesh = OverlayInstanced<O_InstancedCylinders>(selection.instancedCylindersPrefab, mat);
                var generalpolygons_mesh = OverlayInstanced<O_InstancedFaces>(selection.instancedFacesPrefab, mat);

                foreach (var move_fe in move_faces_or_edges)
                {
                    int mi = 0;

                    // When all point_moves flags are true the whole face moves, so it is drawn
                    // filled with black edges.
                    if (move_fe.fedef is FaceDefinition fdef)
                        if (!move_fe.point_moves.Contains(false))
                        {
                            /* All edges selected on a face -> build a face, rather than just a contour. */
                            var rot_face = T_Rotate.GetRotatedFace(fdef, in matrix);
                            ToolBase.OverlayGeneralPolygon(generalpolygons_mesh, edges_mesh_blk, rot_face);
                        }
                        else
                        {
                            /* Only some points of the face move: overlay its loop and holes. */
                            T_Rotate.OverlayRotLoop(cylinders_mesh, edges_mesh, fdef.loop.EnumVertices(), move_fe, in matrix, ref mi, copy, freehand_start_position);
                            if (fdef.holes != null)
                            {
                                for (int i = 0; i < fdef.holes.Length; i++)
                                    T_Rotate.OverlayRotLoop(cylinders_mesh, edges_mesh, fdef.holes[i].EnumVertices(), move_fe, in matrix, ref mi, copy, freehand_start_position);
                            }
                        }
                    else
                    {
                        var points = move_fe.fedef.EnumVertices();

                        /* Not a face: overlay the rotated points. */
                        T_Rotate.OverlayRotLoop(cylinders_mesh, edges_mesh, points, move_fe, in matrix, ref mi, copy, freehand_start_position);
                    }
                }

                // Draws each moving group's transformed bounding box. The shadow object is placed
                // with the matrix's position and rotation.
                if (move_subgroups.Count > 0)
                {
                    using (var ac = selection.geometry.WaitReadAccess())
                    {
                        foreach (var mov_gg in move_subgroups)
                        {
                            var bounds = ac.ComputeBounds(mov_gg.gdef.cdef);
                            var m0 = (Matrix4x4)mov_gg.GetRotatedGDefMatrix();
                            m0 = freehand_matrix * m0;
                            var nabounds = new NotAlignedBounds(bounds, m0);
                            OverlayBoxEdges(cylinders_mesh, nabounds);
                        }
                    }
                    if (groups_shadow != null)
                    {
                        Matrix4x4d matrix1a = (Matrix4x4d)freehand_matrix;
                        groups_shadow.transform.SetLocalPositionAndRotation(matrix1a.ExtractPosition(), matrix1a.ExtractRotation());
                    }
                }

                /* If a single group is moving, we can start its freefall when it was asked for.
                 *
                 * Do that after the overlay, because we want the overlay to display a final matrix of placement
                 * for the moved geometry (but which is not identical to what will be the case after the freefall).
                 */
                if (CouldFreeFall())
                {
                    ApplyHighVisGravity3(follow_ctrl.position);

                    // When the fall starts, the tool is kept locked in use and the frame ends
                    // here.
                    if (ask_for_freefall != EAskForFreefall.No)
                    {
                        bool dynamic_freefall = ask_for_freefall == EAskForFreefall.FollowCtrlMovement;
                        if (StartFreefalling(dynamic_freefall ? follow_ctrl : null))
                        {
                            ContinueLockingUsingTool();
                            return;
                        }
                    }
                }
                else
                {
                    // When a fall is impossible, a pending request is dropped so the matrix
                    // follows the controller again.
                    ClearHighVisGravity3();
                    ask_for_freefall = EAskForFreefall.No;
                }

                // While continuing copies, the touchpad hint reads "done".
                if (is_already_continuing)
                    CustomHint(follow_ctrl, null, touchpad_hint: "done");
            }
        }

        /// <summary>
        /// Ends the fall when the group drops too low or has settled, re-grabs it on a trigger
        /// press, and otherwise keeps the colliders updated.
        /// </summary>
        void HandleDragWhileFreefalling(Controller follow_ctrl, Controller other_ctrl = null)
        {
            Debug.Assert(move_subgroups.Count == 1);

            /* Bail out if it has fallen too deep below the visible model.
             *
             * If the sleep count is high enough, we consider the falling object to be stable.  In this
             * case we apply the move to the model and we stop using the tool.
             */
            if (freefaller.IsTooFarDown())
            {
                // Below y_limit the fall is cancelled and nothing is applied.
                Cancel();
            }
            else if (freefaller.sleep_count >= 2)
            {
                TransferFreefallerBackToMatrix();
                ExecuteMove(freefall: true);
                // Set before Cancel and cleared only by a later one-shot event, so it is still set
                // while Cancel runs.
                lock_temp_hidden = true;
                SceneLoader.OneShotEvent(() => lock_temp_hidden = false);
                Cancel();
            }
            else if (PressDown(follow_ctrl) || (other_ctrl != null && PressDown(other_ctrl)))
            {
                /* The player can grab the falling object again by pressing the trigger: it stops falling
                 * and follows the controller that was pressed from its current placement.
                 */
                TransferFreefallerBackToMatrix();
                ApplyGravityRows();
                // True when only the other controller pressed, so that controller is followed from
                // now on.
                switched_controllers = !PressDown(follow_ctrl);
                if (switched_controllers)
                    follow_ctrl = other_ctrl;

                Matrix4x4d matrix = (Matrix4x4d)freehand_matrix;
                Vector3 mpos = matrix.ExtractPosition();
                Quaternion mrot = matrix.ExtractRotation();

                // With matrix rotation R and position t, start position = R^-1 (cur - t) and start
                // orientation = R^-1 * curRot. ComputeFreehandMatrix then gives delta = R and dp =
                // t, so the group does not jump.
                var dp = (Vector3)GetPos(follow_ctrl) - mpos;
                freehand_start_position = (Vector3d)(Quaternion.Inverse(mrot) * dp);
                freehand_start_orientation = Quaternion.Inverse(mrot) * GetRot(follow_ctrl);

                ask_for_freefall = EAskForFreefall.No;
            }
            else
            {
                /* Keep the colliders of the visible meshes up to date during the freefall. */
                GeomColliders.LazilyUpdateAllVisibleMeshes();
            }
        }

        /// <summary>
        /// Nulling the lists makes CouldFreeFall and WillContinue false; ShowAllGeometry also
        /// destroys the shadow and any falling object.
        /// </summary>
        protected override void HandleCancel()
        {
            move_faces_or_edges = null;
            move_subgroups = null;
            faces_near_centers = null;
            prev_faces_near_centers = null;
            ShowAllGeometry();
            if (drag_section_plane != null)
                drag_section_plane.MoveHandleCancel();
        }

        /// <summary>
        /// The finally block cleans up even if the accept throws, unless the drag continues as
        /// another copy.
        /// </summary>
        protected override void HandleAccept()
        {
            try
            {
                MoveFreehandAccept();
            }
            finally
            {
                if (!WillContinue())
                    HandleCancel();
            }
        }

        /// <summary>
        /// The continuation state is set in a deferred event rather than immediately.
        /// </summary>
        protected override bool ContinueDragAfterAccept(Controller follow_ctrl, Controller other_ctrl = null)
        {
            if (WillContinue())
            {
                SceneLoader.OneShotEvent(() =>
                {
                    UpdateTextOnControllers();
                    is_already_continuing = true;
                });
                return true;
            }
            else
            {
                HandleCancel();
                return false;
            }
        }

        /// <summary>
        /// With null lists, a null Count compared to a number is false, so the result is false.
        /// </summary>
        bool CouldFreeFall()
        {
            return (move_faces_or_edges?.Count == 0 &&
                    move_subgroups?.Count == 1);
        }

        /// <summary>
        /// Only a copy of geometry continues dragging after accept; cancelled lists stop it.
        /// </summary>
        bool WillContinue()
        {
            return (drag_section_plane == null &&
                    copy &&
                    move_faces_or_edges != null &&
                    move_subgroups != null);
        }

        void MoveFreehandAccept()
        {
            if (drag_section_plane != null)
            {
                drag_section_plane.MoveHandleAccept();
                return;
            }

            // A continued copy never uses the KeepSelected apply variant.
            keep_selected &= !WillContinue();

            ExecuteMove(freefall: false);
        }

        /// <summary>
        /// Queues the picking operations, a KMove carrying latest_sent_matrix, and the move or copy
        /// apply operation. A continued drag is always a copy whose matrix builds on the previous
        /// one.
        /// </summary>
        void ExecuteMove(bool freefall)
        {
            if (is_already_continuing)
            {
                copy = true;
                latest_sent_matrix = latest_sent_matrix * (Matrix4x4d)freehand_matrix;
            }
            else
                latest_sent_matrix = (Matrix4x4d)freehand_matrix;

            var natrans = ExecuteOp.GetNativeGroupTransform();
            var pick_kops = T_Rotate.PickFacesOrEdgesOrGroups(natrans, move_faces_or_edges, move_subgroups, copy);

            BlinkingWhileWaitingOverlays(freefall);

            pick_kops.Add(new T_Move.KMove
            {
                delta = natrans.Matrix16a(latest_sent_matrix),
                copy = copy ? 1 : 0
            });

            // With keep_selected, the apply step uses its KeepSelected variant.
            var apply = copy ? apply_copy_freehand : apply_move_freehand;
            pick_kops.Add(keep_selected ? apply.KeepSelected : apply);

            ExecuteOp.ExecuteOperations(natrans, pick_kops, ExecuteOp.BlinkSelected.Ignore, null);
        }

        /// <summary>
        /// The original-place move overlay is drawn only for a plain move that did not fall. The
        /// shadow blink uses the current freehand_matrix.
        /// </summary>
        void BlinkingWhileWaitingOverlays(bool freefall)
        {
            if (!copy && !freefall)
                T_Rotate.BlinkingWhileWaitingOverlayMove(move_faces_or_edges, move_subgroups, moveMat);

            var edges_mesh = OverlayInstanced<O_InstancedEdges>(selection.instancedEdgesPrefab, moveMat);
            T_Rotate.BlinkingWhileWaitingOverlaysNew(edges_mesh, (Matrix4x4d)freehand_matrix, copy, freehand_start_position, move_faces_or_edges);

            if (groups_shadow != null)
                T_Move.BlinkingWhileWaitingOverlayGroups(move_subgroups, new List<GameObject> { groups_shadow }, n: 1, freehand_matrix);
        }

        KApplyGeometry apply_move_freehand;
        KApplyGeometry apply_copy_freehand;


        /// <summary>
        /// Prebuilds both apply operations once, with the tool prefab and the copy icon as their
        /// icons.
        /// </summary>
        protected override void InitializeTool()
        {
            var toolprefab = GetToolPrefab();
            apply_move_freehand = KApplyGeometry.Prebuild("Move freehand", toolprefab);
            apply_copy_freehand = KApplyGeometry.Prebuild("Copy freehand", copyIcon.gameObject);

            ClearHighVisGravity3();
        }

        /* Starts the freefall of the current group.  The variable groups_shadow becomes null.  The drag_ctrl
         * can be null; otherwise its velocity is given to the falling object.  If the function returns false,
         * it was not able to start.
         */
        bool StartFreefalling(Controller drag_ctrl = null)
        {
            // A child without a shared mesh aborts before any change, leaving the fall request
            // pending so the next drag frame tries again.
            Debug.Assert(groups_shadow != null);

            var vertices = new List<Vector3>();
            foreach (var mf in groups_shadow.GetComponentsInChildren<MeshFilter>())
            {
                var mesh = mf.sharedMesh;
                if (mesh == null)
                    return false;
                vertices.AddRange(mesh.vertices);
            }

            ask_for_freefall = EAskForFreefall.No;

            Mesh own_mesh;
            Rigidbody rigidbody;
            // Without vertices there is no collider or rigidbody; FreeFaller then counts a sleep
            // every update and the group settles after two.
            if (vertices.Count == 0)
            {
                own_mesh = null;
                rigidbody = null;
            }
            else
            {
                // A convex collider is built from an inflated mesh around all shadow vertices. The
                // rigidbody stays kinematic until the model colliders are ready.
                own_mesh = MeshMaker.InflatedFromSetOfPoints(vertices);

                using (groups_shadow.TemporarilyInactive())
                {
                    MeshCollider shadowmeshcollider = groups_shadow.AddComponent<MeshCollider>();
                    shadowmeshcollider.convex = true;
                    shadowmeshcollider.sharedMesh = own_mesh;

                    rigidbody = groups_shadow.AddComponent<Rigidbody>();
                    rigidbody.isKinematic = true;
                }
            }

            /* set the layer */
            groups_shadow.layer = 12;
            freefaller = groups_shadow.AddComponent<FreeFaller>();
            freefaller.own_mesh = own_mesh;
            freefaller.rigidbody1 = rigidbody;
            freefaller.t_movefreehand = this;
            var mmbounded = model.GetWorldBoundsIncludingY0();
            // The fall is cancelled this far below the model. For example, bounds with y from 0 to
            // 2 give a limit of -7.
            freefaller.y_limit = mmbounded.min.y - 3.5f * (mmbounded.max.y - mmbounded.min.y);

            // Only a dynamic request passes controller motion; otherwise the group starts at rest.
            if (drag_ctrl != null)
            {
                freefaller.initial_position = drag_ctrl.position;
                freefaller.initial_velocity = drag_ctrl.velocity;
                freefaller.initial_angular_velocity = drag_ctrl.angularVelocity;
            }

            // FreeFaller keeps the body kinematic until this check returns true.
            freefaller.colliders_update_check = GeomColliders.MakeCollidersUpdateCheck();

            // The falling object now belongs to freefaller; ShowAllGeometry destroys it through
            // that field.
            groups_shadow = null;

            ClearHighVisGravity3();
            return true;
        }

        /// <summary>
        /// Removes one component type from groups_shadow if present; groups_shadow must already be
        /// set.
        /// </summary>
        void _FFDestroy<T>() where T : Component
        {
            T component = groups_shadow.GetComponent<T>();
            if (component != null)
                component.DestroyComponent();
        }

        /// <summary>
        /// groups_shadow is set before the components are stripped because _FFDestroy reads it. The
        /// FreeFaller component itself is removed because, once it is no longer the tool's
        /// freefaller, it destroys its whole game object in FixedUpdate.
        /// </summary>
        void TransferFreefallerBackToMatrix()
        {
            /* Called when the object is no longer in freefall, either because it has stopped or
             * because it is grabbed again.
             */
            freehand_matrix = Matrix4x4.TRS(
                freefaller.transform.localPosition,
                freefaller.transform.localRotation, Vector3.one);

            groups_shadow = freefaller.gameObject;
            _FFDestroy<FreeFaller>();
            _FFDestroy<Rigidbody>();
            _FFDestroy<MeshCollider>();
            freefaller = null;
        }

        /// <summary>
        /// Picking the tool again starts in move mode with no continuation.
        /// </summary>
        public override void SwitchToToolOnController(Controller ctrl)
        {
            is_already_continuing = false;
            copy = false;
        }

        /// <summary>
        /// Fall check used while the tool is idle: exactly one selected, unlocked subgroup.
        /// </summary>
        bool CouldRunFreeFall()
        {
            if (selection.currently_selected.Count != 1)
                return false;
            var sob = selection.currently_selected[0];
            return sob.IsSubgroup(false) && !sob.IsLocked();
        }

        /// <summary>
        /// During a drag it only records the request for HandleDrag. Otherwise it defers starting a
        /// drag on the selection, via SelectVoid with the selection present, and asks for a
        /// straight fall.
        /// </summary>
        void AskForFreefallNow(Controller ctrl, bool dynamic = false)
        {
            if (CurrentlyUsingThisTool)   // i.e. on either controller
                ask_for_freefall = dynamic ? EAskForFreefall.FollowCtrlMovement : EAskForFreefall.StraightDown;
            else
                SceneLoader.OneShotEvent(() =>
                    {
                        if (CurrentlyUsingSomeTool || !CouldRunFreeFall() || !ctrl.isReady)
                            return;

                        if (StartMovement(ctrl, new Selection.SelectVoid()))
                        {
                            StartUsingTool(this, ctrl);
                            ask_for_freefall = EAskForFreefall.StraightDown;
                        }
                    });
        }

        /// <summary>
        /// The fall item is enabled from the active drag's state, or from the selection when idle.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            bool act_freef = CurrentlyUsingThisTool ? CouldFreeFall() : CouldRunFreeFall();

            return new[]
            {
                new PopupMenuItem("copy", PopupMenuItem.BulletIf(copy),
                                                    () => SwapMoveCopy(to_copy: true)),
                new PopupMenuItem("move", PopupMenuItem.BulletIf(!copy),
                                                    () => SwapMoveCopy(to_copy: false)),
                PopupMenuItem.separator,
                new PopupMenuItem("keep vertical axis", PopupMenuItem.CheckedIf(lock_z),
                                                    () => lock_z = !lock_z,
                                                    help_popup: "only rotate in a horizontal\nplane (no tilt)"),
                PopupMenuItem.separator,
                new PopupMenuItem("make group fall", "▼", PopupMenuItem.ActionIf(act_freef, () => AskForFreefallNow(ctrl)),
                                                    help_popup: "when moving or copying a group,\nuse this menu item or scroll down\nto make it fall (gives it gravity,\nbounces off the rest of the model)"),
            };
        }

        /// <summary>
        /// Physics driver placed on the falling shadow; the tool polls its sleep_count and
        /// IsTooFarDown.
        /// </summary>
        class FreeFaller : MonoBehaviour
        {
            internal Rigidbody rigidbody1;
            internal T_MoveFreehand t_movefreehand;
            internal int sleep_count;
            internal float y_limit;
            internal Vector3 initial_position = Vector3.zero;
            internal Vector3 initial_velocity = Vector3.zero;
            internal Vector3 initial_angular_velocity = Vector3.zero;
            internal Mesh own_mesh;
            internal Func<bool> colliders_update_check;

            void FixedUpdate()
            {
                // An orphaned faller, whose tool has dropped or replaced it, destroys its object.
                if (t_movefreehand == null || t_movefreehand.freefaller != this)
                    gameObject.DestroyGameObject();
                else
                {
                    Rigidbody rb = rigidbody1;
                    if (rb == null)
                        sleep_count += 1;   /* no collider: nothing to simulate */
                    else if (colliders_update_check != null)
                    {
                        // Gravity and the starting velocities are applied only once the colliders
                        // are ready; the initial values are then zeroed so they are applied once.
                        if (colliders_update_check())
                        {
                            colliders_update_check = null;
                            rb.isKinematic = false;
                            rb.useGravity = true;
                            rb.angularVelocity = initial_angular_velocity;
                            // The body's velocity at initial_position, after the angular velocity
                            // is set, is subtracted from the linear velocity.
                            if (initial_angular_velocity != Vector3.zero)
                                initial_velocity -= rb.GetPointVelocity(initial_position);
                            rb.velocity = initial_velocity;
                            rb.WakeUp();
                            initial_velocity = initial_angular_velocity = Vector3.zero;
                        }
                        // Waiting for colliders does not count as settling.
                        sleep_count = 0;
                    }
                    else
                    {
                        // Any wake-up resets the count, so only consecutive sleeping updates add
                        // up.
                        if (rb.IsSleeping())
                            sleep_count++;
                        else
                            sleep_count = 0;
                    }
                }
            }

            /// <summary>
            /// Always false without a rigidbody.
            /// </summary>
            internal bool IsTooFarDown()
            {
                return rigidbody1 != null && rigidbody1.worldCenterOfMass.y < y_limit;
            }

            /// <summary>
            /// Frees the inflated collision mesh made in StartFreefalling.
            /// </summary>
            void OnDestroy()
            {
                if (own_mesh != null)
                    own_mesh.DestroyMesh();
            }
        }
    }
}
