/*
 * Decides when the shadow map of a child ShadowVSM is rebuilt, fully or incrementally, and with
 * which model pose. GetShadowParameters snapshots where a fixed world point, the sun rotation and
 * the scale sit in model space, and MovedFar compares the current pose against that snapshot.
 * Callers raise a pending Recompute level, and UpdateShadows, called repeatedly with the sketch,
 * consumes it: a full rebuild runs at once, while an incremental pass advances an enumerator by
 * one step per call.
 */
using System.Collections;
using UnityEngine;

namespace VRSketch4 {

    public class VSM_VRSketch : MonoBehaviour {

        static readonly Vector3 ORIGIN = new Vector3(0, 1.5f, 0);
        Vector3 model_center = Vector3.zero;
        Quaternion model_orientation = Quaternion.identity;
        float model_scale = 1.0f;
        ShadowVSM shadowvsm;

        /// <summary>
        /// RecomputeIncremental only raises No or Incr to IncrInvalid, so a pending Full is never
        /// downgraded; IncrInvalid marks a running pass as out of date so that another pass follows
        /// it.
        /// </summary>
        enum Recompute {
            No, Incr, IncrInvalid, Full     // values count as priority: the maximum value is taken
        }
        Recompute recompute;

        /// <summary>
        /// Stores ORIGIN in model coordinates, the sun rotation relative to the model and the
        /// inverse of the model's y scale; MovedFar maps these back through the current transform.
        /// </summary>
        void CaptureModelCoordinates()
        {
            var model_tr = SceneLoader.Get<Model>().transform;
            var light_tr = SceneLoader.Get<Model>().sun_light_transform;
            model_center = model_tr.InverseTransformPoint(ORIGIN);
            model_orientation = Quaternion.Inverse(model_tr.rotation) * light_tr.rotation;
            model_scale = 1.0f / model_tr.localScale.y;
        }

        bool MovedFar()
        {
            var model_tr = SceneLoader.Get<Model>().transform;
            var light_tr = SceneLoader.Get<Model>().sun_light_transform;
            Vector3 my_pos = model_tr.TransformPoint(model_center);
            Quaternion my_rot = model_tr.rotation * model_orientation;
            float my_scale = model_tr.localScale.y * model_scale;

            // Example: captured at scale 1 and later scaled to 2, my_scale is 2, above 1.5, so a
            // recompute is due; a sun rotation drift of 4 degrees also triggers one.
            if (Vector3.Distance(my_pos, ORIGIN) > 1.5f ||   // > half the OOB size ('radius' of the cube)
                my_scale > 1.5f ||      // not too big nor << smaller
                my_scale < 2.0f / 3 ||
                Quaternion.Angle(my_rot, light_tr.rotation) > 3.5f)     // to a maximum rotation
                {
                return true;
            }
            return false;
        }

        void Start()
        {
            shadowvsm = GetComponentInChildren<ShadowVSM>();
        }


        IEnumerator _recomputer;

        bool ShadowsAreEnabled =>
            Dialog.SettingsRendering.ShadowsPercentageSetting > 0;

        void EnableShadows()
        {
            HugeSketch.SetGlobalShadows((float)Dialog.SettingsRendering.ShadowsPercentageSetting / 100);
        }

        void DisableShadows()
        {
            HugeSketch.SetGlobalShadows(0);
            shadowvsm.DestroyInternals();
        }

        public void UpdateShadows(HugeSketch huge_sketch)
        {
            // With shadows disabled, they are torn down on every call, even when nothing is
            // pending.
            if (!ShadowsAreEnabled)
            {
                DisableShadows();
                return;
            }
            switch (recompute) {
            case Recompute.No:
                // do nothing
                break;
            case Recompute.Full:
                recompute = Recompute.No;
                {
                    var shadow_params = GetShadowParameters(huge_sketch);
                    bool success = shadowvsm.UpdateShadowsFull(shadow_params);
                    if (success)
                        EnableShadows();
                    else
                        DisableShadows();
                }
                break;
            case Recompute.Incr:
            case Recompute.IncrInvalid:
                // Caution not to use coroutines here.  Thesee are scene-local, and
                // somewhere in the CloseScene() chain it ends up calling
                // MonoBehaviour.StopAllCoroutines(), effectively crippling the whole system.
                if (_recomputer == null)
                {
                    // Starting a pass sets Incr; a RecomputeIncremental call while it runs raises
                    // it back to IncrInvalid.
                    recompute = Recompute.Incr;
                    var shadow_params = GetShadowParameters(huge_sketch);
                    _recomputer = shadowvsm.UpdateShadowsIncrementalCascade(shadow_params);
                }
                // When the pass ends, shadows are enabled and the level drops to No only if no new
                // request arrived; otherwise the next call starts a fresh pass.
                if (!_recomputer.MoveNext())
                {
                    _recomputer = null;
                    EnableShadows();
                    if (recompute == Recompute.Incr)
                        recompute = Recompute.No;
                }
                break;
            }
        }

        public void RecomputeFull()
        {
            recompute = Recompute.Full;
        }

        public void RecomputeIncremental()
        {
            if (recompute == Recompute.No || recompute == Recompute.Incr)
                recompute = Recompute.IncrInvalid;
        }

        public void RecomputeIncrementalIfFar()
        {
            if (MovedFar())
                RecomputeIncremental();
        }

        ShadowVSM.ShadowParameters GetShadowParameters(HugeSketch huge_sketch)
        {
            var buf = huge_sketch.BuildShadowCommandBuffer();

            // Capturing here ties MovedFar's reference pose to the pose the shadows were last
            // computed for.
            CaptureModelCoordinates();

            return new ShadowVSM.ShadowParameters() {
                position = model_center,
                rotation = model_orientation,
                scale = model_scale,
                depthCommandBuffer = buf,
            };
        }
    }
}
