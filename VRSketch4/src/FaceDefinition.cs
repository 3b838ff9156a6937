/*
 * Models a planar face: an outer loop of double-precision vertices, optional hole loops, its
 * plane, front and back materials, optional UV frames and an optional triangle mesh that overrides
 * the loop for hit tests. The nested Loop struct keeps per-edge flag bytes and per-vertex packed
 * normals beside its vertices, where edge k runs from vertex k to vertex k+1 with wrap-around. The
 * constructor derives the in-plane axes ortho_x and ortho_y, which ReduceOnPlane uses to flatten
 * points for the winding and triangle tests. Most queries walk the outer loop first and then each
 * hole in order. TransformFaceEdge rewrites a face in place, while TemporaryTransformedFace builds
 * a separate, reduced copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Plane = VRSketch4.AffineSpace.Plane;


namespace VRSketch4 {

public class FaceDefinition : FaceEdgeDefinition  {

    /// <summary>
    /// ComputeOrthoXY reads both loop and plane, so both must be assigned before it runs.
    /// </summary>
    public FaceDefinition(int entity_id, Loop loop, Loop[] holes, Plane plane, SourceMaterial mat1, SourceMaterial mat2) {
        this.entity_id = entity_id;
        this.loop = loop;
        this.holes = holes;
        this.plane = plane;
        this.mat1 = mat1;
        this.mat2 = mat2;
        this.ComputeOrthoXY();
    }

    /// <summary>
    /// A vertex array plus two optional parallel arrays: one flag byte for the edge starting at
    /// each vertex, and one packed normal per vertex where 0 means none. A null array means the
    /// loop has no flags or no normals at all.
    /// </summary>
    public struct Loop {

        public Loop(Vector3d[] vertices, byte[] edges_hidden = null, uint[] normals = null) {
            this._vertices = vertices;
            this._edges_hidden = edges_hidden;
            this._normals = normals;
        }

        /// <summary>
        /// Builds a new loop; with reverse the vertex order is flipped, which changes the winding.
        /// Without reverse the result shares the original flag array rather than copying it.
        /// Normals are only carried over when fix_normals is set; otherwise the result has none.
        /// </summary>
        public static Loop TemporaryTransformedLoop(Loop loop, Matrix4x4d transform, bool fix_normals = false, bool reverse = false) {

            var vertices = new Vector3d[loop._vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
                vertices[reverse ? vertices.Length-1-i : i] = transform.MultiplyPoint(loop._vertices[i]);

            var edges_hidden = loop._edges_hidden;
            // Flag j belongs to edge j→j+1; after reversal those vertices sit at n-1-j and n-2-j,
            // so the edge now starts at n-2-j. Example with n = 4: j = 0 moves to 2, while j = 3
            // gives -1 and wraps to 3.
            if (reverse && edges_hidden != null) {
                edges_hidden = new byte[edges_hidden.Length];
                for (int j = 0; j < edges_hidden.Length; j++) {
                    int jj = edges_hidden.Length - 2 - j;
                    if (jj < 0) jj += edges_hidden.Length;
                    edges_hidden[jj] = loop._edges_hidden[j];
                }
            }

            uint[] normals = null;
            if (fix_normals && loop._normals != null) {
                normals = new uint[loop._normals.Length];
                for (int i = 0; i < normals.Length; i++) {
                    var packed_normal = loop._normals[i];
                    // A zero entry stays zero and so keeps meaning no normal; a normal that
                    // collapses to near zero under the transform is left at zero the same way.
                    if (packed_normal == 0) continue;

                    var normal = NonZeroUnpackNormal(packed_normal);
                    // MultiplyVector ignores translation; the length of the result does not matter
                    // because packing rescales by the component sum.
                    normal = (Vector3)transform.MultiplyVector((Vector3d)normal);
                    if (normal.sqrMagnitude < 1e-10f) continue;

                    normals[reverse ? normals.Length - 1 - i : i] = PackNormal(normal);
                }
            }

            return new Loop(vertices, edges_hidden, normals);
        }

        public Vector3d this[int i] => _vertices[i];

        public int Length => _vertices.Length;

        public bool EdgeHidden(int i) {
            return _edges_hidden != null && (_edges_hidden[i] & EDGE_SOFT) != 0;
        }

        public bool EdgeSmooth(int i) {
            return _edges_hidden != null && (_edges_hidden[i] & EDGE_SMOOTH) != 0;
        }

        public bool EdgePartOfCurve(int i) {
            return _edges_hidden != null && (_edges_hidden[i] & EDGE_CURVE) != 0;
        }

        public bool HasCustomEdgeFlags => _edges_hidden != null;

        public bool HasCustomNormals => _normals != null;

        /// <summary>
        /// _normals is indexed directly, so callers must check HasCustomNormals first.
        /// </summary>
        public bool CustomNormal(int i, out Vector3 normal) {
            var packed_normal = _normals[i];
            if (packed_normal == 0) {
                normal = Vector3.zero;
                return false;
            }
            normal = NonZeroUnpackNormal(packed_normal);
            return true;
        }

        /* Enables the tag bit on a packed normal imported from a Rhino mesh.
         * Without this bit, a packed normal could be 0, which is interpreted
         * as "no normal".
         */
        public static uint ImportPackedNormalFromRhino(uint packed_normal) {
            return packed_normal | (1u << NORMAL_TAG_SHIFT);
        }

        /* Pack the normal into an uint, with an extra "tag" bit that is always
         * set. The uint value 0 is reserved in '_normals' to mean "no normal".
         */
        public static uint PackNormal(Vector3 normal) {
            // Scales the normal so |x|+|y|+|z| equals _abs_total (16380), rounds x and z, and
            // keeps only the sign of y, since its magnitude follows from the other two. Bits:
            // x+_pdiff in 0-14, y sign in 15, tag in 16, z as a signed value in 17-31. The 1e-8
            // floor prevents division by zero, and a zero vector then packs like +Y. Example
            // (0,1,0): x = z = 0, giving 16384 | 65536 = 81920.
            float s = (Math.Abs(normal.x) + Math.Abs(normal.y) + Math.Abs(normal.z));
            s = Math.Max(s, 1e-8f);

            float W = _abs_total / s;
            int x = (int)Math.Round(normal.x * W);
            int z = (int)Math.Round(normal.z * W);

            uint y_sign = 0;
            if (normal.y < 0)
                y_sign = 1u << NORMAL_ZSIGN_SHIFT;

            return (uint)((z << NORMAL_PV_MASK_SHIFT) |
                          ((x + _pdiff) & NORMAL_PU_MASK)) |
                   (1u << NORMAL_TAG_SHIFT) | y_sign;
        }

        /* Returns a non-zero, normalized normal. */
        public static Vector3 NonZeroUnpackNormal(uint packed_normal) {
            Debug.Assert((packed_normal & (1u << NORMAL_TAG_SHIFT)) != 0);

            // Shifting the signed value right restores a negative z. Decoding 81920: z = 0, x =
            // 16384 - 16384 = 0, y = 16380 - 0 - 0 = 16380, normalized to (0,1,0).
            int z = (int)packed_normal >> NORMAL_PV_MASK_SHIFT;
            int x = (int)(packed_normal & NORMAL_PU_MASK) - _pdiff;
            bool neg = ((packed_normal & (1u << NORMAL_ZSIGN_SHIFT)) != 0);
            int y = _abs_total - Math.Abs(x) - Math.Abs(z);
            if (neg) y = -y;

            Vector3 normal = new Vector3(x, y, z);
            return normal.normalized;
        }

        public IEnumerable<Vector3d> EnumVertices() {
            return _vertices;
        }

        public void ForEachVertex(Action<Vector3d> callback) {
            foreach (var v in _vertices)
                callback(v);
        }

        public IEnumerable<SymEdge> EnumEdges() {
            // Lazy; the first edge closes the loop from the last vertex to the first, so an empty
            // loop fails on the first index.
            Vector3d prev = _vertices[_vertices.Length-1];
            for (int i = 0; i < _vertices.Length; i++) {
                Vector3d next = _vertices[i];
                yield return new SymEdge(prev, next);
                prev = next;
            }
        }

        public void ForEachEdge(Action<SymEdge> callback, bool ignore_hidden_edges) {
            int prev_i = _vertices.Length-1;
            // Flag prev_i is tested for the edge from vertex prev_i to i; loops without flags take
            // the plain branch below, which emits every edge.
            if (ignore_hidden_edges && HasCustomEdgeFlags) {
                for (int i = 0; i < _vertices.Length; i++) {
                    if (!EdgeHidden(prev_i))
                        callback(new SymEdge(_vertices[prev_i], _vertices[i]));
                    prev_i = i;
                }
            } else {
                Vector3d prev = _vertices[prev_i];
                for (int i = 0; i < _vertices.Length; i++) {
                    Vector3d next = _vertices[i];
                    callback(new SymEdge(prev, next));
                    prev = next;
                }
            }
        }

        /// <summary>
        /// Bit flags combined in one byte per edge; EDGE_SOFT is the bit the hidden-edge queries
        /// test.
        /// </summary>
        public const byte EDGE_SOFT = 1;
        public const byte EDGE_SMOOTH = 2;
        public const byte EDGE_CURVE = 4;

        private readonly Vector3d[] _vertices;
        private readonly byte[] _edges_hidden;

        private readonly uint[] _normals;
        private const uint NORMAL_PU_MASK = 0x7FFF;     // bits 0-14
        private const int NORMAL_ZSIGN_SHIFT = 15;     // bit 15
        private const int NORMAL_TAG_SHIFT = 16;       // bit 16
        private const int NORMAL_PV_MASK_SHIFT = 17;   // bits 17-31

        /// <summary>
        /// _pdiff moves x from about ±16380 into 4..32764 so it fits the unsigned 15-bit field; z
        /// is stored signed in the upper 15 bits, whose range -16384..16383 also covers ±16380.
        /// </summary>
        private const int _pdiff = 1 << 14;
        private const int _abs_total = 16380;
    }

    public Loop loop;
    public Loop[] holes;

    public Plane plane;
    public Vector3 ortho_x;
    public Vector3 ortho_y;

    /// <summary>
    /// When set, each holds at least four entries: an origin followed by three axis points, as read
    /// by _TransformUV. uv1 and uv2 may be the same array, and TransformFaceEdge keeps them shared.
    /// </summary>
    public Vector3[] uv1;
    public Vector3[] uv2;

    public SourceMaterial mat1;
    public SourceMaterial mat2;

    /// <summary>
    /// triangles holds three entries per triangle; each entry is a 1-based index into points whose
    /// sign carries a flag, so readers use Mathf.Abs(entry) - 1.
    /// </summary>
    public class CustomMesh
    {
        public Vector3[] points;
        public int[] triangles;
    }
    public CustomMesh custom_mesh;
    public byte _hs_face_zshift;

    /// <summary>
    /// ortho_x follows the direction from vertex 0 to the middle vertex (index Length&gt;&gt;1,
    /// e.g. 2 of 4) projected onto the plane, and ortho_y is the normal crossed with it. The
    /// fallback axis is chosen away from the normal so its projection stays long enough to
    /// normalize.
    /// </summary>
    void ComputeOrthoXY() {
        var plane_normal = (Vector3)this.plane.normal;
        ortho_x = (Vector3)(this.loop[loop.Length >> 1] - this.loop[0]);
        ortho_x = Vector3.ProjectOnPlane(ortho_x, plane_normal);
        if (ortho_x.sqrMagnitude < 1e-7) {
            /* degenerate: use the y axis, or the x axis if the normal is
               close to y */
            if (Mathf.Abs(plane_normal.y) < 0.5f)
                ortho_x = new Vector3(0, 1, 0);
            else
                ortho_x = new Vector3(1, 0, 0);
            ortho_x = Vector3.ProjectOnPlane(ortho_x, plane_normal);
        }
        ortho_x.Normalize();
        ortho_y = Vector3.Cross(plane_normal, ortho_x);
    }

    /// <summary>
    /// The new face gets entity_id 0 and no custom normals, UVs or custom mesh, since only loops,
    /// holes, plane and materials are passed on.
    /// </summary>
    public static FaceDefinition TemporaryTransformedFace(FaceDefinition fdef,
     Matrix4x4d transform, bool reverse=false)
    {
        var loop = Loop.TemporaryTransformedLoop(fdef.loop, transform,
                                                 /*fix_normal=*/false,
                                                 /*reverse=*/reverse);
        var holes = (Loop[])null;
        if (fdef.holes != null) {
            holes = new Loop[fdef.holes.Length];
            for (int i = 0; i < holes.Length; i++)
                holes[i] = Loop.TemporaryTransformedLoop(fdef.holes[i], transform,
                                                        /*fix_normal=*/false,
                                                        /*reverse=*/reverse);
        }
        var plane = fdef.plane.Transform(transform).GrowRandomlyToPlane();
        if (reverse)
            plane = plane.Reverse();
        return new FaceDefinition(/*entity_id=*/0, loop, holes, plane,
                                   fdef.mat1, fdef.mat2);
    }

    /// <summary>
    /// Loops and plane are replaced first so that ComputeOrthoXY sees the new geometry. Unlike
    /// TemporaryTransformedFace, this transforms normals with the vertices and also updates UVs and
    /// the custom mesh.
    /// </summary>
    public override void TransformFaceEdge(in Matrix4x4d transform,
                                                 in Matrix4x4d inverse, bool reverse)
    {
        loop = Loop.TemporaryTransformedLoop(loop, transform, /*fix_normals=*/true,
                                             /*reverse=*/reverse);
        if (holes != null) {
            for (int i = 0; i < holes.Length; i++)
                holes[i] = Loop.TemporaryTransformedLoop(holes[i], transform,
                                                         /*fix_normals=*/true,
                                                         /*reverse=*/reverse);
        }
        plane = plane.Transform(transform).GrowRandomlyToPlane();
        if (reverse)
            plane = plane.Reverse();
        ComputeOrthoXY();

        /* This assumes a specific format for 'uv1' and 'uv2': an origin
           followed by three axis points. */
        Vector3[] new_uv1 = _TransformUV(uv1, in inverse);
        // When both sides reference one UV array it is transformed once and the two fields keep
        // sharing the result.
        Vector3[] new_uv2 = (uv1 == uv2) ? new_uv1
                                         : _TransformUV(uv2, in inverse);
        uv1 = new_uv1;
        uv2 = new_uv2;

        if (custom_mesh != null) {
            // Points are overwritten inside the existing array, so anything else holding
            // custom_mesh.points sees the change.
            Vector3[] cm_points = custom_mesh.points;
            for (int i = 0; i < cm_points.Length; i++)
                cm_points[i] = (Vector3)
                    transform.MultiplyPoint((Vector3d)cm_points[i]);

            if (reverse) {
                int[] triangles = custom_mesh.triangles;
                // Reversing swaps the first and third index of each triangle to flip its winding.
                // Each new sign is the moved value's sign XORed with the pair shown, so position 0
                // ends with flag1, position 1 with flag0 and position 2 with flag2, keeping each
                // flag with the same pair of corners (flag1 with ti1–ti2, flag0 with ti0–ti1,
                // flag2 with ti2–ti0). Indices are 1-based, so no entry is 0 and negation always
                // changes the sign.
                for (int i = triangles.Length - 3; i >= 0; i -= 3) {
                    /* swap triangles[i] and triangles[i + 2], taking an extra
                       flag into account */
                    int ti0 = triangles[i];
                    bool flag0 = ti0 < 0;
                    int ti1 = triangles[i + 1];
                    bool flag1 = ti1 < 0;
                    int ti2 = triangles[i + 2];
                    bool flag2 = ti2 < 0;

                    /* the new flags:
                        ti0 - flag2
                        ti1 - flag1
                        ti2 - flag0
                    */
                    triangles[i] = (flag2 ^ flag1 ? -ti2 : ti2);
                    triangles[i + 1] = (flag1 ^ flag0 ? -ti1 : ti1);
                    triangles[i + 2] = (flag0 ^ flag2 ? -ti0 : ti0);
                }
            }
        }
    }

    /// <summary>
    /// Returns the input unchanged if it is null or any of its first four entries is not finite.
    /// Otherwise uv[1..3] become the first three columns and uv[0] the translation column of a
    /// matrix, which is then multiplied by the inverse transform: the new frame gives for a
    /// transformed point what the old frame gave for the original point. The output keeps the
    /// origin-then-axes order.
    /// </summary>
    static Vector3[] _TransformUV(Vector3[] uv, in Matrix4x4d tr_inverse) {
        if (uv == null || !CheckFinite.IsFinite(uv[0]) ||
                          !CheckFinite.IsFinite(uv[1]) ||
                          !CheckFinite.IsFinite(uv[2]) ||
                          !CheckFinite.IsFinite(uv[3]))
            return uv;

        Matrix4x4d m = new Matrix4x4d();
        m.m00 = uv[1].x; m.m01 = uv[2].x; m.m02 = uv[3].x; m.m03 = uv[0].x;
        m.m10 = uv[1].y; m.m11 = uv[2].y; m.m12 = uv[3].y; m.m13 = uv[0].y;
        m.m20 = uv[1].z; m.m21 = uv[2].z; m.m22 = uv[3].z; m.m23 = uv[0].z;
        m *= tr_inverse;

        Vector3 p0 = new Vector3((float)m.m00, (float)m.m10, (float)m.m20);
        Vector3 p1 = new Vector3((float)m.m01, (float)m.m11, (float)m.m21);
        Vector3 p2 = new Vector3((float)m.m02, (float)m.m12, (float)m.m22);
        Vector3 p3 = new Vector3((float)m.m03, (float)m.m13, (float)m.m23);
        return new Vector3[4] { p3, p0, p1, p2 };
    }

    /// <summary>
    /// Lazy; loop_index names the next hole to visit, so the outer loop comes first and the walk
    /// stops once every hole is done. Each loop is closed by an edge from its last vertex to its
    /// first.
    /// </summary>
    public override IEnumerable<SymEdge> EnumEdges() {
        var loop = this.loop;
        int loop_index = 0;
        while (true) {
            Vector3d prev = loop[loop.Length - 1];
            for (int i = 0; i < loop.Length; i++) {
                Vector3d next = loop[i];
                yield return new SymEdge(prev, next);
                prev = next;
            }
            if (holes == null || holes.Length == loop_index)
                break;
            loop = holes[loop_index++];
        }
    }

    /// <summary>
    /// Loops without edge flags contribute nothing; flag prev_i marks the edge from vertex prev_i
    /// to vertex i.
    /// </summary>
    public IEnumerable<SymEdge> EnumHiddenEdges() {
        var loop = this.loop;
        int loop_index = 0;
        while (true) {
            if (loop.HasCustomEdgeFlags) {
                int count = loop.Length;
                int prev_i = count - 1;
                for (int i = 0; i < count; i++) {
                    if (loop.EdgeHidden(prev_i))
                        yield return new SymEdge(loop[prev_i], loop[i]);
                    prev_i = i;
                }
            }

            if (holes == null || holes.Length == loop_index)
                break;
            loop = holes[loop_index++];
        }
    }

    /// <summary>
    /// A loop without flags yields all its edges, because EdgeHidden returns false when no flags
    /// are stored.
    /// </summary>
    public IEnumerable<SymEdge> EnumNonHiddenEdges() {
        var loop = this.loop;
        int loop_index = 0;
        while (true) {
            int count = loop.Length;
            int prev_i = count - 1;
            for (int i = 0; i < count; i++) {
                if (!loop.EdgeHidden(prev_i))
                    yield return new SymEdge(loop[prev_i], loop[i]);
                prev_i = i;
            }
            if (holes == null || holes.Length == loop_index)
                break;
            loop = holes[loop_index++];
        }
    }

    public IEnumerable<SymEdge> EnumEdges(bool ignore_hidden_edges) {
        if (ignore_hidden_edges)
            return EnumNonHiddenEdges();
        return EnumEdges();
    }

    /// <summary>
    /// Same order as EnumEdges, but eager, with the hidden-edge filter left to each Loop.
    /// </summary>
    public override void ForEachEdge(Action<SymEdge> callback, bool ignore_hidden_edges) {
        this.loop.ForEachEdge(callback, ignore_hidden_edges);
        if (holes != null) {
            foreach (var hole in holes)
                hole.ForEachEdge(callback, ignore_hidden_edges);
        }
    }

    /// <summary>
    /// Only loops that carry custom normals are searched; the first loop edge matching in either
    /// direction decides through its EDGE_SMOOTH bit, and no match gives false.
    /// </summary>
    public bool EdgeIsSmooth(SymEdge edge) {
        var loop = this.loop;
        int loop_index = 0;
        while (true) {
            if (loop.HasCustomNormals) {
                int count = loop.Length;
                int prev_i = count - 1;
                for (int i = 0; i < count; i++) {
                    Vector3d loop_v1 = loop[prev_i];
                    Vector3d loop_v2 = loop[i];
                    if ((edge.v1 == loop_v1 && edge.v2 == loop_v2) ||
                        (edge.v1 == loop_v2 && edge.v2 == loop_v1))
                        return loop.EdgeSmooth(prev_i);
                    prev_i = i;
                }
            }

            if (holes == null || holes.Length == loop_index)
                break;
            loop = holes[loop_index++];
        }

        return false;
    }

    /// <summary>
    /// Only loops with edge flags are searched; the first edge matching in either direction returns
    /// its EDGE_CURVE bit, and no match gives false.
    /// </summary>
    public override bool EdgeIsPartOfCurve(SymEdge edge) {
        var loop = this.loop;
        int loop_index = 0;
        while (true) {
            if (loop.HasCustomEdgeFlags) {
                int count = loop.Length;
                int prev_i = count - 1;
                for (int i = 0; i < count; i++) {
                    Vector3d loop_v1 = loop[prev_i];
                    Vector3d loop_v2 = loop[i];
                    if ((edge.v1 == loop_v1 && edge.v2 == loop_v2) ||
                        (edge.v1 == loop_v2 && edge.v2 == loop_v1))
                        return loop.EdgePartOfCurve(prev_i);
                    prev_i = i;
                }
            }

            if (holes == null || holes.Length == loop_index)
                break;
            loop = holes[loop_index++];
        }

        return false;
    }

    /// <summary>
    /// Yields two triplets per corner, centred on the middle vertex: (previous, corner, next) and
    /// the same with its ends swapped. For a loop A,B,C the first pair is (B,C,A) and (A,C,B). Each
    /// loop needs at least two vertices because it starts at Length-2.
    /// </summary>
    public IEnumerable<VertexTriplet> EnumBiDirVertexTriplets() {
        var loop = this.loop;
        int loop_index = 0;
        while (true) {
            Vector3d pprev = loop[loop.Length - 2];
            Vector3d prev = loop[loop.Length - 1];
            for (int i = 0; i < loop.Length; i++) {
                Vector3d next = loop[i];
                yield return new VertexTriplet() { v1=pprev, v2=prev, v3=next };
                yield return new VertexTriplet() { v3=pprev, v2=prev, v1=next };
                pprev = prev;
                prev = next;
            }

            if (holes == null || holes.Length == loop_index)
                break;
            loop = holes[loop_index++];
        }
    }

    /* Reduce a 3d vector on the plane, using the ortho_x and ortho_y axes */
    public Vector2 ReduceOnPlane(Vector3 point)
    {
        // No origin is subtracted, so coordinates are measured from the world origin's projection
        // rather than from a point of the face; UnreduceFromPlane adds the plane offset back.
        return new Vector2(Vector3.Dot(point, ortho_x), Vector3.Dot(point, ortho_y));
    }

    public Vector2[] ReduceOnPlane(Loop points)
    {
        // ortho_x points from vertex 0 toward the middle vertex, so unless the fallback axis was
        // used these two points share y in exact arithmetic; the snap below removes float noise
        // under 1e-6.
        var reduced = new Vector2[points.Length];
        for (int i = 0; i < points.Length; i++)
            reduced[i] = ReduceOnPlane((Vector3)points[i]);
        /* fix numerical problems if the first and middle points have very close y */
        if (reduced.Length >= 2 &&
            Mathf.Abs(reduced[0].y - reduced[reduced.Length >> 1].y) < 1e-6)
            reduced[reduced.Length >> 1].y = reduced[0].y;
        return reduced;
    }

    public Vector3 UnreduceFromPlane(Vector2 point)
    {
        // With orthonormal ortho_x, ortho_y and normal, and plane points satisfying dot(normal, p)
        // + distance = 0, this inverts ReduceOnPlane for points on the plane.
        return point.x*ortho_x + point.y*ortho_y
               - (Vector3)(this.plane.normal * this.plane.distance);
    }

    public Vector3[] UnreduceFromPlane(List<Vector2> point) {
        var retval = new Vector3[point.Count];
        for (int i = 0; i < retval.Length; i++)
            retval[i] = UnreduceFromPlane(point[i]);
        return retval;
    }

    /* Note: to be exact, the point is reduced on the plane by a non-injective
     * map "point->point2d". We return true if the point is contained in the
     * face or if its reduction is contained in the reduced face.
     */
    public bool PointInsideFace(Vector3d point)
    {
        return PointInsideFace((Vector3)point);
    }
    /// <summary>
    /// A custom mesh replaces the loop test entirely; otherwise the point must be inside the outer
    /// loop and outside every hole.
    /// </summary>
    public bool PointInsideFace(Vector3 point)
    {
        if (custom_mesh != null)
            return PointInsideCustomMesh(point);

        if (!PointInsidePolygon(point, loop))
            return false;
        if (holes != null) {
            foreach (Loop hole in holes) {
                if (PointInsidePolygon(point, hole))
                    return false;
            }
        }
        return true;
    }

    private bool PointInsidePolygon(Vector3 point, Loop loop)
    {
        /* nonzero winding rule */
        Vector2 point_2d = ReduceOnPlane(point);
        Vector2 v1 = ReduceOnPlane((Vector3)loop[0]);
        int wind = 0;
        // Walks edges from v0 = loop[i] to v1 = loop[i+1] backwards. The half-open test counts a
        // vertex lying on the ray once and ensures v1.y != v0.y before dividing. Example, square
        // (0,0),(1,0),(1,1),(0,1) and point (0.5,0.5): edge (0,1)→(0,0) crosses at x = 0, left of
        // the point, adding +1; edge (1,0)→(1,1) crosses at x = 1, to the right, so wind = 1 and
        // the point is inside.
        for (int i = loop.Length-1; i >= 0; --i) {
            Vector2 v0 = ReduceOnPlane((Vector3)loop[i]);
            if ((v0.y < point_2d.y) != (v1.y < point_2d.y)) {
                /* if the edge crosses the line "y = point_2d.y", then we
                   check if the crossing is to the left of the point */
                float xint = v0.x + (v1.x - v0.x) * (point_2d.y - v0.y) /
                                    (v1.y - v0.y);
                if (xint < point_2d.x) {
                    wind += (v0.y < v1.y) ? -1 : 1;
                }
            }
            v1 = v0;
        }
        return wind != 0;
    }

    /// <summary>
    /// Returns true on the first flattened triangle that contains the point; a zero sign is
    /// accepted, so points on a triangle's edge count as inside.
    /// </summary>
    private bool PointInsideCustomMesh(Vector3 point)
    {
        /* uses a simple sign test on each triangle */

        Vector2 p = ReduceOnPlane(point);
        Vector3[] cm_points = custom_mesh.points;
        int[] cm_tris = custom_mesh.triangles;

        Vector2 TrianglePoint(int i) => ReduceOnPlane(cm_points[Mathf.Abs(cm_tris[i]) - 1]);

        float Sign(Vector3 p1, Vector3 p2, Vector3 p3) => (p1.x - p3.x) * (p2.y - p3.y) - (p2.x - p3.x) * (p1.y - p3.y);

        for (int i = cm_tris.Length - 3; i >= 0; i -= 3)
        {
            Vector2 p1 = TrianglePoint(i);
            Vector2 p2 = TrianglePoint(i + 1);
            Vector2 p3 = TrianglePoint(i + 2);

            float sign1 = Sign(p1, p2, p);
            float sign2 = Sign(p2, p3, p);
            float sign3 = Sign(p3, p1, p);

            if (sign1 * sign2 >= 0 && sign2 * sign3 >= 0 && sign3 * sign1 >= 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Mean of the outer loop's vertices only; holes do not contribute.
    /// </summary>
    public Vector3d Center() {
        Vector3d sum = Vector3d.zero;
        for (int i = 0; i < loop.Length; i++)
            sum += loop[i];
        return sum / loop.Length;
    }

    /// <summary>
    /// Triangles, faces with holes and any loop under four vertices return false.
    /// </summary>
    public bool IsRectangleOrRegularPolygon() {
        if (loop.Length < 4)
            return false;

        if (holes != null && holes.Length > 0)
            return false;

        // For four vertices, opposite sides must be equal vectors, adjacent sides must have a
        // near-zero dot product, and the sides must not be degenerate, which together describe a
        // rectangle.
        if (loop.Length == 4) {
            Vector3d u1 = loop[3] - loop[0];
            Vector3d v1 = loop[2] - loop[1];
            Vector3d u2 = loop[1] - loop[0];
            Vector3d v2 = loop[2] - loop[3];
            if ((v1 - u1).sqrMagnitude < 1E-5 * 1E-5 &&
                (v2 - u2).sqrMagnitude < 1E-5 * 1E-5 &&
                Math.Abs(Vector3d.Dot(u1, u2)) < 1E-5 * 1E-5 && u1.sqrMagnitude > 2 * 1E-5 * 1E-5 &&
                                                      v1.sqrMagnitude > 2 * 1E-5 * 1E-5)
                return true;

            return false;
        }

        // For more vertices, every side must have the squared length of the closing side
        // loop[0]-loop[last], and each corner's cross product must have the squared length found
        // at vertex 0, so all sides and all turn angles (by |sin|) match. Step i checks side i-1→i
        // and the corner at vertex i, the last one wrapping to vertex 0.
        Vector3d bi_prev = loop[0] - loop[loop.Length-1];
        double bi_prev_sqrlength = bi_prev.sqrMagnitude;
        Vector3d bi_next = loop[1] - loop[0];
        double cross_prev_sqrlength = Vector3d.Cross(bi_next, bi_prev).sqrMagnitude;

        for (int i = 1; i < loop.Length; i++) {
            bi_prev = bi_next;
            if (Math.Abs(bi_prev.sqrMagnitude - bi_prev_sqrlength) > 1E-5 * 1E-5)
                return false;
            bi_next = loop[i==loop.Length-1 ? 0 : i+1] - loop[i];

            if (Math.Abs(Vector3d.Cross(bi_next, bi_prev).sqrMagnitude -
                         cross_prev_sqrlength) > 1E-5 * 1E-5)
                return false;
        }
        return true;
    }

    public SourceMaterial GetSourceMaterial(bool front_side) {
        return front_side ? mat1 : mat2;
    }

    /// <summary>
    /// Outer loop vertices first, then each hole's, lazily; a vertex shared by two loops is yielded
    /// once per loop.
    /// </summary>
    public override IEnumerable<Vector3d> EnumVertices() {
        var loop = this.loop;
        int hole_index = 0;
        while (true) {
            for (int total = loop.Length, i = 0; i < total; i++)
                yield return loop[i];
            if (holes == null || holes.Length == hole_index)
                break;
            loop = holes[hole_index++];
        }
    }

    public override void ForEachVertex(Action<Vector3d> callback) {
        this.loop.ForEachVertex(callback);
        if (holes != null) {
            foreach (var hole in holes)
                hole.ForEachVertex(callback);
        }
    }

    /// <summary>
    /// Exact equality, searching the outer loop and then the holes.
    /// </summary>
    public override bool ContainsVertex(Vector3d vertex)
    {
        int hole_index = 0;
        var loop = this.loop;
        while (true) {
            for (int total = loop.Length, i = 0; i < total; i++) {
                if (loop[i] == vertex)
                    return true;
            }
            if (holes == null || holes.Length == hole_index)
                break;
            loop = holes[hole_index++];
        }
        return false;
    }

    /// <summary>
    /// Returns 1 when a loop edge runs from edge.v1 to edge.v2, -1 when one runs the other way, and
    /// 0 when none does; the first match in walk order wins.
    /// </summary>
    public int ContainsEdgeOrientation(SymEdge edge)
    {
        var loop = this.loop;
        int loop_index = 0;
        while (true) {
            Vector3d prev = loop[loop.Length-1];
            for (int i=0; i<loop.Length; i++) {
                Vector3d cur = loop[i];

                if (edge.v1 == prev && edge.v2 == cur)
                    return 1;
                if (edge.v2 == prev && edge.v1 == cur)
                    return -1;
                prev = cur;
            }
            if (holes == null || holes.Length == loop_index)
                break;
            loop = holes[loop_index++];
        }
        return 0;
    }

    /* Tests if the face contains the given edge, which is considered hidden */
    public bool ContainsHiddenEdge(SymEdge? edge)
    {
        var loop = this.loop;
        int loop_index = 0;
        while (true) {
            if (loop.HasCustomEdgeFlags) {
                int count = loop.Length;
                int prev_i = count - 1;
                for (int i = 0; i < count; i++) {
                    if (loop.EdgeHidden(prev_i)) {
                        // A null argument matches the first hidden edge found, so the call then
                        // reports whether the face has any hidden edge.
                        if (edge == null)
                            return true;

                        Vector3d loop_v1 = loop[prev_i];
                        Vector3d loop_v2 = loop[i];
                        if ((edge.Value.v1 == loop_v1 && edge.Value.v2 == loop_v2) ||
                            (edge.Value.v2 == loop_v1 && edge.Value.v1 == loop_v2))
                            return true;
                    }
                    prev_i = i;
                }
            }

            if (holes == null || holes.Length == loop_index)
                break;
            loop = holes[loop_index++];
        }
        return false;
    }

    public override bool ContainsEdge(SymEdge edge)
    {
        return ContainsEdgeOrientation(edge) != 0;
    }

    /* Return True if the face contains an approximated version of the given
       edge, where "approximated" means that the precision is not better than
       1E-5.  In the check, it is assumed that the edges do not cross each
       other */
    public override bool ContainsApproxEdge(SymEdge edge)
    {
        // Tolerance is per endpoint (squared distance under 1E-10), tried in both directions for
        // each loop edge.
        const double epsilon = 1E-5;

        var loop = this.loop;
        int loop_index = 0;
        while (true) {
            Vector3d prev = loop[loop.Length-1];
            for (int i=0; i<loop.Length; i++) {
                Vector3d cur = loop[i];

                if (Vector3d.Distance2(prev, edge.v1) < epsilon * epsilon &&
                    Vector3d.Distance2(cur, edge.v2) < epsilon * epsilon)
                    return true;

                if (Vector3d.Distance2(prev, edge.v2) < epsilon * epsilon &&
                    Vector3d.Distance2(cur, edge.v1) < epsilon * epsilon)
                    return true;

                prev = cur;
            }
            if (holes == null || holes.Length == loop_index)
                break;
            loop = holes[loop_index++];
        }
        return false;
    }

    public override void AddBounds(ref BoundsBuilder builder) {
        // Only the outer loop's vertices are added.
        for (int i = loop.Length - 1; i >= 0; --i)
            builder.Add((Vector3)loop[i]);
    }

    /// <summary>
    /// Trapezoid (shoelace) sum over each edge, halved and made absolute so the winding direction
    /// does not matter. Unit square (0,0),(1,0),(1,1),(0,1) in the xy plane: only edge (1,1)→(0,1)
    /// contributes (1-0)*(1+1) = 2, giving area 1.
    /// </summary>
    double LoopLocalArea(Loop loop, Vector3d ox, Vector3d oy) {
        /* the area is computed in the local 2D coordinates (ox, oy) of the
           plane */

        double region = 0;
        Vector3d prev = loop[loop.Length - 1];
        for (int i = 0; i < loop.Length; i++) {
            Vector3d X = loop[i];
            double prev_x = Vector3d.Dot(prev, ox);
            double prev_y = Vector3d.Dot(prev, oy);
            double X_x = Vector3d.Dot(X, ox);
            double X_y = Vector3d.Dot(X, oy);
            region += (prev_x - X_x) * (prev_y + X_y);
            prev = X;
        }
        return Math.Abs(region * 0.5);
    }

    public double FaceArea()
    {
        /* Decompose the plane into two ortho vectors, tx and ty.  Another
           orthogonal vector is "n". */
        Vector3d n = this.plane.normal;
        // tx is perpendicular to n by construction (n.z*n.x - n.x*n.z = 0), and the branch picks
        // the form whose length stays clear of zero for a unit normal. These axes are independent
        // of ortho_x and ortho_y.
        Vector3d tx;
        if (Math.Abs(n.y) < 0.5)
            tx = new Vector3d(n.z, 0, -n.x);
        else
            tx = new Vector3d(n.y, -n.x, 0);
        tx = tx.normalized;
        Vector3d ty = Vector3d.Cross(n, tx);

        double region = LoopLocalArea(loop, tx, ty);

        // Hole areas are subtracted; each loop's area is already absolute, so hole winding does
        // not matter.
        if (holes != null) {
            foreach (Loop hole in holes) {
                region -= this.LoopLocalArea(hole, tx, ty);
            }
        }
        return region;
    }
}
}
