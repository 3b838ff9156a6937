/*
 * Lets the user move and turn the model by hand, then keeps it locked at that pose in space. A
 * static coroutine pulls the model back to the saved pose for as long as the lock is on. The tool
 * is a small state machine: each Accept moves it from PlaceAnchor to Translate to PrepareRotation
 * to Rotate. HandleDrag runs the drag step of the current mode, and the last Accept or any Cancel
 * after PlaceAnchor ends in FinalizeFixedPosition. That method stores position, rotation and scale
 * in the static saved_fixed_position, sometimes with an OVRSpatialAnchor, and restarts the restore
 * coroutine.
 */
using System.Collections;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4 {
    
    public class T_FixingModel : ToolBase {
        
        public O_Pointer moveArrowsPointer;
        public O_Pointer rotateCenterPointer;
        public O_Pointer rotatePointer;
        public Material lineMat;

        /// <summary>
        /// Saved pose. Once subtransform exists, its world pose replaces pos and rot, so the model
        /// follows the spatial anchor; scale is one uniform factor read from localScale.y.
        /// </summary>
        class FixedPosition
        {
            public Vector3 pos;
            public Quaternion rot;
            public float scale;
            public OVRSpatialAnchor anchor;
            public Transform subtransform;
        }
        
        enum Mode { PlaceAnchor, Translate, PrepareRotation, Rotate };
        Mode mode;
        /// <summary>
        /// Both anchor positions are in model-local coordinates: OnGround and TransformPoint
        /// convert them to world space.
        /// </summary>
        Vector3d anchor_position;
        Vector3d rotation_anchor_position;
        /// <summary>
        /// Set on the Accept that enters Translate or Rotate, and read back by HandleCancel to undo
        /// that step.
        /// </summary>
        Vector3 restore_modeltr_position;
        Quaternion restore_modeltr_rotation;
        /// <summary>
        /// The lock flag as it was before the first Accept forced it to true; a cancel during
        /// Translate puts it back.
        /// </summary>
        bool restore_fixed_model_position;
        /// <summary>
        /// Latches to true once the controller is at least DistanceVertexMin from the anchor, so
        /// small jitter just after placing the anchor does not shift the model.
        /// </summary>
        bool moved_far_away;
        bool rotation_anchored;
        /// <summary>
        /// World position of the anchor when Rotate begins; DragRotate shifts the model
        /// horizontally so the anchor stays at this spot.
        /// </summary>
        Vector3 modeltr_anchor_position;

        /// <summary>
        /// Static, so the saved pose outlives any tool instance and can be read by the static
        /// restore coroutine.
        /// </summary>
        static FixedPosition saved_fixed_position;

        public static bool HasSavedFixedPosition => saved_fixed_position != null;

        /// <summary>
        /// Every 0.207 seconds, re-applies the saved pose while the lock is on. The loop ends by
        /// itself as soon as the lock is off or nothing is saved.
        /// </summary>
        static IEnumerator _CoRestoreModelPosition()
        {
            bool SamePosition(Vector3 v, Vector3 w)
            {
                // A squared distance under 1e-08 means the positions are within 1e-4 of each
                // other.
                return (w - v).sqrMagnitude < 1e-08f;
            }

            bool SameRotation(Quaternion q, Quaternion r)
            {
                var diff = Quaternion.Inverse(q) * r;
                // The dot product with identity is the w of the difference. Taking its absolute
                // value treats q and -q as the same rotation, and 0.999 allows about 5 degrees of
                // difference.
                return Mathf.Abs(Quaternion.Dot(diff, Quaternion.identity)) > 0.999f;
            }

            while (model.fixed_model_position && saved_fixed_position != null)
            {
                var sfp = saved_fixed_position;
                
                var pos = sfp.pos;
                var rot = sfp.rot;
                var scale = sfp.scale;
                // A subtransform exists only after the anchor was localized, and its world pose
                // tracks the anchor from then on.
                if (sfp.subtransform != null)
                {
                    pos = sfp.subtransform.position;
                    rot = sfp.subtransform.rotation;
                }
                else if (sfp.anchor != null)
                {
                    var anc = sfp.anchor;
                    // Until the anchor is both created and localized, the pose saved at finalize
                    // time is used as it is. Once it is ready, a child object is placed at that
                    // pose, and later passes read the pose from that child.
                    if (anc && anc.Created && anc.Localized)
                    {
                        // for some reason this doesn't work with the requested pos and rot directly; needs an extra local coordinate system
                        sfp.subtransform = new GameObject().transform;
                        sfp.subtransform.parent = anc.transform;
                        sfp.subtransform.SetPositionAndRotation(pos, rot);
                    }
                }

                // Writes only when position, rotation or scale really differ, so an unchanged
                // model does not trigger change notifications and shadow updates on every pass.
                if (!(SamePosition(model.transform.position, pos) && SameRotation(model.transform.rotation, rot)) ||
                    !(Mathf.Abs(model.transform.localScale.y - scale) < 0.0001f))
                {
                    model.transform.localScale = new Vector3(scale, scale, scale);
                    model.transform.SetPositionAndRotation(pos, rot);
                    ChangedTopLevelScalePositionRotation();
                    model.SetShadowInfo();
                }

                yield return new WaitForSeconds(0.207f);
            }
        }

        /// <summary>
        /// At most one restore loop runs, because RestartMPCoroutine stops the previous one before
        /// starting a new one.
        /// </summary>
        static Coroutine co_restore_model_position;
        
        static void StopMPCoroutine()
        {
            if (co_restore_model_position != null)
                SceneLoader.StopCustomCoroutine(co_restore_model_position);
            co_restore_model_position = null;
        }
        
        static void RestartMPCoroutine()
        {
            StopMPCoroutine();
            co_restore_model_position = SceneLoader.StartCustomCoroutine(_CoRestoreModelPosition());
        }
        

        /// <summary>
        /// Reuses an instance already in the scene, and creates one from the prefab only if none
        /// exists.
        /// </summary>
        static T_FixingModel FindThisTool(T_FixingModel prefab)
        {
            var ftool = FindObjectOfType<T_FixingModel>();
            if (ftool == null)
                ftool = Instantiate(prefab);
            return ftool;
        }

        public static void PositionModelInSpace(BaroqueUI.Controller ctrl, T_FixingModel fixingModelPrefab)
        {
            /* Starts the rotation/translation tool. See StartFixingModel().
             */
            var ftool = FindThisTool(fixingModelPrefab);
            ftool.StartFixingModel(ctrl);
        }
        
        public static void ToggleLockToChosenPosition()
        {
            /* This can be done anytime when the tool is not active; either lock the model at its current
             * position/rotation/size, or unlock it.
             */
            model.fixed_model_position = !model.fixed_model_position;
            // Locking starts the restore loop, but the loop exits at once unless a saved pose
            // exists.
            if (model.fixed_model_position)
                RestartMPCoroutine();
            else
                StopMPCoroutine();
            SceneLoader.OneShotEvent(Dialog.SettingsScenes.ChangedFixedModel);
        }

        public override (bool, bool) EditToolMode() => (false, false);

        void StartFixingModel(BaroqueUI.Controller ctrl)
        {
            /* First test if we're tilted; if yes, we untilt ourselves.  Then start the FixingModel tool.
             */
            if (!ScalerRotater.ModelIsStraightUp())
                ScalerRotater.TiltOrUntiltModel(ctrl);
            
            // Every session begins by choosing the anchor point, and nothing is changed until the
            // first Accept.
            mode = Mode.PlaceAnchor;
            anchor_position = GetPos(ctrl); // initial value; unused
            StartUsingTool(this, ctrl, false);
            // Makes the referential object visible for the whole session.
            model.TeleportOutOfWarehouseNow();
            
            model.referentialObject.SetActive(true);
        }
        
        protected override bool HandleHover(BaroqueUI.Controller controller)
        {
            throw new System.Exception("should not be used");
        }

        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            // Clears the overlay selection colour before the current mode draws its own overlays.
            overlay_selection_color = Color.clear;
            switch (mode)
            {
                case Mode.PlaceAnchor: DragPlaceAnchor(follow_ctrl); break;
                case Mode.Translate: DragTranslate(follow_ctrl); break;
                case Mode.PrepareRotation: DragPrepareRotation(follow_ctrl, other_ctrl); break;
                case Mode.Rotate: DragRotate(follow_ctrl); break;
            }
        }

        /// <summary>
        /// Projects a local point straight down to world height 0. Example: a point at world y=1.2
        /// gets the local equivalent of (0,-1.2,0) added, which lands it on the floor.
        /// </summary>
        Vector3d OnGround(Vector3d pos)
        {
            var world = model.transform.TransformPoint(pos);
            Vector3d v = model.transform.InverseTransformVector(new Vector3(0, -world.y, 0));
            return pos + v;
        }

        /// <summary>
        /// Draws a small sphere at the point, a line down to the floor and a sphere there, and
        /// returns the floor point so callers can join floor points.
        /// </summary>
        Vector3d OverlayVerticalLine(Vector3d pos)
        {
            var on_ground = OnGround(pos);
            OverlayPointer(pos, Quaternion.identity, selection.verySmallSpherePrefab, O_Pointer.EMirror.None);
            OverlayEdge(pos, on_ground, lineMat, HALFTHICK_LINE);
            OverlayPointer(on_ground, Quaternion.identity, selection.verySmallSpherePrefab, O_Pointer.EMirror.None);
            return on_ground;
        }
        
        void DragPlaceAnchor(BaroqueUI.Controller follow_ctrl)
        {
            var closest = FindClosest(follow_ctrl, 176);
            CustomHintSticky(follow_ctrl, closest, "place anchor to move");
            // The anchor follows the snapped hover point until Accept fixes it.
            anchor_position = closest.GetPoint();

            var on_ground = OverlayVerticalLine(anchor_position);
            // The move-arrows pointer sits three quarters of the way from the floor up to the
            // anchor.
            OverlayPointer(Vector3d.LerpUnclamped(on_ground, anchor_position, 0.75),
                Quaternion.identity, moveArrowsPointer, -0.04f);
        }

        void DragTranslate(BaroqueUI.Controller follow_ctrl)
        {
            var pos = GetPos(follow_ctrl);
            // anchor_position stays fixed in model coordinates while the model moves. So each
            // frame, delta is the gap that is still left between the controller and the anchor,
            // and the anchor catches up with the controller.
            var delta = pos - anchor_position;
            if (!moved_far_away)
                moved_far_away = delta.magnitude >= selection.DistanceVertexMin();

            if (moved_far_away)
            {
                // TransformVector turns the local gap into a world vector, and dropping y keeps
                // the model's height fixed.
                var local_delta = model.transform.TransformVector(delta);
                local_delta.y = 0;   // ignore vertical motion
                model.transform.position += local_delta;
                ChangedTopLevelScalePositionRotation(more_changes_coming: true);
            }
            OverlayVerticalLine(anchor_position);
        }

        void DragPrepareRotation(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl)
        {
            var closest = FindClosest(follow_ctrl, 176);
            // Registering anchor_position as an input point lets AutoAdjust snap the rotation
            // anchor in relation to the translation anchor.
            AddOtherInputPoints(other_ctrl);
            var aopt = new AdjustOpt { follow_ctrl = follow_ctrl };
            var iopt = new InputPoint(selection);
            iopt.SetPosition(anchor_position);
            AutoAdjust(ref closest, aopt, iopt);
            CustomHintSticky(follow_ctrl, closest, "place anchor for rotation");
            rotation_anchor_position = closest.GetPoint();

            // The point on the vertical line through the anchor, at the rotation anchor's height;
            // the distance from it to the rotation anchor is the horizontal lever arm.
            var other_end = new Vector3d(anchor_position.x, rotation_anchor_position.y, anchor_position.z);
            var on_ground = OverlayVerticalLine(anchor_position);
            OverlayEdge(anchor_position, other_end, lineMat, THICK_LINE);
            // The rotation needs a horizontal direction. It is enabled only when the lever arm is
            // at least DistanceFaceMin, because a point close to the vertical line gives no usable
            // direction.
            rotation_anchored = Vector3d.Distance(other_end, rotation_anchor_position) >=
                                selection.DistanceFaceMin();

            if (!rotation_anchored)
            {
                OverlayPointer(anchor_position, Quaternion.identity, rotateCenterPointer);
            }
            else
            {
                var rotation_vector = other_end - rotation_anchor_position;
                // Points the rotate pointer from the rotation anchor back toward the vertical
                // line, with local up kept as up.
                var rotation = Quaternion.LookRotation(rotation_vector, Vector3.up);
                
                OverlayPointer(rotation_anchor_position, rotation, rotatePointer);
                OverlayEdge(other_end, rotation_anchor_position, lineMat, THICK_LINE);
                var other_line_ground = OverlayVerticalLine(rotation_anchor_position);

                OverlayEdge(other_line_ground, on_ground, lineMat, 0);
            }
        }

        void DragRotate(BaroqueUI.Controller follow_ctrl)
        {
            var pos = GetPos(follow_ctrl);
            // Putting both anchors at the controller height makes both LookRotation directions
            // horizontal, so the rotation computed below is only around the vertical.
            anchor_position.y = pos.y;
            rotation_anchor_position.y = pos.y;
            var new_rot = Quaternion.LookRotation(pos - anchor_position, Vector3.up);
            var init_rot = Quaternion.LookRotation(rotation_anchor_position - anchor_position, Vector3.up);
            // Rotation that turns the direction to the initial rotation anchor into the direction
            // to the controller; it is applied on top of the model's current rotation.
            var rot = new_rot * Quaternion.Inverse(init_rot);
            model.transform.rotation = rot * model.transform.rotation;
            
            // Moves the model back horizontally so the turning anchor stays at the world spot
            // recorded when Rotate began.
            var delta = modeltr_anchor_position - model.transform.TransformPoint(anchor_position);
            delta.y = 0;   // ignore vertical motion
            model.transform.position += delta;
            ChangedTopLevelScalePositionRotation(more_changes_coming: true);

            var on_ground = OverlayVerticalLine(anchor_position);
            OverlayEdge(anchor_position, rotation_anchor_position, lineMat, 0);
            
            var other_line_ground = OverlayVerticalLine(rotation_anchor_position);
            OverlayEdge(other_line_ground, on_ground, lineMat, 0);
        }

        protected override bool ContinueDragAfterAccept(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            // Stays null unless Rotate completes, so only a finished rotation creates a spatial
            // anchor.
            Vector3d? local_anchor_pos = null;
            switch (mode)
            {
                case Mode.PlaceAnchor:
                    restore_fixed_model_position = model.fixed_model_position;
                    // Forces the lock on and stops the restore loop, so the loop cannot pull the
                    // model back while it is being moved.
                    model.fixed_model_position = true;
                    StopMPCoroutine();
                    restore_modeltr_position = model.transform.position;
                    mode = Mode.Translate;
                    moved_far_away = false;
                    return true;

                case Mode.Translate:
                    mode = Mode.PrepareRotation;
                    rotation_anchored = false;
                    return true;

                case Mode.PrepareRotation:
                    // Without a valid rotation anchor, this Accept ends the tool with the
                    // translation only, and no spatial anchor is made.
                    if (rotation_anchored) {
                        restore_modeltr_position = model.transform.position;
                        restore_modeltr_rotation = model.transform.rotation;
                        modeltr_anchor_position = model.transform.TransformPoint(anchor_position);
                        mode = Mode.Rotate;
                        return true;
                    }
                    break;

                case Mode.Rotate:
                    // The spatial anchor is placed midway between the two anchor points.
                    local_anchor_pos = (anchor_position + rotation_anchor_position) * 0.5;
                    break;
            }
            FinalizeFixedPosition(local_anchor_pos);
            // Returning false ends the drag and the tool session.
            return false;
        }

        static void FinalizeFixedPosition(Vector3d? local_anchor_pos, bool keep_save=false)
        {
            /* The end of the usage of the tool, either by pressing Accept or Cancel.  In some
             * rare cases, we continue using the Accept/Cancel handling until pressing again,
             * but keep_save=true to preserve the previously computed saved_fixed_position.
             */
            if (!keep_save) {
                // Destroys the old anchor's GameObject before the saved pose is replaced, so only
                // one spatial anchor belongs to the saved pose.
                if (saved_fixed_position?.anchor != null)
                    saved_fixed_position.anchor.gameObject.DestroyGameObject();
                saved_fixed_position = null;
                // A pose is saved only when the lock is on; otherwise saved_fixed_position stays
                // null.
                if (model.fixed_model_position) {
                    saved_fixed_position = new FixedPosition {
                        pos = model.transform.position,
                        rot = model.transform.rotation,
                        scale = model.transform.localScale.y,
                    };
                    var ovrmgr = Baroque.GetCameraRigTransform().GetComponent<OVRManager>();
                    // A spatial anchor is created only if an anchor position was given and the
                    // camera rig carries an OVRManager.
                    if (local_anchor_pos.HasValue && ovrmgr) {
                        var anc_go = new GameObject();
                        anc_go.transform.position = model.transform.TransformPoint(local_anchor_pos.Value);
                        saved_fixed_position.anchor = anc_go.AddComponent<OVRSpatialAnchor>();
                    }
                }
            }
            // The loop restarts with whichever pose is saved now, whether new or kept.
            if (saved_fixed_position != null)
                RestartMPCoroutine();
            ChangedTopLevelScalePositionRotation();
            model.SetShadowInfo();
            SceneLoader.OneShotEvent(Dialog.SettingsScenes.ChangedFixedModel);
        }

        protected override void HandleCancel()
        {
            Vector3d? local_anchor_pos = null;
            switch (mode)
            {
                case Mode.PlaceAnchor:
                    // Nothing was changed yet
                    return;

                case Mode.Translate:
                    // Only the translation was performed
                    model.fixed_model_position = restore_fixed_model_position;
                    model.transform.position = restore_modeltr_position;
                    break;

                case Mode.PrepareRotation:
                    // Translation + we were starting to set a point of rotation
                    local_anchor_pos = anchor_position;
                    break;

                // Puts back the pose from before the rotation, which still includes the accepted
                // translation.
                case Mode.Rotate:
                    model.transform.SetPositionAndRotation(restore_modeltr_position, restore_modeltr_rotation);
                    local_anchor_pos = anchor_position;
                    break;
            }
            // With no anchor position, as after cancelling Translate, keep_save keeps the earlier
            // saved pose and its anchor, and the restore loop restarts with them.
            FinalizeFixedPosition(local_anchor_pos, keep_save: !local_anchor_pos.HasValue);
        }
    }
}
