/*
 * Lets the user reposition a face's texture mapping in VR by dragging handles on the face plane.
 * StartPickingUVs samples the face's existing UVs around a laser-picked point to derive the
 * world-space origin and two edge vectors of one texture tile (adjust_p0, adjust_p01, adjust_p02).
 * While the starting press is held, HandleDrag keeps re-deriving these from the laser. Afterwards
 * it lets a controller grab the origin, rotate or shear handle and edit the vectors, and
 * DrawOverlayHandles previews the result each frame. ContinueDragAfterAccept sends the new mapping
 * as a KSetUV operation, and HandleCancel clears the shared state and destroys the two material
 * copies made at start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4 {
    public class T_EditUV : ToolBase {
        // This tool has different modes, but the mouse-over code (base::ToolBase) does not
        // appreciate that.  Restore simplicity by disabling the buttons :-)
        public override bool EnableMenuButton() { return false; }

        // NB: there is no way to hover without a given model RT, so "hover" is not relevant.
        protected override bool HandleHover(Controller controller) {
            throw new System.Exception("should not be used");
        }

        public Material applyMat;
        public Material editUVMat;
        public Material editingUVMat;
        public Material blackMaterial;
        public Material templateOpaqueMat;
        public Material templateTransparentMat;
        public O_Pointer pinOrigin;
        public O_Pointer pinRotate;
        public O_Pointer pinShear;
        public O_Pointer nullPtrPrefab;
        public O_Pointer editUVPointerPrefab;

        /// <summary>
        /// Null-safe, and it nulls the field, so HandleCancel can run twice without destroying a
        /// material again.
        /// </summary>
        static void _DestroyMat(ref Material mat)
        {
            if (mat != null) {
                mat.DestroyMaterial();
                mat = null;
            }
        }

        /// <summary>
        /// Order matters: the first HANDLES values are cast from loop indices in HandleDrag, and
        /// comparisons against Distort separate the grabbable handles from Initial and NotActive.
        /// </summary>
        enum Handle {
            Origin, Rotate, Shear, Distort,
            Initial,
            NotActive
        }

        const int HANDLES = 3;

        /// <summary>
        /// Initial while the picking laser still follows the press begun in StartPickingUVs;
        /// NotActive when no handle is near or after cancel.
        /// </summary>
        Handle adjust_handle = Handle.NotActive;
        FaceDefinition adjust_fdef;
        bool adjust_front_side;
        /// <summary>
        /// World-space origin of the edited texture tile and the world vectors covering one unit of
        /// u and one unit of v; GetAdjustPoint derives the other corners from these.
        /// </summary>
        Vector3d adjust_p0, adjust_p01, adjust_p02;
        /// <summary>
        /// old_* hold the mapping from the latest laser pick, used to detect edits before
        /// committing; click_* and p_minus_ctrl are frozen once a handle grab sticks.
        /// </summary>
        Vector3d p_minus_ctrl, old_p0, old_p01, old_p02, click_p01, click_p02;
        /// <summary>
        /// False when the last laser ray missed the face plane; ContinueDragAfterAccept then
        /// cancels instead of committing.
        /// </summary>
        bool adjust_valid;
        Controller adjust_ctrl;
        Material adjust_opaque_mat;
        Material adjust_transparent_mat;
        delegate void PointsAdjuster(Vector3 pick_point);
        PointsAdjuster adjust_points_callback;

        [Serializable]
        public class KSetUV : KBase {
            public string cmd = "edit_setuv";
            public int id;
            public int front;
            public double[] v_list;
        }

        /// <summary>
        /// Returns false without changing any tool state when the face side has no current texture
        /// or no active UV source; otherwise sets up the edit and returns whether the first laser
        /// ray hits the face plane.
        /// </summary>
        public bool StartPickingUVs(Controller ctrl, Ray ray1, FaceDefinition fdef, bool on_front)
        {
            using (var access = model.geometry.WaitReadAccess()) {
                var g = access.CurrentGroup();
                var source_mat = fdef.GetSourceMaterial(on_front);
                var current_tex = source_mat.CurrentTexture;
                if (current_tex == null)
                    return false;
                var source_uv = new Materials.SourceUV(fdef, on_front, g);
                if (!source_uv.Active())
                    return false;

                var nat = ExecuteOp.GetNativeGroupTransform(access);
                this.nat = nat;

                // Takes a world-space point on the face plane and rebuilds the tile from the
                // face's existing UVs; sampling happens in the native group frame, so the point
                // and the face axes go through nat.inverse first.
                adjust_points_callback = delegate(Vector3 pt0) {
                    Vector3d pt0d = nat.inverse.MultiplyPoint(pt0);
                    pt0 = pt0d;
                    Vector3d fdef_ortho_x = nat.inverse.MultiplyVector(fdef.ortho_x);
                    Vector3d fdef_ortho_y = nat.inverse.MultiplyVector(fdef.ortho_y);
                    const float eps = 0.05f;
                    Vector3 pt1 = pt0d + fdef_ortho_x * eps;
                    Vector3 pt2 = pt0d + fdef_ortho_y * eps;
                    var uv0 = (Vector2d)source_uv.GetUV(pt0);
                    // Finite differences over eps give the UV change per unit length along each
                    // face axis; det is the determinant of that 2x2 map.
                    var uv01 = ((Vector2d)source_uv.GetUV(pt1) - uv0) / eps;
                    var uv02 = ((Vector2d)source_uv.GetUV(pt2) - uv0) / eps;
                    var det = uv01.x * uv02.y - uv01.y * uv02.x;
                    // Inverts that linear map by Cramer's rule: finds t and u with uv0 + t*uv01 +
                    // u*uv02 = target_uv and returns the 3D point at that offset along the face
                    // axes.
                    Func<Vector2d, Vector3d> f = delegate(Vector2d target_uv) {
                        Vector2d y = uv0 - target_uv;
                        double t = (y.y * uv02.x - y.x * uv02.y) / det;
                        double u = (y.x * uv01.y - y.y * uv01.x) / det;
                        return pt0d + fdef_ortho_x * t + fdef_ortho_y * u;
                    };
                    // Snaps to the lower integer corner of the UV cell holding the pick, e.g. uv0
                    // = (2.3, 0.7) gives v00 = (2, 0), so p0 lands on a tile corner and p01, p02
                    // each span exactly one tile.
                    var v00 = new Vector2d(Math.Floor(uv0.x), Math.Floor(uv0.y));
                    Vector3d p0 = f.Invoke(v00);
                    Vector3d p01 = f.Invoke(v00 + new Vector2d(1, 0)) - p0;
                    Vector3d p02 = f.Invoke(v00 + new Vector2d(0, 1)) - p0;
                    // Back to world space; old_* get the same values so an unedited mapping is not
                    // committed.
                    p0 = nat.transform.MultiplyPoint(p0);
                    p01 = nat.transform.MultiplyVector(p01);
                    p02 = nat.transform.MultiplyVector(p02);
                    adjust_p0 = old_p0 = p0;
                    adjust_p01 = old_p01 = p01;
                    adjust_p02 = old_p02 = p02;
                };

                adjust_fdef = fdef;
                adjust_front_side = on_front;
                adjust_handle = Handle.Initial;
                adjust_ctrl = ctrl;
                adjust_valid = true;
                // Copies of the templates carrying the current texture; this tool owns them and
                // HandleCancel destroys them.
                adjust_opaque_mat = new Material(templateOpaqueMat);
                adjust_opaque_mat.SetTexture("_MainTex", current_tex);
                adjust_transparent_mat = new Material(templateTransparentMat);
                adjust_transparent_mat.SetTexture("_MainTex", current_tex);
            }
            return AdjustPoints(ray1) != null;
        }

        Vector3? AdjustPoints(Ray ray1)
        {
            Vector3 normal = adjust_fdef.plane.normal;
            float dist = (float)adjust_fdef.plane.distance;
            // Unity's Plane(normal, point) needs a point on the plane; normal * -distance places
            // it at the face plane's offset along its normal.
            var ctrl_plane = new Plane(normal, normal * (-dist));
            Vector3? vrpoint = LaserFinder.CtrlRayToPlane(ray1, ctrl_plane);
            adjust_valid = vrpoint != null;
            if (adjust_valid)
                adjust_points_callback(vrpoint.Value);
            return vrpoint;
        }

        /// <summary>
        /// Origin is p0, Rotate the end of p01, Shear the end of p02, Distort the opposite corner;
        /// Initial and NotActive throw.
        /// </summary>
        Vector3d GetAdjustPoint(Handle handle)
        {
            switch (handle) {
            case Handle.Origin:
                return adjust_p0;
            case Handle.Rotate:
                return adjust_p0 + adjust_p01;
            case Handle.Shear:
                return adjust_p0 + adjust_p02;
            case Handle.Distort:
                return adjust_p0 + adjust_p01 + adjust_p02;
            default:
                throw new ArgumentException();
            }
        }

        protected override void HandleDrag(Controller follow_ctrl,
                                          Controller other_ctrl=null) {

            // Teleporting with the other controller stays off for the whole edit.
            other_ctrl_can_teleport = false;
            var ctrls = other_ctrl == null ? new Controller[] { follow_ctrl }
                : new Controller[] { follow_ctrl, other_ctrl };

            if (adjust_ctrl != null && !adjust_ctrl.isReady)
                adjust_ctrl = null;         // unclick after grabbing other controller

            // Runs every frame while no press is held, so hovering alone selects the nearest
            // handle and refreshes the grab offset and click snapshots; once a press sticks,
            // adjust_ctrl stays set and these values stay frozen.
            if (adjust_ctrl == null) {
                // find closest (event for this frame or by hovering the touchpad) handle
                double dist = selection.ScaleDistance(0.05);
                // Squared because Distance2 returns squared distances.
                dist *= dist;
                int prev_handle = -1;
                var sel_ctrl = follow_ctrl;
                foreach (var any_ctrl in ctrls) {
                    Vector3d pos = GetPos(any_ctrl);
                    if (adjust_fdef.plane.AbsoluteDistanceToPoint(pos) >
                        selection.ScaleDistance(0.09))
                        continue;       // totally wrong **face**, not just for the handles
                    pos = adjust_fdef.plane.ProjectPointInside(pos);
                    // Only the first HANDLES entries (Origin, Rotate, Shear) are candidates.
                    for (int i=0; i<HANDLES; i++) {
                        double ndist = Vector3d.Distance2(
                            GetAdjustPoint((Handle)i), pos);
                        if (ndist < dist) {
                            dist = ndist;
                            prev_handle = i;
                            sel_ctrl = any_ctrl;
                        }
                    }
                }

                // transform to + click with it
                if (prev_handle >= 0) {
                    if (adjust_handle != (Handle)prev_handle) {
                        adjust_handle = (Handle)prev_handle;
                        sel_ctrl.HapticPulse(300);
                    }
                    adjust_ctrl = sel_ctrl;

                    Vector3d handle_point = GetAdjustPoint(adjust_handle);
                    // Offset kept so the handle follows the controller without jumping onto its
                    // position.
                    p_minus_ctrl = handle_point - GetPos(adjust_ctrl);

                    click_p01 = adjust_p01;
                    click_p02 = adjust_p02;
                }
                else {
                    adjust_handle = Handle.NotActive;
                }
            }

            // A hovering controller is dropped here unless its press continues; with no handle
            // near, a fresh press on either controller still takes control, with adjust_handle
            // NotActive.
            if (adjust_ctrl != null) {
                if (!StillPressingDown(adjust_ctrl))
                    adjust_ctrl = null;
            }
            else {
                if (PressDown(follow_ctrl))
                    adjust_ctrl = follow_ctrl;
                else if (other_ctrl != null && PressDown(other_ctrl))
                    adjust_ctrl = other_ctrl;
            }

            if (adjust_ctrl != null) {
                // In the Initial phase the tile follows the pressing controller's laser, showing
                // the ray and one tile, and the handle overlay is skipped.
                if (adjust_handle == Handle.Initial) {
                    Vector3? vrpoint = AdjustPoints(LaserFinder.CtrlRay(adjust_ctrl));
                    if (vrpoint != null) {
                        OverlayEdge(GetPos(adjust_ctrl), vrpoint.Value, applyMat, 0, false, false);
                    }
                    DrawOverlayUVRectangle(0, 1, editUVMat);
                    return;
                }
                else {
                    Vector3d handle_point = p_minus_ctrl + GetPos(adjust_ctrl);
                    handle_point = adjust_fdef.plane.ProjectPointInside(handle_point);
                    // try to refine it with AutoAdjust() without imposing a
                    // specific origin: AutoAdjust() will pull us to any nearby
                    // geometry alignment.  This would make it impossible to
                    // e.g. scale a face to an existing edge size, which particularly
                    // makes it impossible to extend the face by ending a textured
                    // part at the size of an existing rectangle.
                    const int R = 80;
                    var hit = FindClosest(adjust_ctrl, R, handle_point);
                    var opt = new AdjustOpt {
                        follow_ctrl = adjust_ctrl,
                    };
                    try {
                        ToolBase.AutoAdjust(ref hit, opt, null, adjust_fdef.plane);
                        hit.FlashSnatchIcon(false);
                        handle_point = hit.GetPoint();
                    }
                    catch (AffineSpace.EmptyIntersection) { }
                    handle_point = adjust_fdef.plane.ProjectPointInside(handle_point);
                    switch (adjust_handle) {
                    case Handle.Origin:
                        // Moving the origin translates the whole tile; p01 and p02 keep their
                        // values.
                        adjust_p0 = handle_point;
                        break;
                    case Handle.Rotate:
                        // Sets p01 to reach the handle, then turns and scales click_p02 by the
                        // same rotation and length ratio so the tile keeps its angle and aspect;
                        // e.g. p01 doubled and turned 90° doubles and turns p02 alike. Skipped
                        // when click_p01 is near zero.
                        adjust_p01 = handle_point - adjust_p0;
                        double old_mag = click_p01.magnitude;
                        if (old_mag > EPSILON) {
                            var new_mag = adjust_p01.magnitude;
                            var rot = Quaterniond.FromToRotation(click_p01, adjust_p01);
                            adjust_p02 = rot * click_p02 * (new_mag / old_mag);
                        }
                        break;
                    case Handle.Shear:
                        // Only the v edge moves, so the tile becomes a parallelogram.
                        adjust_p02 = handle_point - adjust_p0;
                        break;
                    case Handle.Distort:
                        break;
                    }
                }
            }

            DrawOverlayHandles();
            CustomHint(follow_ctrl, null);
            if (other_ctrl != null)
                CustomHint(other_ctrl, null);
            // Initial or NotActive: no handle is selected, so a plain pointer is shown at the
            // controller.
            if (adjust_handle > Handle.Distort)
                OverlayPointer(GetPos(follow_ctrl), GetRot(follow_ctrl), nullPtrPrefab);
        }

        void DrawOverlayHandles()
        {
            // FindFirstValidNormalVector from the server is normal *outwards*, but our
            // layout options (bump and _apply_blend_xxx) refl normal *inwards*
            Vector3 normal = adjust_fdef.plane.normal;
            if (adjust_front_side)
                normal = -normal;
            // Origin and Rotate pins point up perpendicular to p01 within the face; the Shear pin
            // points along p02.
            Quaternion ox_runit = Quaternion.LookRotation(normal,
                                                           Vector3.Cross(normal, adjust_p01));
            Quaternion oy_runit = Quaternion.LookRotation(normal, adjust_p02);

            OverlayUVHandle(Handle.Origin, ox_runit, pinOrigin);
            OverlayUVHandle(Handle.Rotate, ox_runit, pinRotate);
            OverlayUVHandle(Handle.Shear, oy_runit, pinShear);
            DrawOverlayUVRectangle(0, 1, editUVMat);

            // Move the texture
            Vector3d n = adjust_fdef.plane.normal;
            // Columns p01, p02, n map tile coordinates to world offsets; the inverse maps back to
            // (u, v, depth). The translation column M⁻¹(-p0) makes a world point p give M⁻¹(p -
            // p0), so p0 is UV (0,0) and p0 + p01 is (1,0); w = 1 keeps it affine.
            Matrix4x4 worldtolocal = Matrix4x4.identity;
            worldtolocal.SetColumn(0, (Vector3)adjust_p01);
            worldtolocal.SetColumn(1, (Vector3)adjust_p02);
            worldtolocal.SetColumn(2, (Vector3)n);
            worldtolocal = worldtolocal.inverse;
            Vector4 p_w = worldtolocal.MultiplyVector(-(Vector3)adjust_p0);
            p_w.w = 1;
            worldtolocal.SetColumn(3, p_w);
            OverlayFace(adjust_fdef, adjust_opaque_mat, tex_uv: worldtolocal);

            OverlayGeneralPolygon(adjust_fdef, blackMaterial, thickness : THICK_LINE);

            // Wide repeating grid of the texture around the face, drawn with the transparent copy.
            DrawOverlayUVRectangle(-9, 10, null);
        }

        /// <summary>
        /// Draws the parallelogram p0 + m*p01 + n*p02 for m, n from mmin to mmax with UVs equal to
        /// m, n, so the texture repeats mmax - mmin times per axis: once for 0..1, 19 times for
        /// -9..10. A null material selects the transparent copy.
        /// </summary>
        void DrawOverlayUVRectangle(int mmin = -9, int mmax = 10, Material rect_mat = null) {
            if (rect_mat == null) rect_mat = adjust_transparent_mat;
            OverlayUVRectangle(
                    adjust_p0 + mmin * adjust_p01 + mmin * adjust_p02,
                    new Vector2(mmin, mmin),
                    adjust_p0 + mmax * adjust_p01 + mmin * adjust_p02,
                    new Vector2(mmax, mmin),
                    adjust_p0 + mmax * adjust_p01 + mmax * adjust_p02,
                    new Vector2(mmax, mmax),
                    adjust_p0 + mmin * adjust_p01 + mmax * adjust_p02,
                    new Vector2(mmin, mmax), rect_mat);
        }

        void OverlayUVHandle(Handle handle, Quaternion rot, O_Pointer prefab)
        {
            var go = OverlayPointer(GetAdjustPoint(handle), rot, prefab);
            // toggle grey or black (default)
            var grey = adjust_handle != handle;
            go.gameObject.SetGrayedOutMaterials(grey);
        }

        protected override bool DragClickBothControllers()
        {
            return true;
        }

        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return true;
        }

        protected override bool ContinueDragAfterAccept(Controller follow_ctrl,
                                                       Controller other_ctrl=null) {
            // Accepting with the laser off the face plane abandons the edit.
            if (!adjust_valid) {
                HandleCancel();
                return false;
            }
            else if (adjust_handle < Handle.Distort || adjust_handle == Handle.Initial) {
                DrawOverlayHandles();
                return true;
            }
            else {
                int entity_id = adjust_fdef.entity_id;
                // Commits only when some vector differs from the last laser pick and the face has
                // a nonzero entity id; otherwise the tool just ends.
                if ((adjust_p0 != old_p0 || adjust_p01 != old_p01 || adjust_p02 != old_p02)
                   && entity_id != 0) {
                    // show the new UV mapping while sending the operation
                    OverlayFace(adjust_fdef, editingUVMat);
                    NativeTransform nat = this.nat;
                    Vector3d uu = adjust_p01;
                    Vector3d vv = adjust_p02;
                    Vector3d o = adjust_p0;
                    // The operation carries three points rather than vectors: origin, u end and v
                    // end, converted to native coordinates.
                    List<Vector3d> pts = new List<Vector3d> { o, o+uu, o+vv };
                    double[] v_list = nat.Point3a(pts);
                    List<KBase> ops = new List<KBase>();
                    ops.Add(new KSetUV {
                        id = entity_id,
                        front = adjust_front_side ? 1 : 0,
                        v_list = v_list,
                    });
                    // Sent in one batch with the bucket tool's texture position operation.
                    ops.Add(FindTool<T_Bucket>().apply_texture_position);
                    ExecuteOp.ExecuteOperations(nat, ops);
                }
                HandleCancel();
                return false;
            }
        }

        /// <summary>
        /// Clears all edit state; material destruction is null-safe, so repeated calls are
        /// harmless.
        /// </summary>
        protected override void HandleCancel() {
            adjust_points_callback = null;
            adjust_fdef = null;
            adjust_handle = Handle.NotActive;
            adjust_ctrl = null;
            adjust_valid = false;
            nat = null;
            _DestroyMat(ref adjust_opaque_mat);
            _DestroyMat(ref adjust_transparent_mat);
        }

        /// <summary>
        /// Native group transform captured in StartPickingUVs; the pick callback and the commit use
        /// it, and cancel clears it.
        /// </summary>
        NativeTransform nat;
    }
}
