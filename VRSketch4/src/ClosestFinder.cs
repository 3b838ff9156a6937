/*
 * Finds the geometry nearest to a point by running a BVH search with a callback that scores each
 * node by squared distance, where infinity means rejected. ResetDistances caches the vertex and
 * face thresholds from Selection and must run before searching. Inner nodes are scored by their
 * bounding box so the BVH can prune them, and hidden geometry, inactive groups and filtered-out
 * faces are rejected. Faces are scored by whichever is smaller, the distance to their border or an
 * enlarged distance to their plane, and small factors break near ties.
 */
using UnityEngine;

namespace VRSketch4 {
    public static class ClosestFinder {
        static double distance_vertex_min;
        static double distance_face_min;

        public delegate bool FaceFilterDelegate(FaceGeometry fgeom);

        public static void ResetDistances(Selection selection) {
            distance_vertex_min = selection.DistanceVertexMin();
            distance_face_min = selection.DistanceFaceMin();
        }

        public static AbstractGeometry SearchClosestGeometry(Geometry.BVHAccess bvh_access, Vector3 f_position,
                                                             int ignore = 64, FaceFilterDelegate face_filter = null) {
            // The search radius is squared to match the callback's squared distances; a 0.02
            // threshold gives 0.0004.
            float max_distance_2 = (float)distance_vertex_min;
            max_distance_2 *= max_distance_2;
            // Added to a face's plane distance, so a face scores under the vertex radius only when
            // the point lies within distance_face_min of it. With thresholds 0.03 and 0.01 the
            // extra is 0.02: a point 0.005 away scores 0.025 and is kept, while one 0.015 away
            // scores 0.035 and is rejected.
            float face_extra_distance = (float)(distance_vertex_min - distance_face_min);
            int accept_group = ignore & (Selection.ACCEPT_SUBGROUP | Selection.ACCEPT_ANYGROUP);
            // Edges count as ignored only when a vertex flag and IGN_EDGE are both set; then
            // borders and all non-face geometry score infinity.
            bool ignore_edge = (ignore & (Selection.IGN_VERTEX | Selection.IGN_VERTEX_ALONE)) != 0 && (ignore & Selection.IGN_EDGE) != 0;
            bool ignore_face = (ignore & Selection.IGN_FACE) != 0;

            return (AbstractGeometry)bvh_access.Locate(max_distance_2,
                (BVH.BVHNodeBase node_base, float current_distance_max_2) => {
                    var geom = node_base as AbstractGeometry;
                    if (geom == null)
                        return node_base.bbox.SqrDistance(f_position);
                    if (geom.IsHidden)
                        return float.PositiveInfinity;

                    // With neither accept flag, only geometry in a group whose is_active_self is
                    // set passes; for the value 32 is_active_rec is checked instead; other values
                    // skip the group check.
                    switch (accept_group) {
                        case 0:
                            if (!geom.group_geom.is_active_self)
                                return float.PositiveInfinity;
                            break;
                        case 32:
                            if (!geom.group_geom.is_active_rec)
                                return float.PositiveInfinity;
                            break;
                    }

                    float distance_2;
                    var face = geom as FaceGeometry;
                    if (face != null) {
                        var plane = face.GetLocalPlane();
                        var normal = (Vector3)plane.normal;
                        float signed_distance = Vector3.Dot(normal, f_position) + (float)plane.distance;
                        // Rejects the face cheaply when its plane distance alone already exceeds
                        // the current bound passed in by Locate, before any border test.
                        if (signed_distance * signed_distance >= current_distance_max_2)
                            return float.PositiveInfinity;
                        if (face_filter != null && !face_filter(face))
                            return float.PositiveInfinity;

                        float border_distance_2 = ignore_edge ? float.PositiveInfinity
                                                              : face.SqrDistanceFromBorderToPoint(f_position);
                        distance_2 = border_distance_2;
                        // The face itself counts only when the point's projection onto the plane
                        // falls inside the face.
                        if (!ignore_face && face.PointInsideFace(f_position - signed_distance * normal)) {
                            float face_distance_2 = Mathf.Abs(signed_distance) + face_extra_distance;
                            face_distance_2 *= face_distance_2;
                            // Shrinking the border distance slightly lets the border win when it
                            // nearly ties with the face.
                            border_distance_2 *= 0.999f;
                            distance_2 = Mathf.Min(face_distance_2, border_distance_2);
                        }
                    }
                    else {
                        distance_2 = ignore_edge ? float.PositiveInfinity : geom.SqrDistanceToPoint(f_position);
                    }
                    // The 0.9995 factor favours geometry in the active group when distances almost
                    // tie.
                    if (geom.group_geom.is_active_self)
                        distance_2 *= 0.9995f;
                    return distance_2;
                });
        }
    }
}
