/*
 * Builds and caches line meshes for a round ruler and works out how the ruler is oriented and
 * placed when it is overlaid. RulerOrientation stores the ruler's plane normal and a unit "start"
 * direction inside that plane, and turns the pair into a rotation. GetRulerOrientation picks that
 * normal from the nearest face or from the controller, and OverlayRuler then draws the ruler with
 * that rotation, a colour and a scale. FindCommonPlaneToAlignTo separately moves the picked point
 * onto the nearest intersection between its subspace and a list of candidate planes, trying the
 * previous plane first.
 */
using Geometry;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace VRSketch4 {
    /// <summary>
    /// For the snap-to-ruler, a round ruler.  It's quite a bit more complicated than just an AffineSpace
    /// because we want it to snap to another ruler when it's overlaying a given surface.  It works best when
    /// the snapped other planes are themselves aligned to the world axes, but it's as generic as possible for
    /// everything else.
    /// </summary>
    public class CircularRuler : MonoBehaviour {
        /// <summary>
        /// Outer radius of the mesh in its own units; OverlayRuler scales by real_radius /
        /// DEFAULT_SIZE, so a 0.15 radius doubles the prefab scale.
        /// </summary>
        public const float DEFAULT_SIZE = 0.075f;
        public const float DEFAULT_INNER_SIZE = 0.06f;  // should be somewhat larger than snap-to tolerance
        /// <summary>
        /// Used by Start as an index into ruler_meshes, which holds two entries, so only 0 and 1
        /// are valid.
        /// </summary>
        public int meshVariant;
        /// <summary>
        /// Shared by all instances and filled lazily, one mesh per variant.
        /// </summary>
        static Mesh[] ruler_meshes = new Mesh[2];

        /// <summary>
        /// Returns the cached mesh if it exists. Otherwise it builds a circle, and for variant 0
        /// also adds tick marks and a pair of mirrored arcs. Any other variant gets the bare
        /// circle.
        /// </summary>
        static Mesh GetRulerMesh(int mesh_variant) {
            if (ruler_meshes[mesh_variant] != null)
                return ruler_meshes[mesh_variant];

            // 72 points gives one point every 5 degrees.
            const int N = 72;
            var vertexes = new List<Vector3>();
            var indices = new List<int>();

            for (int i = 0; i < N; i++) {
                float angle = i * (360f / (float)N) * Mathf.Deg2Rad;
                vertexes.Add(new Vector3(Mathf.Cos(angle) * DEFAULT_SIZE, Mathf.Sin(angle) * DEFAULT_SIZE, 0));
                indices.Add(vertexes.Count - 1);
                // Each pair of indices is one segment. After adding vertex i the count is i+1, the
                // index of the next outer vertex; for i = 71 the pair is (71, 0), which closes the
                // circle.
                indices.Add(i < N - 1 ? vertexes.Count : 0);
            }
            if (mesh_variant == 0)
            {
                for (int i = 0; i < N; i++)
                {
                    // Every third outer vertex (every 15 degrees) gets a long tick down to 0.06
                    // and the others a short tick to 0.069; for example i=3 is long and i=4 is
                    // short.
                    float new_radius = (i % 3 == 0) ? DEFAULT_INNER_SIZE : 0.069f;
                    // Scaling the outer point keeps each tick radial; the inner end gets index N+i
                    // and is joined to outer vertex i.
                    vertexes.Add(vertexes[i] * (new_radius / DEFAULT_SIZE));
                    indices.Add(i);
                    indices.Add(vertexes.Count - 1);
                }
                // Adds an arc of radius 0.05 from 15 to 165 degrees and its mirror below the X
                // axis, stored as (upper, lower) vertex pairs.
                int extra_start = vertexes.Count;
                for (int i = 3; i <= 33; i++)
                {
                    float angle = i * (360f / (float)N) * Mathf.Deg2Rad;
                    Vector3 vertex = new Vector3(Mathf.Cos(angle) * 0.05f, Mathf.Sin(angle) * 0.05f, 0);
                    vertexes.Add(vertex);
                    vertex.y = -vertex.y;
                    vertexes.Add(vertex);
                    if (i < 33)
                    {
                        // Count-2 and Count-1 are this step's upper and lower vertices, and Count
                        // and Count+1 are the next step's. The last step (i = 33) has no next
                        // pair, so it adds no segments.
                        indices.Add(vertexes.Count - 2);
                        indices.Add(vertexes.Count);
                        indices.Add(vertexes.Count - 1);
                        indices.Add(vertexes.Count + 1);
                    }
                }
                // Joins the first and last upper vertices, then the first and last lower ones,
                // closing each arc with a straight chord.
                indices.Add(extra_start);
                indices.Add(vertexes.Count - 2);
                indices.Add(1 + extra_start);
                indices.Add(vertexes.Count - 1);
            }

            var newmesh = new Mesh();
            newmesh.SetVertices(vertexes);
            newmesh.SetIndices(indices, MeshTopology.Lines, 0);
            ruler_meshes[mesh_variant] = newmesh;
            return newmesh;
        }

        void Start() {
            // Every ruler with the same variant uses the one cached Mesh.
            GetComponent<MeshFilter>().sharedMesh = GetRulerMesh(meshVariant);
        }

        /// <summary>
        /// axis is the normal of the ruler's plane; start is a unit vector in that plane marking
        /// where the mesh's local +X points.
        /// </summary>
        public struct RulerOrientation {
            public Vector3d axis;
            public Vector3d start;

            public void SetOrientation(Vector3d axis) {
                SetOrientation(axis, Vector3d.zero);
            }

            public void SetOrientation(Quaternion rot) {
                // Controller forward becomes the normal and controller right becomes the start
                // direction.
                SetOrientation(rot * Vector3.forward, rot * Vector3.right);
            }

            /// <summary>
            /// The parameter axis shadows the field until the assignment below. Start is projected
            /// into the plane. If that leaves nearly nothing, it falls back to (z, 0, -x), which is
            /// already perpendicular to the axis, and then to world right. For example, axis = up
            /// makes (z, 0, -x) zero, so start becomes (1, 0, 0).
            /// </summary>
            public void SetOrientation(Vector3d axis, Vector3d start) {
                axis = axis.normalized;
                start = Vector3d.ProjectOnPlane(start, axis);
                if (start.sqrMagnitude < 0.0000000001) {
                    start = new Vector3d(axis.z, 0, -axis.x);
                    start = Vector3d.ProjectOnPlane(start, axis);
                    if (start.sqrMagnitude < 0.0000000001) {
                        start = Vector3d.right;
                        start = Vector3d.ProjectOnPlane(start, axis);
                    }
                }
                this.axis = axis;
                this.start = start.normalized;
            }

            /// <summary>
            /// axis × start completes the frame. With this as up and axis as forward,
            /// LookRotation's right vector works out to start.
            /// </summary>
            public Vector3d Upwards() {
                return Vector3d.Cross(axis, start);
            }

            public Quaternion GetRot() {
                return Quaternion.LookRotation(axis, Upwards());
            }
        }

        public static void GetRulerOrientation(Selection.Select closest, Quaternion ctrl_rotation,
                                               ref RulerOrientation orientation) {
            // Gets the abstract geometries of the closest selection; the list may be null or
            // empty.
            var closest_geoms = closest.GetAbstractGeometries(true);
            var alignment = Vector3d.zero;
            // Starting at -1 means any face is accepted, even one whose normal is perpendicular to
            // the axis (dot 0).
            double distance = -1;
            // A zero axis becomes world up, so on a first call the most horizontal face wins.
            if (orientation.axis == Vector3d.zero)
                orientation.axis = Vector3d.up;
            if (closest_geoms != null) {    // possibly empty list
                foreach (var gg in closest_geoms) {
                    if (gg is FaceGeometry) {
                        var face = (FaceGeometry)gg;
                        Vector3d passed_normal = face.GetLocalPlane().normal;

                        // The absolute value makes a flipped normal count the same. With axis up,
                        // a normal of (0,1,0) scores 1 and (1,0,0) scores 0; on a tie the first
                        // face is kept because the comparison is strict.
                        double distance_candidate = Math.Abs(Vector3d.Dot(passed_normal, orientation.axis));
                        if (distance_candidate > distance) {
                            alignment = passed_normal;
                            distance = distance_candidate;
                        }
                    }
                }
            }
            // With no face, the controller rotation supplies both axis and start. With a face,
            // only the normal is passed, so start comes from the fallbacks in SetOrientation.
            if (alignment == Vector3d.zero)
                orientation.SetOrientation(ctrl_rotation);
            else
                orientation.SetOrientation(alignment);
        }

        /// <summary>
        /// Returns the scale of the ruler in meters.
        /// </summary>
        public static float OverlayRuler(Vector3d center, RulerOrientation orientation,
                                         float real_radius=DEFAULT_SIZE,
                                         int mesh_variant=0,
                                         Color? forced_color=null) {
            Color color;
            // Unless a colour is forced, the colour comes from which alignment class the ruler's
            // normal falls into.
            if (forced_color == null) {
                int unused;
                var alignment = ToolBase.AlignmentOfEdge(orientation.axis, out unused);
                color = Selection.COLOR_FOR_ALIGNMENT[(int)alignment];
            }
            else {
                color = forced_color.Value;
            }
            var mat = Selection.GetMaterial(color);
            var selection = SceneLoader.Get<Selection>();
            var o_pointer = ToolBase.OverlayPointer(center, orientation.GetRot(), selection.rulerPrefabs[mesh_variant],
                                                    mat, O_Pointer.EMirror.None);
            o_pointer.transform.localScale *= real_radius / DEFAULT_SIZE;
            // The prefab's existing scale is multiplied by the factor, and the result is read back
            // as y scale × DEFAULT_SIZE.
            return o_pointer.transform.localScale.y * DEFAULT_SIZE;
        }

        /// <summary>
        /// Returns the plane if there is one that has been found to fit common to the 'snap_ruler_to_planes'
        /// given and the given closest geometry; the 'closest' is modified in place to snap to that common plane.
        /// If given a 'previous_plane', and if a common plane is not found more specific than that, then
        /// 'null' is returned.
        /// </summary>
        public static VRSketch4.AffineSpace.Plane FindCommonPlaneToAlignTo(
            VRSketch4.AffineSpace.Plane[] snap_ruler_to_planes, Selection.Select closest,
            VRSketch4.AffineSpace.Plane previous_plane) {
            var position = closest.GetPoint();
            var selection = SceneLoader.Get<Selection>();
            // Only intersections closer than this face threshold can be chosen, and each accepted
            // one tightens the bound.
            double min_distance = selection.DistanceFaceMin();

            var interval = closest.GetSubspace();
            VRSketch4.AffineSpace.AffineSubspace new_interval = null;
            VRSketch4.AffineSpace.Plane new_plane = null;

            // i = -1 stands for previous_plane, so the previous plane is tested before the array.
            for (int i = -1; i < snap_ruler_to_planes.Length; i++) {
                var plane_i = i < 0 ? previous_plane : snap_ruler_to_planes[i];
                // Skips null entries and skips previous_plane when it appears again in the array.
                if (plane_i == null || (i >= 0 && plane_i == previous_plane))
                    continue;
                var intersect_i = interval;
                // TryIntersect replaces intersect_i with the intersection, leaving interval
                // unchanged for the next plane.
                if (VRSketch4.AffineSpace.AffineSubspace.TryIntersect(ref intersect_i, plane_i)) {
                    // See whether it gets close to 'position'.
                    double distance = intersect_i.AbsoluteDistanceToPoint(position);
                    if (distance < min_distance) {
                        min_distance = distance;
                        new_interval = intersect_i;
                        new_plane = plane_i;
                        if (i < 0) {   // was the 'previous_plane', quit the loop
                            break;
                        }
                    }
                }
            }
            // The picked point is moved onto the chosen intersection, projected from its current
            // position.
            if (new_interval != null)
                closest.Adjust(new_interval.ProjectPointInside(position));
            // Returns the plane whose intersection was chosen (possibly previous_plane itself), or
            // null when none came within the threshold.
            return new_plane;
        }
    }
}
