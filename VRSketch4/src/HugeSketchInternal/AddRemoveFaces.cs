/*
 * Keeps a large triangle mesh on the CPU in page-sized arrays of 8192 items and turns each batch
 * of edits into deferred uploads for a Unity Mesh and optional compute buffers. Callers add
 * vertices and triangles, group triangle runs into faces, then mark faces for removal, hiding or
 * animation. Done() compacts removed faces out of the arrays, works out which pages changed since
 * the last upload, and queues one delegate that MainThreadFlush() later runs on the mesh. Hidden
 * faces become degenerate triangles only in the uploaded index data. Done() also marks collider
 * data stale; PrepareMeshColliderData() rebuilds it in chunks and ApplyMeshColliderData() turns
 * those chunks into MeshCollider objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;


namespace HugeSketchInternal
{
    /// <summary>
    /// A face is a run of consecutive triangles. DoCompactify moves the vertices of a block of kept
    /// faces as one range, from the lowest index of its first face to the highest index of its last
    /// face, so it treats each face's vertices as following those of the face before it.
    /// </summary>
    public class AddRemoveFaces : IAdder
    {
        /**
         * This class is the core of the adding/removing algorithm, on the CPU.
         *
         * - vertices and triangles are stored in pages, so that only the modified pages need
         *   to be sent to the GPU buffers;
         *
         * - the `Done()` function collects all actions to do in an `Action` object.  The `Action`
         *   object is lazily applied with `MainThreadFlush()`.
         */

        const int PAGE_SHIFT = 13;
        /// <summary>
        /// An index splits into page = index &gt;&gt; 13 and slot = index &amp; PAGE_MASK; for
        /// example, 20000 is page 2, slot 3616.
        /// </summary>
        const int PAGE_SIZE = 1 << PAGE_SHIFT;     /* items per page */
        const int PAGE_MASK = PAGE_SIZE - 1;

        /// <summary>
        /// Per-vertex data is held in six parallel columns: compact vertex (read for pos and
        /// packed), front UV, back UV, front q, back q and the normal word. The setters below and
        /// the uploads in Done() use this order.
        /// </summary>
        readonly PagedList6<HugeSketch.CompactVertex, HugeSketch.UV, HugeSketch.UV, float, float, uint>
            vertices = new PagedList6<HugeSketch.CompactVertex, HugeSketch.UV, HugeSketch.UV, float, float, uint>();
        /// <summary>
        /// Each triangle holds three absolute vertex indices into `vertices`.
        /// </summary>
        readonly PagedList<Triangle> triangles = new PagedList<Triangle>();
        /// <summary>
        /// Indexed by face id. Entry 0 is a placeholder with base_triangles -1, so AddFace never
        /// returns 0. Freed entries have base_triangles == NOT_A_FACE and reuse triangles_count as
        /// the link to the next free id.
        /// </summary>
        readonly PagedList<FaceInfo> face_infos;

        /// <summary>
        /// Live face ids ordered by base_triangles. AddFace appends to it; DoCompactify
        /// binary-searches it and compacts it in place.
        /// </summary>
        List<int> face_ids_in_order;
        const int NOT_A_FACE = -42;
        /// <summary>
        /// Head of the chain of freed face ids, or -1 when the chain is empty.
        /// </summary>
        int face_infos_freelist = -1;
        /// <summary>
        /// Face ids queued by Remove(); the next Done() drops them from the arrays.
        /// </summary>
        List<int> removed_faces;

        /// <summary>
        /// Every Done() derives the hidden triangle ranges from this whole list again, not only
        /// from entries added since the last call.
        /// </summary>
        List<int> hidden_faces;
        /// <summary>
        /// Number of leading hidden_faces entries that UnhideAll() asked to show again; Done()
        /// drops them and resets this to 0.
        /// </summary>
        int hidden_faces_show_again;

        /* positions in `vertices` and `triangles` up to which we already know that
         * they are uploaded to the GPU.
         */
        int gpu_valid_count_t;
        int gpu_valid_count_v;
        /// <summary>
        /// Capacity allocated in the mesh index buffer (in triangles) and in the vertex buffers (in
        /// vertices). Done() compares the counts against these to decide whether to reallocate.
        /// </summary>
        int mesh_triangles_total;
        int mesh_vertices_total;
        /// <summary>
        /// Vertex page numbers whose normals alone must be sent again after SetAnimation(); null
        /// when there are none.
        /// </summary>
        HashSet<int> invalidate_normals_only;


        /// <summary>
        /// Upload work queued by Done() and consumed by MainThreadFlush(). Both touch it only while
        /// holding its lock.
        /// </summary>
        readonly List<MainThreadFlusher> pending_actions = new List<MainThreadFlusher>();

        /// <summary>
        /// CPU-side collider pieces plus their state; mcolliders holds the matching scene colliders
        /// at the same indices.
        /// </summary>
        readonly MeshColliderData mdata = new MeshColliderData();
        MeshCollider[] mcolliders = Array.Empty<MeshCollider>();

        /// <summary>
        /// Only face_infos receives trigger_callback, so the callback runs each time face_infos
        /// allocates a new page.
        /// </summary>
        public AddRemoveFaces(System.Action trigger_callback = null)
        {
            face_infos = new PagedList<FaceInfo> { trigger_callback=trigger_callback };
            // Reserving id 0 with negative fields lets Done() overwrite a dead hidden-face slot
            // with 0 and still skip it.
            face_infos.Add(new FaceInfo { base_triangles = -1, triangles_count = -1 });
            face_ids_in_order = new List<int>();
            removed_faces = new List<int>();
            hidden_faces = new List<int>();
        }

        /* ================== Triangle-adding ================== */

        public int GetBaseVertex() => vertices.Count;

        /// <summary>
        /// Only the compact data and the normal are set here. The UVs and qs are filled afterwards
        /// by the Set* methods, using the index that GetBaseVertex() returned before the add.
        /// </summary>
        public void AddVertex(HugeSketch.CompactVertex v, uint normal)
        {
            vertices.Add(v, normal);
        }

        /// <summary>
        /// Requires at least one vertex; with none, index -1 maps to page -1.
        /// </summary>
        public Vector3 LastAddedVertexPos => vertices.Item1(vertices.Count - 1).pos;

        /* ================== Easier post-adding fixes ================== */

        public Vector3 GetVertexPos(int vertex) => vertices.Item1(vertex).pos;

        /// <summary>
        /// These setters write through the ref accessors, so the vertex must already exist. Done()
        /// only sends vertex pages from the one containing gpu_valid_count_v onward.
        /// </summary>
        public void SetFrontUV(int vertex, HugeSketch.UV uv)
        {
            vertices.Item2(vertex) = uv;
        }

        public void SetBackUV(int vertex, HugeSketch.UV uv)
        {
            vertices.Item3(vertex) = uv;
        }

        public void SetFrontQ(int vertex, float q)
        {
            vertices.Item4(vertex) = q;
        }

        public void SetBackQ(int vertex, float q)
        {
            vertices.Item5(vertex) = q;
        }

        /// <summary>
        /// SetAnimation() rewrites this same column and then queues a normals-only upload for the
        /// pages it touched.
        /// </summary>
        public void SetNormal(int vertex, uint n)
        {
            vertices.Item6(vertex) = n;
        }

        /* ================== More storage ================== */

        struct Triangle
        {
            public int v1, v2, v3;
        }

        /// <summary>
        /// The index the next AddTriangle() will use; pass it to AddFace() once the face's
        /// triangles are added.
        /// </summary>
        public int GetBaseTriangles() => triangles.Count;

        public void AddTriangle(int v1, int v2, int v3)
        {
            triangles.Add(new Triangle { v1 = v1, v2 = v2, v3 = v3 });
        }


        /* ================== Adding faces ================== */

        struct FaceInfo
        {
            /// <summary>
            /// First triangle index of the face. It is NOT_A_FACE for a freed entry and -1 for the
            /// placeholder at id 0.
            /// </summary>
            public int base_triangles;
            /// <summary>
            /// Triangle count, or, for a freed entry, the next id in the free chain.
            /// </summary>
            public int triangles_count;
        }

        /// <summary>
        /// Covers every triangle added since base_triangles; for example, base 100 with
        /// triangles.Count 130 gives 30 triangles.
        /// </summary>
        public int AddFace(int base_triangles) =>
            AddFace(base_triangles, triangles.Count - base_triangles);

        public int AddFace(int base_triangles, int triangles_count)
        {
            int face_id;

            var new_face = new FaceInfo { base_triangles = base_triangles,
                                          triangles_count = triangles_count };
            // Reuses the most recently freed id when there is one; otherwise grows face_infos.
            if (face_infos_freelist < 0)
            {
                face_id = face_infos.Count;
                face_infos.Add(new_face);
            }
            else
            {
                face_id = face_infos_freelist;
                ref FaceInfo f = ref face_infos[face_id];
                Debug.Assert(f.base_triangles == NOT_A_FACE);
                // Pops the free chain: the freed entry stored the next free id in triangles_count.
                face_infos_freelist = f.triangles_count;
                f = new_face;
            }
            // Appending keeps face_ids_in_order sorted only while faces arrive with increasing
            // base_triangles, and DoCompactify's binary search needs that order.
            face_ids_in_order.Add(face_id);

            return face_id;
        }

        /// <summary>
        /// The face keeps its triangles and id until Done() runs DoCompactify.
        /// </summary>
        public void Remove(int face_id)
        {
            removed_faces.Add(face_id);
        }

        /* Returns the packed info of the first vertex of the first triangle of the face.
         */
        public uint GetPackedInfoForRandomVertexOfFace(int face_id)
        {
            // Requires a live face with at least one triangle.
            int base_tri = face_infos[face_id].base_triangles;
            var tri = triangles[base_tri];
            var cv = vertices.Item1(tri.v1);
            return cv.packed;
        }

        (int, int) GetIndicesBounds(FaceInfo f)
        {
            // Scans every triangle of the face for its lowest and highest vertex index. With zero
            // triangles it returns (Int32.MaxValue, -1), which the callers' loops treat as an
            // empty range.
            int end_tri = f.base_triangles + f.triangles_count;
            int indices_min = Int32.MaxValue;
            int indices_max = -1;
            for (int t = f.base_triangles; t < end_tri; t++)
            {
                Triangle triangle = triangles[t];
                if (triangle.v1 < indices_min) indices_min = triangle.v1;  /* conditional moves */
                if (triangle.v2 < indices_min) indices_min = triangle.v2;
                if (triangle.v3 < indices_min) indices_min = triangle.v3;

                if (triangle.v1 > indices_max) indices_max = triangle.v1;
                if (triangle.v2 > indices_max) indices_max = triangle.v2;
                if (triangle.v3 > indices_max) indices_max = triangle.v3;
            }
            return (indices_min, indices_max);
        }

        /// <summary>
        /// The face stays in the data. Done() turns its triangles into degenerate ones in the
        /// uploaded index buffer, and collider preparation leaves them out.
        /// </summary>
        public void HideTemporarily(int face_id)
        {
            hidden_faces.Add(face_id);
        }

        public void UnhideAll()
        {
            // Records how many faces were hidden so far, so faces hidden after this call but
            // before the next Done() stay hidden.
            hidden_faces_show_again = hidden_faces.Count;
        }

        public void SetAnimation(int face_id, byte anim)
        {
            var f = face_infos[face_id];
            // Rewrites every vertex in the face's index range, including any in that range that
            // the face's triangles do not use.
            var (indices_min, indices_max) = GetIndicesBounds(f);

            for (int v = indices_min; v <= indices_max; v++)
                vertices.Item6(v) = HugeSketch._NormalWithAnim(vertices.Item6(v), anim);

            if (invalidate_normals_only == null)
                invalidate_normals_only = new HashSet<int>();
            // Marks each vertex page the range spans; for example, vertices 8000..8300 mark pages
            // 0 and 1.
            for (int v_page = indices_min >> PAGE_SHIFT; v_page <= indices_max >> PAGE_SHIFT; v_page++)
                invalidate_normals_only.Add(v_page);
        }

        /// <summary>
        /// Removes all faces in removed_faces in one pass by sliding later kept faces' triangles
        /// and vertices left over the gaps. It needs removed_faces to be non-empty and each id to
        /// be live and listed in face_ids_in_order. For example, take faces A (triangles 0..9,
        /// vertices 0..5), B (10..19, 6..11) and C (20..29, 12..17). Removing B frees B's id, moves
        /// C to triangles 10..19 with indices lowered by 6, and leaves 20 triangles and 12
        /// vertices.
        /// </summary>
        void DoCompactify()
        {
            /* Assumes that all elements in face_ids_in_order are valid */
            removed_faces.Sort((id0, id1) =>
                face_infos[id0].base_triangles.CompareTo(face_infos[id1].base_triangles));
            // Sorting by position lets the walk below meet removed faces in the same order as
            // face_ids_in_order.
            int next_removed_t = face_infos[removed_faces[0]].base_triangles;

            /* binary search for the first removed face to delete */
            int low = 0;
            // Lower-bound search for the first entry whose base_triangles is not below that of the
            // first removed face; nothing before that entry moves.
            int high = face_ids_in_order.Count - 1;
            while (low < high)
            {
                int mid = low + ((high - low) >> 1);
                int id = face_ids_in_order[mid];
                if (face_infos[id].base_triangles < next_removed_t)
                    low = mid + 1;
                else
                    high = mid;
            }
            Debug.Assert(face_infos[face_ids_in_order[low]].base_triangles == next_removed_t);

            /* We only need to move (forward memcpy) all faces after the first removed face.
             * So we now *actually* compact in-place the list face_ids_in_order
             */
            int end_pos = low;
            // end_pos is the write position for compacting face_ids_in_order in place, and
            // entry_pos is the read position.
            int end_fil = face_ids_in_order.Count;
            int next_removed_i = 0;
            /* Move blocks of vertices and triangles at a time */
            int move_block_t = -1;
            // A block is a run of kept faces between removed ones. move_block_t is its first
            // triangle before moving, old_v is its first vertex, and move_block_d is the shift
            // applied to triangle positions. A shift of zero means no block is open.
            int old_v = -1;
            int move_block_d = 0;
            // new_i and new_v are the destination ends: the next free triangle slot and the next
            // free vertex slot in the compacted arrays.
            int new_i = next_removed_t;
            // The vertices of the face just before the first removed one stay where they are, so
            // compacted vertices start right after its highest index.
            int new_v = low > 0              /* previous vertex */
                ? FindDeepestV(face_infos[face_ids_in_order[low - 1]]) + 1
                : 0;
            // Everything from the first moved position must be uploaded again by Done().
            gpu_valid_count_t = Mathf.Min(gpu_valid_count_t, new_i);
            gpu_valid_count_v = Mathf.Min(gpu_valid_count_v, new_v);
            for (int entry_pos = low; entry_pos < end_fil; entry_pos++)
            {
                int id = face_ids_in_order[entry_pos];
                ref FaceInfo f = ref face_infos[id];

                // Removed faces are met in the same order as they were sorted, so comparing
                // against the next removed base finds each one.
                if (f.base_triangles == next_removed_t)
                {
                    // Flushes the block of kept faces that ends just before this removed face.
                    if (move_block_d != 0)
                    {
                        MoveBlock(move_block_t, entry_pos - 1);
                        move_block_d = 0;
                    }
                    // Pushes the id onto the free chain.
                    f.base_triangles = NOT_A_FACE;
                    f.triangles_count = face_infos_freelist;
                    face_infos_freelist = id;
                    next_removed_i += 1;
                    // Becomes -1 once every removed face has been consumed; the assert after the
                    // loop checks this.
                    next_removed_t = next_removed_i < removed_faces.Count
                        ? face_infos[removed_faces[next_removed_i]].base_triangles
                        : -1;
                    continue;
                }

                // The first kept face after a removal opens a new block.
                if (move_block_d == 0)
                {
                    move_block_t = f.base_triangles;
                    old_v = FindShallowestV(f);
                    // Negative in the walk; for example, a block starting at triangle 20 that
                    // moves to 10 gives -10.
                    move_block_d = new_i - move_block_t;
                }
                // The base is shifted and the id written to its final slot at once, so MoveBlock
                // later reads these shifted bases.
                f.base_triangles += move_block_d;
                face_ids_in_order[end_pos++] = id;
            }
            Debug.Assert(next_removed_t == -1);
            if (move_block_d != 0)
                MoveBlock(move_block_t, end_fil - 1);

            // Drops the trailing slots left behind by the removed ids.
            face_ids_in_order.RemoveRange(end_pos, end_fil - end_pos);
            // Truncates both lists to the compacted ends.
            triangles.SetCountToLowerValue(new_i);
            vertices.SetCountToLowerValue(new_v);

            removed_faces.Clear();

            /* ================== The compression is done, the rest is minor details ================== */

            int FindShallowestV(FaceInfo f0)
            {
                // Lowest vertex index used by the face's triangles.
                int res = Int32.MaxValue;
                int start = f0.base_triangles;
                int end = start + f0.triangles_count;
                for (int t = start; t < end; t++)
                {
                    Triangle triangle = triangles[t];
                    if (triangle.v1 < res) res = triangle.v1;
                    if (triangle.v2 < res) res = triangle.v2;
                    if (triangle.v3 < res) res = triangle.v3;
                }
                return res;
            }
            int FindDeepestV(FaceInfo f0)
            {
                // Highest vertex index used by the face's triangles, or -1 if it has none.
                int res = -1;
                int start = f0.base_triangles;
                int end = start + f0.triangles_count;
                for (int t = start; t < end; t++)
                {
                    Triangle triangle = triangles[t];
                    if (triangle.v1 > res) res = triangle.v1;
                    if (triangle.v2 > res) res = triangle.v2;
                    if (triangle.v3 > res) res = triangle.v3;
                }
                return res;
            }

            /*
             * Move a block of triangles and vertices (from the same faces) to the left,
             * up to and including the face at position f_last in face_ids_in_order.
             */
            void MoveBlock(int i_start, int f_last)
            {
                // f1's base_triangles was already shifted during the walk, so old_i_displaced is
                // where the block ends after moving, and the copy loop runs exactly the block's
                // triangle count.
                FaceInfo f1 = face_infos[face_ids_in_order[f_last]];
                int old_i_displaced = f1.base_triangles + f1.triangles_count;
                /* delta_v is negative in practice */
                int delta_v = new_v - old_v;

                /* move the triangles from i_start to new_i, shifting their vertex indices */
                for (int old_i = new_i; old_i < old_i_displaced; old_i++)
                {
                    // Copies left in increasing order. Each destination slot lies before its
                    // source, so no triangle is overwritten before it is read.
                    Triangle triangle = triangles[i_start++];
                    // Shifts indices by the same amount the vertex block moves; for example, old_v
                    // 12 and new_v 6 give -6.
                    triangle.v1 += delta_v;
                    triangle.v2 += delta_v;
                    triangle.v3 += delta_v;
                    triangles[old_i] = triangle;
                }

                // Read after the copy, so this is the highest index at the destination; deepest +
                // 1 - new_v is the number of vertices to move.
                var deepest_v = FindDeepestV(f1);
                int old_v_displaced = deepest_v + 1;
                // Returns the end of the moved vertices, which becomes the next free vertex slot.
                new_v = vertices.BlockMoveLeft(old_v, new_v, old_v_displaced - new_v);
                new_i = old_i_displaced;
            }
        }


        /* ================== Preparation for rendering ================== */

        public int RemovedFacesCount => removed_faces.Count;

        /// <summary>
        /// Applies pending removals and turns every change since the last call into one combined
        /// delegate queued for MainThreadFlush(). CPU work happens here. The delegates only call
        /// into the Mesh and compute buffers, and they read the page arrays when they run. The
        /// order is: compaction, vertex buffer sizing and page uploads, normals-only uploads, index
        /// buffer sizing, triangle pages with hidden ranges, then the submesh range.
        /// </summary>
        public void Done()
        {
            var final_index_count = 0;
            var final_vertex_count = 0;
            System.Action<Mesh, ComputeBuffersUVQ> actions = null;
            BVH.BBox resulting_bounding_box = new();
            bool resulting_nonempty_answer = false;

            if (removed_faces.Count != 0)
            {
                // Compaction shifts triangles, so collider pieces must be prepared again.
                DoCompactify();

                mdata.SetState(MeshColliderData.EState.MustPrepare);
            }

            // Lowers the collider's valid triangle count to the first triangle page sent again, so
            // PrepareMeshColliderData() rebuilds from there.
            void set_start(int start)
            {
                if (start < mdata.valid_count_t)
                {
                    mdata.valid_count_t = start;
                    mdata.SetState(MeshColliderData.EState.MustPrepare);
                }
            }

            /*
             * Vertices
             *
             * The buffers are re-allocated when they become too small, or much too large.
             */
            if (Mathf.Max(vertices.Count, 1) > mesh_vertices_total ||
                vertices.Count < (mesh_vertices_total - 100000) / 4)
            {
                // Grows with 1/8 slack plus 32; for example, 80000 vertices give 90032. The shrink
                // test above fires when the count drops under a quarter of (capacity - 100000),
                // for example under 100008 for a capacity of 500032.
                mesh_vertices_total = vertices.Count + vertices.Count / 8 + 32;
                // Copied into a local so the delegate uses this size even if mesh_vertices_total
                // changes before the flush.
                int total = mesh_vertices_total;
                actions += delegate (Mesh mesh, ComputeBuffersUVQ cbs)
                {
                    // Compute buffers are recreated at the new size. UVs and Qs hold front entries
                    // at 0..total-1 and back entries starting at back_offset = total.
                    if (cbs != null)
                        cbs.Release();

                    Debug.Log("SetVertexBufferParams: " + total);
                    mesh.SetVertexBufferParams(total);

                    if (cbs != null)
                    {
                        cbs.MCompactVertices = new ComputeBuffer(total,
                                Marshal.SizeOf<HugeSketch.CompactVertex>());
                        cbs.MNormals = new ComputeBuffer(total, 4);
                        cbs.UVs = new ComputeBuffer(2 * total, 2 * 4);
                        cbs.Qs = new ComputeBuffer(2 * total, 4);
                        cbs.back_offset = total;
                    }
                };

                // New buffers hold nothing yet, so every vertex page must be sent again.
                gpu_valid_count_v = 0;
            }

            /* We only update the pages that are not yet known to be uploaded.
             */
            foreach (var (page, write_to_position, array_count) in
                     vertices.EnumPages(gpu_valid_count_v))
            {
                // Each page is sent whole from its first slot, so the page containing
                // gpu_valid_count_v is sent again in full.
                actions += delegate (Mesh mesh, ComputeBuffersUVQ cbs)
                {
                    if (cbs != null)
                    {
                        cbs.MCompactVertices.SetData(page.items1, 0, write_to_position, array_count);
                        cbs.MNormals.SetData(page.items6, 0, write_to_position, array_count);
                        cbs.UVs.SetData(page.items2, 0, write_to_position, array_count);
                        cbs.UVs.SetData(page.items3, 0, cbs.back_offset + write_to_position, array_count);
                        cbs.Qs.SetData(page.items4, 0, write_to_position, array_count);
                        cbs.Qs.SetData(page.items5, 0, cbs.back_offset + write_to_position, array_count);
                    }
                };

                // A full upload already carries the normals, so this page needs no separate
                // normals pass.
                if (invalidate_normals_only != null)
                    invalidate_normals_only.Remove(write_to_position >> PAGE_SHIFT);

                Debug.Assert(array_count > 0);
                // Page bounding boxes are recomputed only for the pages sent now; the total box
                // below combines every stored page box.
                var bbox_builder = new BVH.BBoxBuilder();
                for (int i = 0; i < array_count; i++)
                    bbox_builder.Add(page.items1[i].pos);
                vertices.SetBBoxForPage(write_to_position, bbox_builder.GetBBox());
            }
            resulting_bounding_box = vertices.GetTotalBBox();

            /* Only update the normals part for the pages found in invalidate_normals_only */
            if (invalidate_normals_only != null)
            {
                // Sends only the normal column, for pages touched by SetAnimation() and not
                // already sent above. EnumPages ignores page numbers past the last page.
                foreach (var (page, write_to_position, array_count) in
                         vertices.EnumPages(invalidate_normals_only))
                    actions += delegate (Mesh mesh, ComputeBuffersUVQ cbs)
                    {
                        if (cbs != null)
                            cbs.MNormals.SetData(page.items6, 0, write_to_position, array_count);
                    };
                invalidate_normals_only = null;
            }

            /* Immediately considered valid (not required to repeat) */
            gpu_valid_count_v = vertices.Count;


            /*
             * Triangles
             */
            int updated_total = Mathf.Max(triangles.Count, 1);
            // At least one triangle is always allocated. The buffer shrinks when the count falls
            // below half of (capacity - 9000), for example under 5500 for a capacity of 20000
            // triangles, and grows with 1/8 slack plus 32.
            if (updated_total > mesh_triangles_total ||
                updated_total < (mesh_triangles_total - 9000) / 2)
            {
                mesh_triangles_total = updated_total + updated_total / 8 + 32;
                int total = mesh_triangles_total;
                // The index buffer holds three 32-bit indices per triangle.
                actions += (mesh, cbs) => mesh.SetIndexBufferParams(total * 3, IndexFormat.UInt32);

                gpu_valid_count_t = 0;
            }

            /* Which pages need updating, with the set of "switches" marking where ranges of
             * hidden triangles start and end.
             */
            Dictionary<int, HashSet<int>>? need_update_pages = null;
            // Toggles a boundary. An index seen twice cancels out, so two hidden faces that touch
            // merge into one range; for example, ranges 10..20 and 20..30 leave switches {10, 30}.
            void _add_switch(int index, ref HashSet<int> a) {
                if (!a.Add(index))
                    /* else a_contains */
                    a.Remove(index);
            }
            if (hidden_faces.Count > 0)
            {
                // Keys are triangle page numbers; each set holds the page-relative positions where
                // hiding starts or stops.
                need_update_pages = new Dictionary<int, HashSet<int>>();
                for (int i = 0; i < hidden_faces.Count; i++)
                {
                    var face_id = hidden_faces[i];
                    FaceInfo face = face_infos[face_id];
                    int tri_start = face.base_triangles;
                    // Removed faces have a negative base. The slot is set to id 0, the placeholder
                    // whose base is -1, so later passes skip it as well.
                    if (tri_start < 0)  /* face removed */
                    {
                        hidden_faces[i] = 0;
                    }
                    else
                    {
                        /* A sequence position t translates to a combination of page number p and
                         * a 13-bit page-relative position: t == (p << 13) + page_relative_t.
                         */
                        var page_number = tri_start >> PAGE_SHIFT;
                        tri_start = tri_start & PAGE_MASK;
                        var face_tri_count = face.triangles_count;
                        // Splits a face that runs over page ends. For example, base 8000 with 500
                        // triangles gives switches 8000 and 8192 on page 0, then 0 and 308 on page
                        // 1.
                        while (true)
                        {
                            /* Update the set of switches to be performed on this page */
                            HashSet<int> page_switches;
                            if (!need_update_pages.TryGetValue(page_number, out page_switches))
                                page_switches = need_update_pages[page_number] = new HashSet<int>();
                            _add_switch(tri_start, ref page_switches);

                            int tri_end = tri_start + face_tri_count;
                            // tri_end may equal PAGE_SIZE, a switch value one past the page's last
                            // slot.
                            if (tri_end <= PAGE_SIZE)
                            {
                                _add_switch(tri_end, ref page_switches);
                                break;
                            }
                            /* Here tri_start .. PAGE_SIZE is done, and the face continues on the next page */
                            _add_switch(PAGE_SIZE, ref page_switches);
                            face_tri_count -= PAGE_SIZE - tri_start;
                            tri_start = 0;
                            page_number++;
                        }
                    }

                    /* And if "Unhide all" in the meantime, then stop really hiding the first
                     * faces that were added ('hidden_faces_show_again' times)
                     */
                    if (i + 1 == hidden_faces_show_again)
                    {
                        // Clearing the sets but keeping their keys makes the pages of the faces
                        // now shown upload again without degenerate ranges. The list then restarts
                        // at index 0 with only the faces hidden after UnhideAll().
                        foreach (var h in need_update_pages.Values)
                            h.Clear();
                        hidden_faces.RemoveRange(0, hidden_faces_show_again);
                        hidden_faces_show_again = 0;
                        i = -1;
                    }
                }
            }

            /* Invalidate ready mesh collider data if triangles buffer size changed */
            if (triangles.Count != mdata.valid_count_t)
                mdata.SetState(MeshColliderData.EState.MustPrepare);

            // All skipping info is dropped here and set again below for each page that still
            // carries switches.
            triangles.ClearPageSkipping();
            if (need_update_pages != null)
            {
                // At most one scratch page and one all-zero page are allocated per call. They are
                // shared by this call's delegates, which run one after another.
                Triangle[] stage = null;
                Triangle[] empty_stage = null;
                // Enumerates pages from gpu_valid_count_t onward, plus every earlier page listed
                // in need_update_pages.
                foreach (var (source_array, mesh_buffer_start, mesh_buffer_count) in
                         triangles.EnumPages(gpu_valid_count_t, need_update_pages.ContainsKey))
                {
                    set_start(mesh_buffer_start);

                    var page_number = mesh_buffer_start >> PAGE_SHIFT;
                    if (need_update_pages.TryGetValue(page_number, out var collapsed_vertex_switches) &&
                        collapsed_vertex_switches.Count > 0)
                    {
                        var switches = collapsed_vertex_switches.ToArray();
                        Array.Sort(switches);
                        // PrepareMeshColliderData() reads these switches to leave hidden triangles
                        // out of the colliders.
                        triangles.SetPageSkipping(mesh_buffer_start >> PAGE_SHIFT, switches);
                        // A single range from slot 0 to at least the valid count hides every
                        // triangle of the page.
                        if (switches.Length == 2 && switches[0] == 0 && switches[1] >= mesh_buffer_count)
                        {
                            /* --- the page must be skipped entirely: send a whole page of
                             * degenerate triangles.
                             */
                            if (empty_stage == null)
                                empty_stage = new Triangle[PAGE_SIZE];
                            // A default Triangle is (0, 0, 0), so every entry is a zero-area
                            // triangle on vertex 0.
                            actions += delegate (Mesh mesh, ComputeBuffersUVQ cbs)
                            {
                                mesh.SetIndexBufferData(empty_stage, 0, mesh_buffer_start,
                                    mesh_buffer_count, MeshUpdateFlags.Default);
                            };
                        }
                        else
                        {
                            /* --- there are some switches: triangles that must become degenerate.
                             * We need to prepare a copy of the buffer.
                             */
                            if (stage == null)
                                stage = new Triangle[PAGE_SIZE];
                            actions += delegate (Mesh mesh, ComputeBuffersUVQ cbs)
                            {
                                // Copied when the delegate runs, so the upload reflects the
                                // triangles at that time, and hidden ranges are overwritten only
                                // in the copy.
                                Array.Copy(source_array, stage, mesh_buffer_count);

                                int i = 0;
                                while (i < switches.Length)
                                {
                                    int start_pos = switches[i++];
                                    int end_pos = switches[i++];
                                    // A triangle with all three indices on one vertex has zero
                                    // area and draws nothing. The vertex is taken from the
                                    // triangle just before the range, or from slot 0.
                                    int v1 = stage[start_pos > 0 ? start_pos - 1 : 0].v1;
                                    Triangle degenerate = new Triangle { v1 = v1, v2 = v1, v3 = v1 };
                                    for (int j = start_pos; j < end_pos; j++)
                                        stage[j] = degenerate;
                                }

                                mesh.SetIndexBufferData(stage, 0, mesh_buffer_start, mesh_buffer_count,
                                    MeshUpdateFlags.Default);
                            };
                        }
                    }
                    else
                        /* there are no switches on that page; just update its data */
                        actions += (mesh, cbs) => mesh.SetIndexBufferData(source_array, 0,
                            mesh_buffer_start, mesh_buffer_count, MeshUpdateFlags.Default);
                }
            }
            else
            {
                // Without hidden faces, only pages from gpu_valid_count_t onward are sent.
                foreach (var page in triangles.EnumPages(gpu_valid_count_t))
                {
                    set_start(page.Item2);
                    actions += (mesh, cbs) => mesh.SetIndexBufferData(page.Item1, 0, page.Item2,
                        page.Item3, MeshUpdateFlags.Default);
                }
            }
            // Marked as uploaded now, before the delegates run.
            gpu_valid_count_t = triangles.Count;

            // Counts are at least one triangle and one vertex; an empty list still uploads
            // EnumPages' one-entry dummy page, a (0, 0, 0) triangle.
            final_index_count = Mathf.Max(gpu_valid_count_t, 1) * 3;
            final_vertex_count = Mathf.Max(gpu_valid_count_v, 1);

            actions += (mesh, cbs) =>
            {
                    // Bounds are not recalculated here; the queued delegate hands the vertex
                    // bounding box back to the caller instead.
                    mesh.SetSubMesh(0, new SubMeshDescriptor
                    {
                        topology = MeshTopology.Triangles,
                        indexStart = 0,
                        indexCount = final_index_count,
                        firstVertex = 0,
                        vertexCount = final_vertex_count,
                    }, MeshUpdateFlags.DontRecalculateBounds);
            };

            // Captured now, so the flush reports the state as of this Done().
            resulting_nonempty_answer = triangles.Count > 0;

            lock (pending_actions)
            {
                // Each Done() adds one entry, and entries run in order at the next flush.
                pending_actions.Add((Mesh mesh, ComputeBuffersUVQ cbs, out BVH.BBox bounding_box) =>
                {
                    actions(mesh, cbs);
                    bounding_box = resulting_bounding_box;
                    return resulting_nonempty_answer;
                });
            }
        }


        /// <summary>
        /// Discards the non-empty flag and the bounding box.
        /// </summary>
        public void MainThreadFlush(Mesh mesh, ComputeBuffersUVQ cbs=null)
        {
            bool nonempty = false;
            BVH.BBox bounding_box = new();
            MainThreadFlush(mesh, cbs, ref nonempty, ref bounding_box);
        }

        /// <summary>
        /// Runs all queued deltas in order. nonempty and bounding_box end up with the values from
        /// the last delta run, and stay unchanged when nothing was queued.
        /// </summary>
        public void MainThreadFlush(Mesh mesh, ComputeBuffersUVQ cbs, ref bool nonempty, ref BVH.BBox bounding_box)
        {
            lock (pending_actions)
            {
                foreach (var action in pending_actions)
                    nonempty = action(mesh, cbs, out bounding_box);

                pending_actions.Clear();
            }
        }

        delegate bool MainThreadFlusher(Mesh mesh, ComputeBuffersUVQ cbs, out BVH.BBox bounding_box);

        /// <summary>
        /// Adds the uploaded triangle count to nb_triangles and returns both uploaded counts as
        /// text.
        /// </summary>
        public string _Debug_AdderInfo(ref int nb_triangles)
        {
            nb_triangles += gpu_valid_count_t;
            return $"{gpu_valid_count_t} triangles, {gpu_valid_count_v} vertices";
        }

        /* ================== Colliders ================== */

        class MeshColliderData
        {
            /* 'Disposed': no more work needed; never goes back to other states.
             * 'Idle': nothing to do.
             * 'MustPrepare': a preparation step is needed because of modifications.
             * 'ReadyToApply': the preparation is done and we can apply it now.
             */
            public enum EState { Idle, MustPrepare, ReadyToApply, Disposed }
            /// <summary>
            /// Written under a lock on this same object, either by SetState() or inside lock
            /// (mdata) blocks.
            /// </summary>
            public EState state;

            /// <summary>
            /// Collider pieces covering triangles below this count can be kept by the next
            /// preparation.
            /// </summary>
            public int valid_count_t;  /* number of triangles valid in the CPU-side prepared data */

            /// <summary>
            /// Nothing leaves Disposed: SetState() refuses, and the apply step sets Idle only from
            /// ReadyToApply.
            /// </summary>
            public void SetState(EState new_state)
            {
                /* this lock is necessary because we may run in a background thread. */
                lock (this)
                    if (state != EState.Disposed)
                        state = new_state;
            }

            /// <summary>
            /// Collider chunks in triangle order, each kept under MAX_VERTICES vertices.
            /// </summary>
            public List<Piece> pieces = new List<Piece>();

            public class Piece
            {
                public List<Vector3> vertices;
                public List<int> indices;
                /// <summary>
                /// One past the last source triangle this piece covers.
                /// </summary>
                public int source_triangle_end;
                /// <summary>
                /// Set when the piece is rebuilt; ApplyMeshColliderData() clears it when it handles
                /// the piece.
                /// </summary>
                public bool updated;
            }
        }

        /// <summary>
        /// Rebuilds collider pieces from the first piece that may have changed to the end of the
        /// triangles, skipping hidden ranges and splitting into pieces that fit 16-bit indices. It
        /// runs only in state MustPrepare and ends in ReadyToApply. Earlier pieces whose
        /// source_triangle_end is at or below valid_count_t are kept, except the last existing
        /// piece, which is always rebuilt.
        /// </summary>
        public void PrepareMeshColliderData()
        {
            /* This may be called from a background thread. */
            lock (mdata)
            {
                if (mdata.state != MeshColliderData.EState.MustPrepare)
                    return;

                int used_pieces = 0;
                // With nothing to triangulate, used_pieces stays 0, so every piece is dropped
                // below and the apply step removes every collider.
                if (vertices.Count >= 3 && triangles.Count >= 1)   /* at least one triangle */
                {
                    /* Keep a small margin below the 16-bit index limit. */
                    const int MAX_VERTICES = 65520;
                    MeshColliderData.Piece piece = null;
                    var vec2index = new Dictionary<(float, float, float), int>();

                    /* --- find the last piece fully starting before valid_count_t */
                    int start_triangle = 0;
                    while (used_pieces < mdata.pieces.Count - 1 &&
                           mdata.pieces[used_pieces].source_triangle_end <= mdata.valid_count_t)
                    {
                        start_triangle = mdata.pieces[used_pieces].source_triangle_end;
                        used_pieces++;
                    }
                    // Reset to the full count; Done() lowers it again through set_start when pages
                    // change.
                    mdata.valid_count_t = triangles.Count;

                    Debug.Assert((start_triangle & PAGE_MASK) == 0);
                    Debug.Assert(start_triangle < triangles.Count);
                    foreach (var (page_triangles, page_pos, end_tri) in
                             triangles.EnumPages(start_triangle))
                    {
                        /* Start a new piece if this page could make the current one too large. */
                        int expected_piece_vertices = piece == null
                            ? Int32.MaxValue : piece.vertices.Count + 3 * end_tri;
                        // Each triangle adds at most three new vertices, so this is an upper
                        // bound. For example, 50000 vertices plus a full page (3 * 8192 = 24576)
                        // gives 74576, which starts a new piece. A single page never exceeds the
                        // limit on its own, and the first page always starts a piece.
                        if (expected_piece_vertices > MAX_VERTICES)
                        {
                            // Reuses existing Piece objects beyond the kept ones before allocating
                            // new ones.
                            if (used_pieces < mdata.pieces.Count)
                            {
                                piece = mdata.pieces[used_pieces];
                                piece.vertices.Clear();
                                piece.indices.Clear();
                            }
                            else
                            {
                                piece = new MeshColliderData.Piece {
                                    vertices = new List<Vector3>(),
                                    indices = new List<int>(),
                                };
                                mdata.pieces.Add(piece);
                            }
                            used_pieces++;
                            // Vertex sharing is per piece, since indices are local to a piece.
                            vec2index.Clear();
                        }

                        /* --- add the page's triangles, leaving out the ranges skipped
                         * according to the 'switches', and sharing identical vertices.
                         */
                        void _add(Vector3 v)
                        {
                            // Keyed on the coordinate values, so only positions with equal x, y
                            // and z are merged.
                            var vec = (v.x, v.y, v.z);
                            int index;
                            if (!vec2index.TryGetValue(vec, out index))
                            {
                                index = piece.vertices.Count;
                                piece.vertices.Add(v);
                                vec2index.Add(vec, index);
                            }
                            piece.indices.Add(index);
                        }

                        // Switches come from the last Done(); null or empty means the whole valid
                        // page is added. For example, switches {100, 200} add triangles 0..99,
                        // jump to 200, and add the rest up to end_tri.
                        var switches = triangles.GetPageSkipping(page_pos >> PAGE_SHIFT);
                        int switch_index = switches == null || switches.Length == 0
                            ? end_tri : switches[0];
                        int switch_index_index = 1;
                        int i = 0;
                        while (true)
                        {
                            while (i < switch_index)
                            {
                                Triangle t = page_triangles[i];
                                var v1 = vertices.Item1(t.v1).pos;
                                var v2 = vertices.Item1(t.v2).pos;
                                var v3 = vertices.Item1(t.v3).pos;
                                // This is the squared length of the cross product, that is, the
                                // square of twice the triangle's area. The bounds keep triangles
                                // whose doubled area lies between 1e-5 and 1e9.
                                float double_area = Vector3.Cross(v2 - v1, v3 - v1).sqrMagnitude;
                                /* Keep the triangle only if it is neither almost degenerate
                                 * nor ridiculously large.
                                 */
                                if (double_area > 1e-10f && double_area < 1e+18f)
                                {
                                    _add(v1);
                                    _add(v2);
                                    _add(v3);
                                }
                                i++;
                            }
                            // A range that ends at or past end_tri ends the page.
                            if (i >= end_tri)
                                break;

                            // Jumps to the end of the hidden range, then takes the next range
                            // start or end_tri.
                            i = switches[switch_index_index++];
                            switch_index = switch_index_index < switches.Length
                                ? switches[switch_index_index++]
                                : end_tri;
                        }

                        // A piece that spans several pages keeps the end of the last page added.
                        piece.source_triangle_end = page_pos + end_tri;
                        piece.updated = true;
                    }
                }

                // Drops pieces left over from a larger previous result.
                mdata.pieces.RemoveRange(used_pieces, mdata.pieces.Count - used_pieces);
            }
            // Called outside the lock; SetState() takes the same lock and has no effect after
            // disposal.
            mdata.SetState(MeshColliderData.EState.ReadyToApply);
        }

        public enum EApplyResult
        {
            EMustTryAgain,
            ENoChanges,
            EModified,
        }

        /// <summary>
        /// Moves prepared pieces into the scene. Returns ENoChanges when Idle or Disposed,
        /// EMustTryAgain while preparation is still pending, and EModified after applying.
        /// </summary>
        public EApplyResult ApplyMeshColliderData(
            GameObject meshCollidersPrefab, Transform base_transform)
        {
            // Quick exit without the lock for the common case; the locked check below decides the
            // rest.
            if (mdata.state == MeshColliderData.EState.Idle)
                return EApplyResult.ENoChanges;

            lock (mdata)
            {
                if (mdata.state != MeshColliderData.EState.ReadyToApply)
                    return mdata.state == MeshColliderData.EState.MustPrepare
                        ? EApplyResult.EMustTryAgain
                        : EApplyResult.ENoChanges;

                var new_colliders = new MeshCollider[mdata.pieces.Count];
                List<int> pieces_to_apply = new List<int>();

                for (int i = 0; i < mdata.pieces.Count; i++)
                {
                    // There may be fewer or more old colliders than pieces; extra ones are
                    // destroyed below.
                    MeshCollider mc = i < mcolliders.Length ? mcolliders[i] : null;
                    var piece = mdata.pieces[i];

                    /* Simple case that does not need modifications in the game object */
                    if (!piece.updated && mc != null)
                    {
                        // Moving the collider over and nulling its old slot keeps the destroy loop
                        // from touching it.
                        mcolliders[i] = null;        /* don't destroy it now */
                        new_colliders[i] = mc;
                        continue;
                    }

                    piece.updated = false;

                    // Pieces without a full triangle get no collider, and their slot stays null.
                    if (piece.indices.Count >= 3)
                        pieces_to_apply.Add(i);
                }

                /* Modify the scene */
                foreach (var mc in mcolliders)
                    if (mc != null)
                    {
                        {
                            var mesh = mc.sharedMesh;
                            // Destroys each replaced collider's object and its mesh.
                            UnityEngine.Object.Destroy(mc.gameObject);
                            if (mesh) UnityEngine.Object.Destroy(mesh);
                        }
                    }
                mcolliders = new_colliders;
                foreach (int i in pieces_to_apply)
                {
                    var piece = mdata.pieces[i];

                    var mesh = new Mesh();
                    mesh.SetVertices(piece.vertices);
                    mesh.SetTriangles(piece.indices, 0);

                    // worldPositionStays: false keeps the prefab's local placement under
                    // base_transform, so collider vertices stay in that transform's space.
                    var go = GameObject.Instantiate(meshCollidersPrefab,
                        base_transform, worldPositionStays: false);
                    var mc = go.AddComponent<MeshCollider>();
                    mc.sharedMesh = mesh;
                    mc.enabled = true;
                    mcolliders[i] = mc;
                }

                // Set directly, since the lock held here is the one SetState() uses.
                mdata.state = MeshColliderData.EState.Idle;
            }

            return EApplyResult.EModified;
        }


        /// <summary>
        /// Frees collider meshes and forgets the colliders. Once Disposed, preparation returns
        /// early and the apply step reports no changes.
        /// </summary>
        public void DisposeMeshColliderData()
        {
            lock (mdata)
            {
                mdata.pieces.Clear();
                foreach (var mc in mcolliders)
                    if (mc != null)
                    {
                        var mesh = mc.sharedMesh;
                        if (mesh) UnityEngine.Object.Destroy(mesh);
                    }
                mcolliders = Array.Empty<MeshCollider>();

                mdata.state = MeshColliderData.EState.Disposed;
            }
        }


        /* ================== Compute Extra Mesh display (for Light) ================== */
        internal Dictionary<HugeSketch.HSMaterial, LargeSketchPiece>
        ExtractAllMeshInformation(ComputeShader hsComputeShader, Mesh mesh, ComputeBuffersUVQ cbs,
            HugeSketch._MaterialPair[] material_pairs)
        {
            // Runs two compute passes on the uploaded buffers. The first yields per-vertex data
            // read as front_uvq and back_uvq; the second yields one normal per vertex. Both are
            // indexed like `vertices`.
            var rm1 = new LightDirectionRecomputer(hsComputeShader, "ReextractMesh1");
            var extra_vertices = rm1.ReextractMesh(mesh, cbs);
            var rm = new LightDirectionRecomputer(hsComputeShader, "ReextractMesh2");
            Vector3[] normals = rm.ReextractMesh2(cbs);

            var result = new Dictionary<HugeSketch.HSMaterial, LargeSketchPiece>();

            Vector3 _extra_v(int vn, bool front)
            {
                LightDirectionRecomputer.ReextractedVertex ex = extra_vertices[vn];
                return front ? ex.front_uvq : ex.back_uvq;
            }

            void _extract_tri(HugeSketch.HSMaterial hsmat, bool front, Triangle tri)
            {
                if (!result.TryGetValue(hsmat, out var lsp))
                    result[hsmat] = lsp = new LargeSketchPiece(hsmat);

                int to_n(int vn)
                {
                    // Back-side copies use the bitwise complement as their key (vertex 5 becomes
                    // -6), so front and back copies of one vertex stay distinct even within the
                    // same piece.
                    int key = front ? vn : ~vn;
                    int index;
                    if (!lsp.TryGetVertex(key, out index))
                    {
                        var cv = vertices.Item1(vn);
                        Vector3 nn = normals[vn];
                        // Back copies get the negated normal.
                        index = lsp.AddVertex(key, cv.pos, front ? nn : -nn, _extra_v(vn, front));
                    }
                    return index;
                }

                int n1 = to_n(tri.v1);
                int n2 = to_n(tri.v2);
                int n3 = to_n(tri.v3);
                // Back triangles swap the last two indices so they wind the other way.
                lsp.AddTriangle(n1, front ? n2 : n3, front ? n3 : n2);
            }

            for (int t = 0; t < triangles.Count; t++)
            {
                Triangle tri = triangles[t];
                var cv1 = vertices.Item1(tri.v1);
                // The low 9 bits of the first vertex's packed word select the material pair;
                // triangles whose pair is missing or unassigned are skipped.
                var mats1 = material_pairs[(int)cv1.packed & 511];
                if (mats1 == null || !mats1.IsAssigned)
                    continue;

                // Each triangle is emitted twice: the front side with the first material and the
                // back side with the second.
                _extract_tri(mats1.hsmat1, front:true, tri);
                _extract_tri(mats1.hsmat2, front:false, tri);
            }
            return result;
        }


        /* ================== Export Minimal ================== */

        public void ExtractMeshMinimal(int face_id,
                List<Vector3> out_vectors, List<int> out_triangles, List<int> out_stems)
        {
            // Appends one face as a standalone mesh. Every vertex between its lowest and highest
            // index is copied, and indices are rebased. For example, 100 vectors already present
            // and a lowest index of 40 give a bias of 60, so vertex 40 becomes 100.
            var f = face_infos[face_id];
            var (indices_min, indices_max) = GetIndicesBounds(f);
            int bias_v = out_vectors.Count - indices_min;

            for (int v = indices_min; v <= indices_max; v++)
            {
                Vector3 front = vertices.Item1(v).pos;
                out_vectors.Add(front);
            }

            int end_tri = f.base_triangles + f.triangles_count;
            for (int t = f.base_triangles; t < end_tri; t++)
            {
                Triangle tri = triangles[t];
                out_triangles.Add(tri.v1 + bias_v);
                out_triangles.Add(tri.v2 + bias_v);
                out_triangles.Add(tri.v3 + bias_v);
            }
        }

        /* ================== Debug ================== */

        internal void _Debug_Dump(List<Vector3> out_pos, List<int> out_triangles)
        {
            // Appends all vertices and triangles, offsetting indices by the number of vertices
            // already in out_pos.
            int base_vertex = out_pos.Count;
            int n_vertices = vertices.Count;
            for (int i = 0; i < n_vertices; i++)
                out_pos.Add(GetVertexPos(i));

            int n_triangles = triangles.Count;
            for (int i = 0; i < n_triangles; i++)
            {
                Triangle t = triangles[i];
                out_triangles.Add(base_vertex + t.v1);
                out_triangles.Add(base_vertex + t.v2);
                out_triangles.Add(base_vertex + t.v3);
            }
        }


        /* ================== Auxiliary ================== */

        /*
         * Each element is stored in a page of size PAGE_SIZE.  Ranges of triangles in a page
         * can be marked as skipped (to be collapsed into degenerate triangles).
         */
        public class PagedList<T>
        {
            public int Count { get; private set; }
            /// <summary>
            /// Each array has PAGE_SIZE entries; only the first Count items overall are meaningful.
            /// </summary>
            List<T[]> pages = new List<T[]>();
            /// <summary>
            /// Invoked once for each page allocated.
            /// </summary>
            public System.Action? trigger_callback;


            /* Only valid for an index whose page already exists. */
            public ref T this[int index] => ref pages[index >> PAGE_SHIFT][index & PAGE_MASK];

            public void Add(T item)
            {
                // A new page is needed exactly when Count is a multiple of PAGE_SIZE, for example
                // at 0 and at 8192.
                if ((Count & PAGE_MASK) == 0)
                    EnsurePages((Count >> PAGE_SHIFT) + 1);
                this[Count++] = item;
            }

            void EnsurePages(int page_count)
            {
                while (pages.Count < page_count)
                {
                    pages.Add(new T[PAGE_SIZE]);
                    trigger_callback?.Invoke();
                }
            }

            /* Only delete entire pages. */
            public void SetCountToLowerValue(int new_count)
            {
                Count = new_count;
                // Keeps ceil(new_count / PAGE_SIZE) pages, so 8193 keeps 2 and 8192 keeps 1. Slots
                // past new_count in the last kept page are left as they are.
                int keep_pages = (new_count + PAGE_MASK) >> PAGE_SHIFT;
                pages.RemoveRange(keep_pages, pages.Count - keep_pages);

                // Skipping entries for dropped pages are removed too.
                if (pages_skipping.Count > keep_pages)
                    pages_skipping.RemoveRange(keep_pages, pages_skipping.Count - keep_pages);
            }

            /// <summary>
            /// Yields every page from the one containing startpos: full pages with PAGE_SIZE items,
            /// then the last page with its 1..PAGE_SIZE used items. For example, Count 8193 gives
            /// (page 0, 0, 8192) and (page 1, 8192, 1). Nothing is yielded when startpos is past
            /// the end, except that an empty list yields a one-entry dummy array.
            /// </summary>
            public IEnumerable<(T[], int, int)> EnumPages(int startpos=0)
            {
                /* pages enumerated as (array, first_valid_index, count_valid_indices) */
                if (Count <= startpos)
                {
                    if (Count == 0)
                        yield return (new T[1], 0, 1);
                    yield break;
                }

                // Index of the last, possibly partial, page; Count 8192 gives 0, so that page is
                // yielded once with 8192 items.
                int full_pages_count = (Count - 1) >> PAGE_SHIFT;

                for (int i = startpos >> PAGE_SHIFT; i < full_pages_count; i++)
                    yield return (pages[i], i << PAGE_SHIFT, PAGE_SIZE);

                yield return (pages[full_pages_count], full_pages_count << PAGE_SHIFT,
                        Count - (full_pages_count << PAGE_SHIFT));
            }

            /* Same as above, but also enumerates the earlier pages for which
             * include_extra(page number) returns true.
             */
            public IEnumerable<(T[], int, int)> EnumPages(int startpos, System.Func<int, bool> include_extra)
            {
                // The last page is yielded when startpos lies before Count or when the predicate
                // accepts it.
                bool anything = startpos < Count;

                // An empty list yields the dummy regardless of include_extra.
                if (Count == 0)
                {
                    /* corner case: return a dummy page */
                    yield return (new T[1], 0, 1);
                    yield break;
                }

                int full_pages_count = (Count - 1) >> PAGE_SHIFT;
                startpos >>= PAGE_SHIFT;

                for (int i = 0; i < full_pages_count; i++)
                    if (i >= startpos || include_extra(i))
                        yield return (pages[i], i << PAGE_SHIFT, PAGE_SIZE);

                if (anything || include_extra(full_pages_count))
                    yield return (pages[full_pages_count], full_pages_count << PAGE_SHIFT,
                            Count - (full_pages_count << PAGE_SHIFT));
            }

            /* Mark ranges to skip (because they are degenerate); the value is the
             * array of indices that start and end skipped ranges: int[]{start1, end1,
             * start2, end2, .};  `null` means nothing skipped.
             */
            List<int[]> pages_skipping = new List<int[]>();

            /// <summary>
            /// Pages with no entry, or beyond the list, report null.
            /// </summary>
            public int[] GetPageSkipping(int page_num) =>
                pages_skipping.Count <= page_num ? null : pages_skipping[page_num];

            public void SetPageSkipping(int page_num, int[] skipping)
            {
                // Pads with nulls so earlier pages report no skipping.
                while (pages_skipping.Count <= page_num)
                    pages_skipping.Add(null);
                pages_skipping[page_num] = skipping;
            }

            public void ClearPageSkipping() =>
                pages_skipping.Clear();
        }


        /*
         * All vertices in 6 paged structures in parallel.
         */
        public class PagedList6<T1, T2, T3, T4, T5, T6>
        {
            public int Count { get; private set; }
            /// <summary>
            /// One page holds PAGE_SIZE items in each of six arrays, all indexed by the same slot.
            /// </summary>
            public struct Page
            {
                public T1[] items1;
                public T2[] items2;
                public T3[] items3;
                public T4[] items4;
                public T5[] items5;
                public T6[] items6;
            }
            List<Page> pages = new List<Page>();
            /// <summary>
            /// Per-page bounding boxes indexed by page number; only pages passed to SetBBoxForPage
            /// have a box set.
            /// </summary>
            BVH.BBox[] bboxes = Array.Empty<BVH.BBox>();

            /// <summary>
            /// These return refs into the page arrays, so callers can assign through them.
            /// </summary>
            public ref T1 Item1(int index) => ref pages[index >> PAGE_SHIFT].items1[index & PAGE_MASK];
            public ref T2 Item2(int index) => ref pages[index >> PAGE_SHIFT].items2[index & PAGE_MASK];
            public ref T3 Item3(int index) => ref pages[index >> PAGE_SHIFT].items3[index & PAGE_MASK];
            public ref T4 Item4(int index) => ref pages[index >> PAGE_SHIFT].items4[index & PAGE_MASK];
            public ref T5 Item5(int index) => ref pages[index >> PAGE_SHIFT].items5[index & PAGE_MASK];
            public ref T6 Item6(int index) => ref pages[index >> PAGE_SHIFT].items6[index & PAGE_MASK];


            public void SetBBoxForPage(int index, BVH.BBox bbox)
            {
                // index is an item position, converted here to its page number; the array grows to
                // the page list's capacity.
                int page_count = index >> PAGE_SHIFT;
                if (page_count >= bboxes.Length)
                    System.Array.Resize(ref bboxes, pages.Capacity);
                bboxes[page_count] = bbox;
            }

            public BVH.BBox GetTotalBBox()
            {
                var builder = new BVH.BBoxBuilder();
                // Only the boxes of existing pages count, so boxes left over from truncated pages
                // are ignored.
                int count = Mathf.Min(pages.Count, bboxes.Length);
                for (int i = 0; i < count; i++)
                    builder.Add(bboxes[i]);
                return builder.GetBBox();
            }

            /* Add a vertex, setting its first and sixth parts; the other parts are set later.
             */
            public void Add(T1 item1, T6 item6)
            {
                // Same page-allocation rule as PagedList.Add; columns 2 to 5 are not written here.
                if ((Count & PAGE_MASK) == 0)
                    EnsurePages((Count >> PAGE_SHIFT) + 1);
                Item1(Count) = item1;
                Item6(Count) = item6;
                Count++;
            }

            void EnsurePages(int page_count)
            {
                while (pages.Count < page_count)
                    pages.Add(new Page {
                        items1 = new T1[PAGE_SIZE], items2 = new T2[PAGE_SIZE], items3 = new T3[PAGE_SIZE],
                        items4 = new T4[PAGE_SIZE], items5 = new T5[PAGE_SIZE], items6 = new T6[PAGE_SIZE]
                    });
            }


            /// <summary>
            /// Copies count items from src to the lower position dst in every column and returns
            /// dst + count. Each Array.Copy stays within one source page and one destination page.
            /// For example, src 8190, dst 100 and count 10 copy 2 items first, then 8 items from
            /// page 1 slot 0 to dst 102.
            /// </summary>
            public int BlockMoveLeft(int src, int dst, int count)
            {
                /* dst < src is assumed, only used for this */
                while (count > 0)
                {
                    int batch = count;
                    int free_in_src = PAGE_SIZE - (src & PAGE_MASK);
                    if (free_in_src < batch) batch = free_in_src;
                    int free_in_dst = PAGE_SIZE - (dst & PAGE_MASK);
                    if (free_in_dst < batch) batch = free_in_dst;

                    /* move that continuous portion in one go */
                    Page source = pages[src >> PAGE_SHIFT];
                    Page dest = pages[dst >> PAGE_SHIFT];

                    Array.Copy(source.items1, src & PAGE_MASK, dest.items1, dst & PAGE_MASK, batch);
                    Array.Copy(source.items2, src & PAGE_MASK, dest.items2, dst & PAGE_MASK, batch);
                    Array.Copy(source.items3, src & PAGE_MASK, dest.items3, dst & PAGE_MASK, batch);
                    Array.Copy(source.items4, src & PAGE_MASK, dest.items4, dst & PAGE_MASK, batch);
                    Array.Copy(source.items5, src & PAGE_MASK, dest.items5, dst & PAGE_MASK, batch);
                    Array.Copy(source.items6, src & PAGE_MASK, dest.items6, dst & PAGE_MASK, batch);

                    count -= batch;
                    src += batch;
                    dst += batch;
                }
                return dst;
            }

            /* Warning, these can go lower but only deleting entire pages. */
            public void SetCountToLowerValue(int new_count)
            {
                Count = new_count;
                // Same page-dropping rule as PagedList. Old boxes stay in bboxes, but GetTotalBBox
                // stops at pages.Count.
                int keep_pages = (new_count + PAGE_MASK) >> PAGE_SHIFT;
                pages.RemoveRange(keep_pages, pages.Count - keep_pages);
            }


            /// <summary>
            /// Same page walk as PagedList.EnumPages, except that an empty list, or one already
            /// covered by startpos, yields nothing.
            /// </summary>
            public IEnumerable<(Page, int, int)> EnumPages(int startpos=0)
            {
                /* pages enumerated as (array, first_valid_index, count_valid_indices) */
                if (Count <= startpos)
                    yield break;

                int full_pages_count = (Count - 1) >> PAGE_SHIFT;

                for (int i = startpos >> PAGE_SHIFT; i < full_pages_count; i++)
                    yield return (pages[i], i << PAGE_SHIFT, PAGE_SIZE);

                yield return (pages[full_pages_count], full_pages_count << PAGE_SHIFT,
                        Count - (full_pages_count << PAGE_SHIFT));
            }

            /// <summary>
            /// Yields the listed pages in the given order. Numbers past the last page are skipped,
            /// and the last page reports only its used items.
            /// </summary>
            public IEnumerable<(Page, int, int)> EnumPages(IEnumerable<int> page_nums)
            {
                if (Count == 0)
                    yield break;

                int full_pages_count = (Count - 1) >> PAGE_SHIFT;

                foreach (var i in page_nums)
                {
                    int count;
                    if (i < full_pages_count)
                        count = PAGE_SIZE;
                    else if (i == full_pages_count)
                        count = Count - (full_pages_count << PAGE_SHIFT);
                    else
                        continue;
                    yield return (pages[i], i << PAGE_SHIFT, count);
                }
            }

        }
    }
}
