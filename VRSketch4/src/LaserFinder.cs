using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// The laser of a controller: a ray along the controller's forward direction, traced against
    /// the faces of the model. Rays and distances are in model coordinates. A face of the current
    /// group gives a SelectOnFace, a face of another group a SelectGroup around it.
    /// </summary>
    public static class LaserFinder
    {
        /// <summary>Length of the laser when it hits nothing, in world metres.</summary>
        const float MISS_LENGTH = 15f;

        class Traced
        {
            internal int frame = -1;
            internal Ray ray;
            internal float distance;
            internal Selection.Select closest;
            internal bool hit;
        }

        /// <summary>
        /// The result of each controller's trace, reused within its frame.
        /// </summary>
        static Traced[] traced;

        public static void ClearCache()
        {
            traced = null;
        }

        public static Vector3 RayDirection(BaroqueUI.Controller ctrl)
        {
            return ctrl.forward;
        }

        public static Ray CtrlRay(BaroqueUI.Controller ctrl)
        {
            var model = SceneLoader.Get<Model>();
            return new Ray((Vector3)ToolBase.GetPos(ctrl), model.transform.InverseTransformDirection(RayDirection(ctrl)));
        }

        /// <summary>
        /// Where the ray meets the plane in front of it, or null.
        /// </summary>
        public static Vector3? CtrlRayToPlane(Ray ray, Plane plane)
        {
            float enter;
            if (!plane.Raycast(ray, out enter))
                return null;
            return ray.GetPoint(enter);
        }

        /// <summary>
        /// True if the laser of 'ctrl' hits a face: 'closest' is then what it hits and 'distance'
        /// how far along 'ray'. Otherwise 'closest' is null and 'distance' the laser's length.
        /// </summary>
        public static bool RayTrace(BaroqueUI.Controller ctrl, out Ray ray, out float distance,
                                    out Selection.Select closest)
        {
            ToolBase.called_laserfinder_raytrace = true;
            var t = ctrl.GetAdditionalData(ref traced);
            if (t.frame != Time.frameCount)
            {
                t.frame = Time.frameCount;
                t.ray = CtrlRay(ctrl);
                t.hit = Trace(t.ray, out t.distance, out t.closest);
                if (!t.hit)
                {
                    var model = SceneLoader.Get<Model>();
                    t.distance = model.transform.InverseTransformVector(RayDirection(ctrl) * MISS_LENGTH).magnitude;
                }
            }
            ray = t.ray;
            distance = t.distance;
            closest = t.closest;
            return t.hit;
        }

        static bool Trace(Ray ray, out float distance, out Selection.Select closest)
        {
            distance = float.PositiveInfinity;
            closest = null;
            var selection = SceneLoader.Get<Selection>();
            var geometry = selection.geometry;
            if (geometry == null || !geometry.TryBVHAccess(out var bvh))
                return false;

            FaceGeometry best = null;
            float best_t = float.PositiveInfinity;
            using (bvh)
            {
                bvh.LocateSelect(node =>
                {
                    if (node is FaceGeometry fgeom)
                    {
                        if (fgeom.IsHidden)
                            return false;
                        var plane = fgeom.GetLocalPlane();
                        float dn = Vector3.Dot((Vector3)plane.normal, ray.direction);
                        if (Mathf.Abs(dn) < 1e-7f)
                            return false;
                        float t = -((float)plane.SignedDistanceToPoint(ray.origin)) / dn;
                        if (t > 0 && t < best_t && fgeom.PointInsideFace(ray.GetPoint(t)))
                        {
                            best_t = t;
                            best = fgeom;
                        }
                        return false;
                    }
                    if (node is AbstractGeometry)
                        return false;
                    return HitsBox(ray, node.bbox, best_t);
                });
                if (best == null)
                    return false;

                var group = best.group_geom;
                var local = group.inverse_original.MultiplyPoint((Vector3d)ray.GetPoint(best_t));
                var on_face = selection.TurnToSelection(best, local);
                closest = group.is_active_self ? on_face : (Selection.Select)selection.TryTurnToSelection(group, on_face);
            }
            distance = best_t;
            return closest != null;
        }

        /// <summary>
        /// Slab test: the ray enters the box before 'max_t'.
        /// </summary>
        static bool HitsBox(Ray ray, BVH.BBox box, float max_t)
        {
            float tmin = 0, tmax = max_t;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i];
                if (Mathf.Abs(d) < 1e-12f)
                {
                    if (o < box.min[i] || o > box.max[i])
                        return false;
                    continue;
                }
                float t1 = (box.min[i] - o) / d, t2 = (box.max[i] - o) / d;
                if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; }
                tmin = Mathf.Max(tmin, t1);
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax)
                    return false;
            }
            return true;
        }
    }
}
