/*
 * Keeps a whole sketch's faces and edges in a growing list of big shared meshes and draws them
 * through camera command buffers rather than through scene renderers. Face groups are keyed by
 * transparency kind and z-shift. Th_ methods build geometry into th_bigmeshes, taking updates_lock
 * whenever they change the group list or the material pairs. The main thread copies that list into
 * m_bigmeshes and uploads it in MainThreadFlushGeometry, which CameraPreCull runs at most once per
 * frame. Flush, MaterialsHaveBeenUpdated and InvalidateCmdbufs only raise flags, and the next
 * pre-cull rebuilds materials, property blocks and the opaque, transparent and pseudo-opaque
 * command buffers. A face is built by Th_StartAddFace, Th_AddVertex per vertex,
 * Th_AddTriangulation, Th_AddTextureCoord and Th_FaceComplete, in that order, all sharing the af
 * state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.XR;
using System.IO;
using VRSketch4;
using System.Linq;

/// <summary>
/// Unity drives the lifetime through Awake, Start and OnDestroy; drawing is hooked into
/// Camera.onPreCull and the command buffers rather than into Update.
/// </summary>
public class HugeSketch : MonoBehaviour
{
    public Material faceOpaqueMaterial;
    public Material faceTransparentMaterial;
    public Material edgeMaterial;            // low-quality edges
    public Material hqEdgeMaterial;          // high-quality edges
    public Shader shadowVSMDepthShader;
    public ComputeShader hsComputeShader;
    public Color alternateStemColor = Color.white;
    public GameObject meshCollidersPrefab;
    /// <summary>
    /// Array used by the geometry-building side; adding a group builds a new, longer array, so
    /// m_bigmeshes keeps pointing at the previous array until the next pending flush swaps it in
    /// under updates_lock. Both arrays share the same MeshInfo objects.
    /// </summary>
    private MeshInfo[] th_bigmeshes;
    private MeshInfo[] m_bigmeshes;          // "main" copy, always synchronized during MainThreadFlushGeometry
    private readonly object updates_lock = new object();
    Vector3 light_direction = Vector3.down;
    /// <summary>
    /// Worked example: x = 1.6 enables the H_SHOW_EDGES keyword; x = -0.5 uses high-quality edges
    /// without back edges; x = -1.6 uses high-quality edges and also draws back edges, since Setup
    /// receives x &lt; -1.
    /// </summary>
    Vector2 edges_width = new Vector2(1.6f, 2.6f);    // a positive x shows the edges; a negative x selects high-quality edges
    bool high_quality = true;
    bool write_mcamera_depth_texture = false;
    /// <summary>
    /// Parallel to th_bigmeshes and indexed by mesh index; entries for the two edge groups are null
    /// because the cast to AddRemoveFaces fails for them.
    /// </summary>
    HugeSketchInternal.AddRemoveFaces[] face_adders;
    /// <summary>
    /// Built once in Awake from the two edge groups; Th_AddEdge indexes it with edge_mat_index.
    /// </summary>
    HugeSketchInternal.AddRemoveEdges[] edge_adders;
    /// <summary>
    /// Transform matrix used for the last command-buffer rebuild; when no update is pending and the
    /// transform is unchanged, MainThreadFlushGeometry returns early. InvalidateCmdbufs zeroes it
    /// so the comparison fails.
    /// </summary>
    Matrix4x4 update_cmdbufs_matrix;
    CommandBuffer cmdbuf_opaque, cmdbuf_transparent, cmdbuf_pseudoopaque;
    CommandBuffer cmdbuf_shadows;
    /// <summary>
    /// Set after each pending geometry flush and by SetPseudoOpaqueAlpha; BuildShadowCommandBuffer
    /// rebuilds cmdbuf_shadows only while it is true.
    /// </summary>
    bool cmdbuf_shadows_needs_update;
    /// <summary>
    /// Cameras that already have the three main command buffers attached; CameraPreCull attaches
    /// them the first time it sees a camera.
    /// </summary>
    HashSet<Camera> my_cameras;
    Material shadow_depth_rendering_mat1, shadow_depth_rendering_mat2;
    GraphicsBuffer gb_small_shared_stuff;
    /// <summary>
    /// CPU copy of gb_small_shared_stuff: three Vector4 rows per animation number 0..127, followed
    /// by the U and V vectors of every default normal.
    /// </summary>
    Vector4[] small_shared_stuff;
    /// <summary>
    /// Scratch array of texture sizes per slot, cleared and refilled whenever a property block's
    /// texture set is rebuilt.
    /// </summary>
    Vector4[] glob_mat_tex_size = new Vector4[NUM_TEXTURES];
    bool update_light_direction;
    HugeSketchInternal.LightDirectionRecomputer ldr;
    readonly HQEdgesBuilder hqedgesbuilder = new HQEdgesBuilder();
    bool must_flush;
    bool must_refresh_all_materials;
    /// <summary>
    /// Counts face-added callbacks between flushes; -1 disables further automatic flushes until
    /// MainThreadFlushGeometry resets it to 0.
    /// </summary>
    volatile int intermediate_auto_flush;
    /// <summary>
    /// Multiplier passed when sampling light probes in high-quality mode; SetGlobalAmbientLight
    /// derives it.
    /// </summary>
    float light_probe_factor = 1f;
    /// <summary>
    /// Global alpha of pseudo-opaque groups: 0 skips their faces, below 1 draws them through
    /// cmdbuf_pseudoopaque, 1 draws them like ordinary groups.
    /// </summary>
    float pseudo_opaque_alpha = 1f;
    (int, int)[] shader_passes;
    /// <summary>
    /// Volatile because it is set by Flush and MaterialsHaveBeenUpdated and read by
    /// MainThreadFlushGeometry before it takes the lock.
    /// </summary>
    volatile bool pending_updates;

    static VRSketch4.BTProfiler.Section bt_flushgeom = new VRSketch4.BTProfiler.Section("HugeSketch.MainThreadFlushGeometry");

    //--- constants
    const int NUM_EDGE_MESHES = 2;
    /// <summary>
    /// (127 + 1) * 3 = 384 Vector4 entries: a 3-row affine matrix for each animation number that
    /// fits in the 7-bit animation field.
    /// </summary>
    const int RANIMMATRICES_VEC4 = (ANIMATION_MAX + 1) * 3;
    /// <summary>
    /// Static tables shared by all instances, built once in Awake from _default_normals: the U/V
    /// vectors go into the shared constant buffer, the matrices are default texture mappings.
    /// </summary>
    static Vector3[] rnorm_ortho_vectors;
    static Matrix4x4[] rnorm_default_uvq_matrices;

    /// <summary>
    /// Packed normal layout, as PackNormal writes it: bits 0-11 hold x offset by 0x800, bit 12 the
    /// sign of z, bits 13-19 the animation number, bits 20-31 y in two's complement.
    /// </summary>
    const uint NORMAL_PU_MASK = 0xfff;
    const int NORMAL_ZSIGN_SHIFT = 12;
    const int NORMAL_ANIMMASK_SHIFT = 13;
    const uint NORMAL_ANIMMASK = 127u;
    const int NORMAL_PV_MASK_SHIFT = 20;
    const uint NORMAL_PV_MASK = 0xfff;
    //---

    //--- Prop names
    static int _prop_CBufMaterialPairColorOrTexID;
    /// <summary>
    /// Shader property IDs, looked up once in Awake by the first instance, while
    /// rnorm_ortho_vectors is still null.
    /// </summary>
    static int _prop_MZOffsetSlope;
    static int _prop_MZOffsetUnit;
    static int _prop_TexCoordFrontBackUV;
    static int _prop_TexCoordFrontBackQ;
    static int _prop_MTexCoordBackOffset;
    static int _prop_GlobMatTexSizes;
    /// <summary>
    /// One property ID per texture slot, GlobMatTex0 up to GlobMatTex54.
    /// </summary>
    static int[] _prop_GlobMatTexN;
    static int _prop_MEdgeAnim;
    static int _prop_MCompactVertices;
    static int _prop_MNormals;
    static int _prop_MRevLightDirection;
    static int _prop_AlternateStemColor;
    static int _prop_CBufHugeSketch;
    static int _prop_MEdgeWidth;
    static int _prop_MCameraDepthTexture0;
    static int _prop_MCull;
    //---


    public IEnumerable<ILargeSketchPiece> EnumLargeSketchPieces()
    {
        // Lazily yields pieces only for face groups that currently hold geometry; the edge groups
        // fail the AddRemoveFaces test and are skipped.
        foreach (var bm in m_bigmeshes)
        {
            if (!(bm.adder is HugeSketchInternal.AddRemoveFaces adder))
                continue;

            if (!bm.nonempty)
                continue;

            var pieces = adder.ExtractAllMeshInformation(
                hsComputeShader, bm.mesh, bm.cb_texcoords, bm.material_pairs);
            foreach (var lsp in pieces.Values)
                yield return lsp;
        }
    }

    /// <summary>
    /// Reads records of (int code, int count, payload) until a code of 0. The code's low byte gives
    /// the element kind (1 float, 2 Vector2, 3 Vector3, 16 int) and the full code picks the mesh
    /// channel, e.g. 0x103 is read as Vector3s and becomes the vertices. Returns null unless both
    /// vertices and triangles were non-empty.
    /// </summary>
    public static Mesh LoadLargeSketchMesh(BinaryReader br)
    {
        Mesh mesh = new Mesh();
        int mesh_filled = 0;
        byte[] buffer = Array.Empty<byte>();

        // Rejects negative counts, payloads above int.MaxValue bytes, and, on seekable streams,
        // payloads longer than the bytes left. For n = 1000 and 3 components it checks 12000 bytes
        // and returns 3000 elements.
        int checked_count(int n, int components)
        {
            long bytes = (long)n * components * 4;
            Stream s = br.BaseStream;
            if (n < 0 || bytes > int.MaxValue || (s.CanSeek && bytes > s.Length - s.Position))
                throw new InvalidDataException();
            return n * components;
        }

        // Reuses one byte buffer across records and grows it to an eighth above the request, e.g.
        // 8000 bytes allocates 9000. A short read throws, so a truncated payload never yields a
        // partial array.
        void msgrecv(int length1, int itemsize, Array a)
        {
            int bytes_count = length1 * itemsize;
            if (buffer.Length < bytes_count)
            {
                long grown = bytes_count + ((long)bytes_count >> 3);
                buffer = new byte[grown <= int.MaxValue ? grown : bytes_count];
            }
            if (br.Read(buffer, 0, bytes_count) != bytes_count)
                throw new InvalidDataException();
            Buffer.BlockCopy(buffer, 0, a, 0, bytes_count);
        }

        int total;
        while ((total = br.ReadInt32()) != 0)
        {
            float[] floats = null;
            Vector2[] vec2s = null;
            Vector3[] vec3s = null;
            int[] ints = null;

            int n = br.ReadInt32();
            // Any kind other than 1, 2, 3 or 16 throws, so the reader never loses its place inside
            // an unknown payload.
            switch (total & 0xff)
            {
                case 1:
                    floats = new float[checked_count(n, 1)];
                    msgrecv(n, 4, floats);
                    break;
                case 2:
                    floats = new float[checked_count(n, 2)];
                    msgrecv(2 * n, 4, floats);
                    vec2s = new Vector2[n];
                    for (int i = 0, j = 0; i < n; i++, j += 2)
                        vec2s[i] = new Vector2(floats[j], floats[j + 1]);
                    floats = null;
                    break;
                case 3:
                    floats = new float[checked_count(n, 3)];
                    msgrecv(3 * n, 4, floats);
                    vec3s = new Vector3[n];
                    for (int i = 0, j = 0; i < n; i++, j += 3)
                        vec3s[i] = new Vector3(floats[j], floats[j + 1], floats[j + 2]);
                    floats = null;
                    break;
                case 16:
                    ints = new int[checked_count(n, 1)];
                    msgrecv(n, 4, ints);
                    break;
                default:
                    throw new InvalidDataException();
            }

            // Codes whose kind is valid but whose channel is unlisted are read and then dropped.
            switch (total)
            {
                case 0x103:     // vertices
                    // The 32-bit index format is chosen before the vertices are assigned, starting
                    // at 65504 vertices.
                    if (vec3s.Length >= 65504)
                        mesh.indexFormat = IndexFormat.UInt32;
                    mesh.vertices = vec3s;
                    if (vec3s.Length != 0)
                        mesh_filled |= 1;
                    break;
                case 0x203:     // normals
                    mesh.normals = vec3s;
                    break;
                case 0x302:     // uv
                    mesh.uv = vec2s;
                    break;
                case 0x303:     // uvq
                    mesh.SetUVs(0, vec3s);
                    break;
                case 0x810:     // triangles
                    mesh.triangles = ints;
                    if (ints.Length != 0)
                        mesh_filled |= 2;
                    break;
            }
        }

        // Bit 1 marks non-empty vertices and bit 2 non-empty triangles; a mesh missing either is
        // destroyed and null is returned.
        if (mesh_filled != 3)      // must receive at least the vertices and the triangles
        {
            Destroy(mesh);
            mesh = null;
        }
        return mesh;
    }


    /// <summary>
    /// Inside HugeSketch this nested type hides System.IO.InvalidDataException, so the throws above
    /// raise this type.
    /// </summary>
    public class InvalidDataException : Exception
    {
        public InvalidDataException() { }
    }


    /// <summary>
    /// Invoked at the end of every DoPreCull, after the geometry flush; SetAnimationMatrix adds a
    /// handler that removes itself after one run.
    /// </summary>
    public Action<HugeSketch> actionAfterFirstPreCull { get; set; }     // in HS's main thread only

    /// <summary>
    /// h and v count sixteenths of a full turn: h is the angle around the vertical axis, v the
    /// elevation. (4, 0) gives (0, 0, 1), (0, 0) gives (1, 0, 0) and (0, 4) gives nearly (0, 1, 0).
    /// </summary>
    static Vector3 _defnorm(int h, int v)
    {
        double k, l;
        k = 2 * Math.PI * h / 16;
        l = 2 * Math.PI * v / 16;
        double sink = Math.Sin(k), cosk = Math.Cos(k);
        double sinl = Math.Sin(l), cosl = Math.Cos(l);
        return new Vector3((float)(cosk * cosl), (float)sinl, (float)(sink * cosl));
    }

    /// <summary>
    /// 29 normals grouped by dominant axis, as BuildDefaultVectors asserts: indices 0-7 are mostly
    /// z, 8-15 mostly x, 16-28 mostly y. Th_AddTextureCoord relies on these ranges, and 29 entries
    /// fit the 5-bit rnorm field.
    /// </summary>
    static readonly Vector3[] _default_normals = new Vector3[] {
        _defnorm( 2,  0), _defnorm(  3,  0), _defnorm( 4,  0), _defnorm( 5,  0),
        _defnorm( 2,  1), _defnorm(  4,  1), _defnorm(10,  1), _defnorm(12,  1),
        _defnorm(-2,  0), _defnorm( -1,  0), _defnorm( 0,  0), _defnorm( 1,  0),
        _defnorm(-2,  1), _defnorm(  0,  1), _defnorm( 6,  1), _defnorm( 8,  1),
        _defnorm( 0,  2), _defnorm(  2,  2), _defnorm( 4,  2), _defnorm( 6,  2),
        _defnorm( 8,  2), _defnorm( 10,  2), _defnorm(12,  2), _defnorm(14,  2),
        _defnorm( 0,  3), _defnorm(  4,  3), _defnorm( 8,  3), _defnorm(12,  3),
                                                               _defnorm(0,  4),
    };

    static void BuildDefaultVectors(out Vector3[] uuvv, out Matrix4x4[] def_uvq_mat)
    {
        /* Returns vectors suitable as the (U,V) dirs to use on the plane with the normal equal to the given vector.
          If the normal is (near) (0,1,0) uses the X direction; otherwise, uses Cross(normal, (0,1,0)) for the U
          direction, and Cross(normal, Cross(normal, (0,1,0))) for the V direction.

          For each value of "rnorm", we get two vectors, UDEF = uuvv[rnorm*2] and VDEF = uuvv[rnorm*2 + 1].
          */
        uuvv = new Vector3[_default_normals.Length * 2];
        // Column-built matrix whose rows are udef, vdef and (0,0,0,1): a point p maps to
        // (dot(udef,p), dot(vdef,p), 1), and MultiplyVector yields q = 0.
        def_uvq_mat = new Matrix4x4[_default_normals.Length];
        for (int i = 0; i < _default_normals.Length; i++)
        {
            Vector3 n = _default_normals[i];
            // Index ranges are tested by bit: 0x10 set means 16-31, else 0x8 set means 8-15, else
            // 0-7.
            if ((i & 0x10) != 0)
                Debug.Assert(Mathf.Abs(n.y) >= Mathf.Max(Mathf.Abs(n.x), Mathf.Abs(n.z)) - 1e-5f, (object)i);
            else if ((i & 0x8) != 0)
                Debug.Assert(Mathf.Abs(n.x) >= Mathf.Max(Mathf.Abs(n.y), Mathf.Abs(n.z)) - 1e-5f, (object)i);
            else
                Debug.Assert(Mathf.Abs(n.z) >= Mathf.Max(Mathf.Abs(n.x), Mathf.Abs(n.y)) - 1e-5f, (object)i);
            Vector3 udef = Vector3.Cross(n, Vector3.up);
            // Near-vertical normals make the cross product with up vanish, so +X is used for U
            // instead.
            if (udef.magnitude < 1e-5f) udef = Vector3.right;
            udef = udef.normalized;
            // V is perpendicular to both the normal and U; for n = (0,0,1) U is (-1,0,0) and V is
            // (0,-1,0).
            Vector3 vdef = Vector3.Cross(n, udef).normalized;
            uuvv[i * 2] = udef;
            uuvv[i * 2 + 1] = vdef;
            def_uvq_mat[i] = new Matrix4x4(              // matrix by columns
                new Vector3(udef.x, vdef.x, 0), new Vector3(udef.y, vdef.y, 0), new Vector3(udef.z, vdef.z, 0),
                new Vector3(0, 0, 1));
        }
    }

    /// <summary>
    /// Normals with any component of magnitude at least 0.9808 map straight to the axis entries 28
    /// (y), 2 (z) or 10 (x).
    /// </summary>
    uint ClosestDefaultNormal(Vector3 n)
    {
        /* Returns the index into _default_normals of the closest vector to the vector n */
        if (Mathf.Abs(n.y) >= 0.98080f)
            return 28;
        else if (Mathf.Abs(n.z) >= 0.98080f)
            return 2;
        else if (Mathf.Abs(n.x) >= 0.98080f)
            return 10;

        // Otherwise scans for the largest |dot|, so a normal and its opposite get the same index;
        // ties keep the lower index.
        uint answer = 0;
        float maxcos = -1;
        for (uint i = 0; i < _default_normals.Length; i++)
        {
            float t = Mathf.Abs(Vector3.Dot(_default_normals[i], n));
            if (t > maxcos)
            {
                maxcos = t;
                answer = i;
            }
        }
        return answer;
    }

    /// <summary>
    /// Summarises every group, adding face triangle counts and high-quality edge counts; reading
    /// the args buffer with GetData stalls until the GPU finishes.
    /// </summary>
    public string _Debug_MeshInfo()
    {
        if (m_bigmeshes == null) return "no m_bigmeshes";
        var texts = new List<string>();
        int cnt = 0;
        int total_count = 0, hq_count = 0;
        foreach (var bm in m_bigmeshes)
        {
            if (texts.Count > 0)
                texts.Add("----------");
            texts.Add(string.Format("BigMesh {0} ({1}, transparent_sides = {2}, zshift = {3})",
                                    cnt,
                                    bm.nonempty ? "nonempty" : "empty",
                                    bm.transparent_sides, bm.zshift));
            texts.Add(bm.adder._Debug_AdderInfo(ref total_count));
            if (bm.material_pairs != null)
                texts.Add(string.Format("{0} material pairs",
                                        bm.material_pairs.Count(mp => mp != null && mp.IsAssigned)));
            if (bm.textures_installed != null)
                texts.Add(string.Format("{0} textures installed", bm.textures_installed.Count));
            if (bm.hqedges_args_indices != null)
            {
                int[] args = new int[5];
                bm.hqedges_args_indices.GetData(args);
                // The first indirect argument is the index count of a line list, so two indices
                // make one edge.
                texts.Add(string.Format("{0} high-quality edges", args[0] / 2));
                hq_count += args[0] / 2;
            }
            cnt++;
        }
        texts.Add("----------");
        texts.Add(string.Format("total {0} triangles, {1} material pairs, {2} high-quality edges",
                                total_count, _mat_pairs.Count, hq_count));
        return string.Join("\n", texts);
    }

    public Mesh[] DebugAllMeshes => m_bigmeshes.Select(meshinfo => meshinfo.mesh).ToArray();

    //--- Initialization
    public void Awake()
    {
        // Checked once; Th_AddTriangulation picks its vertex rotation from this flag.
        is_running_openGL = SystemInfo.graphicsDeviceVersion.StartsWith("OpenGL");

        // The two edge groups always occupy mesh indices 0 and 1, with transparent_sides -1; face
        // groups are appended after them.
        MeshInfo[] meshes = new MeshInfo[NUM_EDGE_MESHES];
        for (int i = 0; i < NUM_EDGE_MESHES; i++)
            meshes[i] = new MeshInfo
            {
                adder = new HugeSketchInternal.AddRemoveEdges(),
                mesh = new Mesh { name = "BigEdgeMesh" + i },
                transparent_sides = -1,
                mpb = new MaterialPropertyBlock(),
                cb_texcoords = new HugeSketchInternal.ComputeBuffersUVQ(),
            };

        // Group 1 is drawn in alternateStemColor through its property block.
        meshes[1].mpb.SetColor("_Color", alternateStemColor);

        // Both arrays start out the same, so the main thread sees the edge groups before any
        // flush.
        th_bigmeshes = meshes;
        m_bigmeshes = meshes;
        face_adders = Array.Empty<HugeSketchInternal.AddRemoveFaces>();
        edge_adders = meshes.Select(meshinfo => meshinfo.adder as
                                              HugeSketchInternal.AddRemoveEdges).ToArray();

        // Static setup runs only for the first instance, while the static vectors are still null.
        if (rnorm_ortho_vectors == null)
        {
            _prop_CBufMaterialPairColorOrTexID = Shader.PropertyToID("CBufMaterialPairColorOrTexID");
            _prop_MZOffsetSlope = Shader.PropertyToID("MZOffsetSlope");
            _prop_MZOffsetUnit = Shader.PropertyToID("MZOffsetUnit");
            _prop_TexCoordFrontBackUV = Shader.PropertyToID("TexCoordFrontBackUV");
            _prop_TexCoordFrontBackQ = Shader.PropertyToID("TexCoordFrontBackQ");
            _prop_MTexCoordBackOffset = Shader.PropertyToID("MTexCoordBackOffset");
            _prop_GlobMatTexSizes = Shader.PropertyToID("GlobMatTexSizes");
            _prop_GlobMatTexN = new int[NUM_TEXTURES];
            for (int i = 0; i < NUM_TEXTURES; i++)
                _prop_GlobMatTexN[i] = Shader.PropertyToID("GlobMatTex" + i);
            _prop_MEdgeAnim = Shader.PropertyToID("MEdgeAnim");
            _prop_MCompactVertices = Shader.PropertyToID("MCompactVertices");
            _prop_MNormals = Shader.PropertyToID("MNormals");
            _prop_MRevLightDirection = Shader.PropertyToID("MRevLightDirection");
            _prop_AlternateStemColor = Shader.PropertyToID("AlternateStemColor");
            _prop_CBufHugeSketch = Shader.PropertyToID("CBufHugeSketch");
            _prop_MEdgeWidth = Shader.PropertyToID("MEdgeWidth");
            _prop_MCameraDepthTexture0 = Shader.PropertyToID("MCameraDepthTexture0");
            _prop_MCull = Shader.PropertyToID("MCull");
            BuildDefaultVectors(out rnorm_ortho_vectors, out rnorm_default_uvq_matrices);
        }
    }

    /// <summary>
    /// 29 normals * 2 = 58 vectors; with the 384 animation rows the constant buffer holds 442
    /// Vector4s.
    /// </summary>
    static int RNORMORTHOVECTORS_VEC4 => _default_normals.Length * 2;
    static int TOTAL_SMALLSHAREDSTUFF_VEC4 => RANIMMATRICES_VEC4 + RNORMORTHOVECTORS_VEC4;

    public void Start()
    {
        // A missing pass means the shader didn't load for this GPU; the user is shown a message
        // and the process is killed, so no -1 pass index is returned.
        static int GetPass(Material material, string pass_name)
        {
            int pass = material.FindPass(pass_name);
            if (pass < 0)
            {
                MessageBox.Show("This computer has no graphic card (GPU), or a very old one.  It cannot run VR.", "VR Sketch");
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
            return pass;
        }

        // A constant buffer of 442 entries of 16 bytes, bound globally as CBufHugeSketch in every
        // main command buffer.
        gb_small_shared_stuff = new GraphicsBuffer(GraphicsBuffer.Target.Constant, TOTAL_SMALLSHAREDSTUFF_VEC4,
                                                   sizeof(float) * 4);
        small_shared_stuff = new Vector4[TOTAL_SMALLSHAREDSTUFF_VEC4];
        // initialize with identity matrices
        for (uint i = 0; i <= NORMAL_ANIMMASK; i++)
        {
            // Fills all 128 animation slots with identity rows, so the no-animation values 0 and 1
            // and any unset animation draw untransformed.
            small_shared_stuff[i * 3] = new Vector4(1, 0, 0, 0);
            small_shared_stuff[i * 3 + 1] = new Vector4(0, 1, 0, 0);
            small_shared_stuff[i * 3 + 2] = new Vector4(0, 0, 1, 0);
        }
        Debug.Assert(RNORMORTHOVECTORS_VEC4 == rnorm_ortho_vectors.Length);
        // The U/V vectors follow the animation rows, in the same order as rnorm_ortho_vectors.
        for (int i = 0; i < RNORMORTHOVECTORS_VEC4; i++)
            small_shared_stuff[RANIMMATRICES_VEC4 + i] = rnorm_ortho_vectors[i];
        // Uploads the initial table; later animation changes go up through
        // _SetAnimationMatrix_Flush.
        gb_small_shared_stuff.SetData(small_shared_stuff);

        // Indexed by transparent_sides; each pair is (opaque pass, transparent pass), with -1
        // meaning that draw is skipped.
        shader_passes = new (int, int)[11];
        shader_passes[0] = (GetPass(faceOpaqueMaterial, "OPAQUE_TWO_SIDED"), -1);
        // Kind 1 (opaque front, transparent back) draws the front with the opaque material and the
        // back with the transparent one.
        shader_passes[1] = (GetPass(faceOpaqueMaterial, "FRONT_OPAQUE_BACK_CULLED"),
                            GetPass(faceTransparentMaterial, "FRONT_CULLED_BACK_TRANSPARENT"));
        shader_passes[2] = (-1, GetPass(faceTransparentMaterial, "TRANSPARENT_TWO_SIDED"));
        shader_passes[3] = (GetPass(faceOpaqueMaterial, "FRONT_OPAQUE_BACK_DEPTHONLY"),
                            GetPass(faceTransparentMaterial, "FRONT_CULLED_BACK_TRANSPARENT"));
        shader_passes[4] = (GetPass(faceOpaqueMaterial, "FRONT_CULLED_BACK_DEPTHONLY"),
                            GetPass(faceTransparentMaterial, "TRANSPARENT_TWO_SIDED"));
        shader_passes[5] = (GetPass(faceOpaqueMaterial, "DEPTHONLY_TWO_SIDED"),
                            GetPass(faceTransparentMaterial, "TRANSPARENT_TWO_SIDED"));
        // Pseudo-opaque depth passes are stored 100 lower, so a pass p becomes p - 100, which the
        // draw loop detects as below -1 and restores by adding 100.
        shader_passes[7] = (GetPass(faceTransparentMaterial, "DEPTH_PSEUDOOPAQUE_TWO_SIDED") - 100,
                            GetPass(faceTransparentMaterial, "PSEUDOOPAQUE_TWO_SIDED"));
        shader_passes[8] = (GetPass(faceTransparentMaterial, "DEPTH_FRONT_PSEUDOOPAQUE_BACK_CULLED") - 100,
                            shader_passes[2].Item2);
        // Kind 9 keeps -101, a pseudo-opaque marker with no depth draw; the draw loop's check for
        // at least -100 excludes it.
        shader_passes[9] = (-101, shader_passes[2].Item2);
        // Kind 10 (passthrough) draws only through the opaque material.
        shader_passes[10] = (GetPass(faceOpaqueMaterial, "PASSTHROUGH_MAT"), -1);

        // One set of buffers is shared by every camera; CameraPreCull attaches them per camera.
        cmdbuf_opaque = new CommandBuffer { name = "BigMesh-opaque" };
        cmdbuf_transparent = new CommandBuffer { name = "BigMesh-transparent" };
        cmdbuf_pseudoopaque = new CommandBuffer { name = "BigMesh-pseudoopaque" };
        cmdbuf_shadows = new CommandBuffer { name = "BigMesh-shadows" };

        // Compute helper used to refresh per-vertex light data when the light direction changes
        // and high quality is off.
        ldr = new HugeSketchInternal.LightDirectionRecomputer(
            hsComputeShader, "RecomputeLightDirection");

        my_cameras = new HashSet<Camera>();

        // Command buffers are rebuilt from the pre-cull callback; passthrough changes only
        // invalidate them.
        Camera.onPreCull += CameraPreCull;
        PassthroughMeshObj.onChangePassthrough += InvalidateCmdbufs;
        // Forces the first pre-cull to run a full update, binding buffers for the edge groups.
        pending_updates = true;

        // Sets the global shadow and ambient defaults unless another call already set them.
        InitializeGlobalProperties();
    }

    //--- destruction
    static void ReleaseMe(ComputeBuffer cb)
    {
        // Each ReleaseMe overload accepts null, so OnDestroy can run on a partly initialised
        // component.
        if (cb != null)
            cb.Release();
    }

    static void ReleaseMe(GraphicsBuffer gb)
    {
        if (gb != null)
            gb.Release();
    }

    static void ReleaseMe(CommandBuffer cmdbuf)
    {
        if (cmdbuf != null)
            cmdbuf.Release();
    }

    static void ReleaseMe(Material mat)
    {
        if (mat != null)
            Destroy(mat);
    }

    static void ReleaseMe(Mesh mesh)
    {
        if (mesh != null)
            Destroy(mesh);
    }

    static void ReleaseMe(HugeSketchInternal.ComputeBuffersUVQ cb)
    {
        if (cb != null)
            cb.Release();
    }

    private void OnDestroy()
    {
        // Unsubscribes first, so no later pre-cull callback uses the buffers released below.
        Camera.onPreCull -= CameraPreCull;
        PassthroughMeshObj.onChangePassthrough -= InvalidateCmdbufs;
        if (my_cameras != null)
        {
            // Destroyed cameras are skipped; cmdbuf_shadows is not attached here, as it is handed
            // out by BuildShadowCommandBuffer.
            foreach (var cam in my_cameras)
                if (cam != null)
                {
                    cam.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, cmdbuf_opaque);
                    cam.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, cmdbuf_transparent);
                    cam.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, cmdbuf_pseudoopaque);
                }
            my_cameras = null;
        }

        ReleaseMe(cmdbuf_pseudoopaque);
        ReleaseMe(cmdbuf_transparent);
        ReleaseMe(cmdbuf_opaque);
        ReleaseMe(cmdbuf_shadows);
        ReleaseMe(gb_small_shared_stuff);

        // Releases per-group GPU objects; groups never flushed on the main thread have null
        // members, which ReleaseMe tolerates.
        if (m_bigmeshes != null)
        {
            foreach (MeshInfo bm in m_bigmeshes)
            {
                // Only face groups own mesh collider data.
                var rg = bm.adder as HugeSketchInternal.AddRemoveFaces;
                if (rg != null)
                    rg.DisposeMeshColliderData();
                ReleaseMe(bm.mesh);
                ReleaseMe(bm.rendering_material_o);
                ReleaseMe(bm.rendering_material_t);
                ReleaseMe(bm.gb_MaterialPairColorOrTexID);
                ReleaseMe(bm.cb_texcoords);
                hqedgesbuilder.Release(bm);
            }
        }
        ReleaseMe(shadow_depth_rendering_mat1);
        ReleaseMe(shadow_depth_rendering_mat2);
    }
    //---- ^^^^^

    //---- Mesh operations ----
    void MainThreadFlushGeometry()
    {
        // Read on every call so a moved transform rebuilds the command buffers even when no
        // geometry changed.
        Matrix4x4 matrix = transform.localToWorldMatrix;

        // A pending update syncs the group list, materials and geometry; otherwise only a changed
        // transform matrix leads to a rebuild.
        if (pending_updates)
        {
            // Cleared before locking, so a Flush raised by another thread during this pass sets it
            // again and is handled next frame.
            pending_updates = false;
            lock (updates_lock)
            {
                // Adopts the newest group list, including groups appended since the last flush.
                m_bigmeshes = th_bigmeshes;

                for (int i = 0; i < m_bigmeshes.Length; i++)
                {
                    var bigmesh = m_bigmeshes[i];
                    uint[] material_pair_data = null;

                    // Each group gets its own copies of the face materials carrying its z-offset
                    // slope and unit, so groups with different zshift can share a shader.
                    Material MkMaterial(Material base_mat)
                    {
                        var new_mat = new Material(base_mat);
                        Vector2 zshift_vector = GetZShiftVectorFromIndex(bigmesh.zshift);
                        new_mat.SetFloat(_prop_MZOffsetSlope, zshift_vector.x);
                        new_mat.SetFloat(_prop_MZOffsetUnit, zshift_vector.y);
                        return new_mat;
                    }

                    // transparent_sides of 0 or more marks a face group; the edge groups were
                    // fully set up in Awake.
                    if (bigmesh.transparent_sides >= 0)   // initialized
                    {
                        // Groups appended by Th_BuildMaterialPair carry no Unity objects; mesh,
                        // materials, buffers and property block are created here on the main
                        // thread.
                        if (bigmesh.mesh == null)
                        {
                            var t = shader_passes[bigmesh.transparent_sides];
                            int pass_o = t.Item1, pass_t = t.Item2;
                            // An opaque material is needed unless the pass is -1 or -101; a
                            // transparent one only for a real transparent pass.
                            if (pass_o != -1 && pass_o != -101)
                                bigmesh.rendering_material_o = MkMaterial(faceOpaqueMaterial);
                            if (pass_t >= 0)
                                bigmesh.rendering_material_t = MkMaterial(faceTransparentMaterial);
                            bigmesh.mesh = new Mesh
                            {
                                name = "BigMesh " + i + " (" + bigmesh.transparent_sides + " transparent sides)"
                            };
                            bigmesh.cb_texcoords = new HugeSketchInternal.ComputeBuffersUVQ();
                            bigmesh.mpb = new MaterialPropertyBlock();
                            bigmesh.materials_updated = true;
                        }

                        // Rebuilds the material-pair table when this group's pairs changed or when
                        // every group must refresh, e.g. after HighQuality toggles.
                        if (bigmesh.materials_updated || must_refresh_all_materials)
                        {
                            if (material_pair_data == null)
                                material_pair_data = new uint[NUM_MATPAIR * 4];

                            // Pairs are allocated upward from index 0, so the first null entry
                            // ends the used part. Three entries followed by a null give 48 bytes;
                            // a null at index 0 still keeps one 16-byte entry; no null keeps all
                            // 512 entries, 8192 bytes.
                            int size = 512 * 16;
                            for (int i2 = 0; i2 < NUM_MATPAIR; i2++)
                            {
                                var mp = bigmesh.material_pairs[i2];
                                if (mp == null)
                                {
                                    size = (i2 > 0 ? i2 : 1) * 16;
                                    // Freed entries before the first null are still packed; their
                                    // null materials pack as the gray default.
                                    break;
                                }
                                uint m1 = PackColorOrTexId(bigmesh, mp.hsmat1);
                                uint m2 = PackColorOrTexId(bigmesh, mp.hsmat2);
                                // Bit 0 copies AltStemColor; bit 16 is set when NoReceivesShadows
                                // is absent.
                                uint flags = (uint)(mp.face_flags & 1);
                                if ((mp.face_flags & 2) == 0)
                                    flags |= 0x10000;
                                material_pair_data[i2 * 4 + 0] = m1;
                                material_pair_data[i2 * 4 + 1] = m2;
                                material_pair_data[i2 * 4 + 2] = flags;
                            }

                            // The constant buffer is recreated only when its byte size changes;
                            // each element is one 16-byte pair record.
                            if (bigmesh.gb_bytesize_MaterialPairColorOrTexID != size)
                            {
                                ReleaseMe(bigmesh.gb_MaterialPairColorOrTexID);
                                bigmesh.gb_MaterialPairColorOrTexID = new GraphicsBuffer(
                                    GraphicsBuffer.Target.Constant, size / 16, 16);
                                bigmesh.gb_bytesize_MaterialPairColorOrTexID = size;
                            }
                            // Copies size / 4 uints, e.g. 48 bytes is 12 uints covering three
                            // pairs.
                            bigmesh.gb_MaterialPairColorOrTexID.SetData(material_pair_data, 0, 0, size / 4);

                            // Clearing the block drops textures of uninstalled slots; slots
                            // without a texture keep a zero size in GlobMatTexSizes.
                            bigmesh.mpb.Clear();
                            Array.Clear(glob_mat_tex_size, 0, NUM_TEXTURES);
                            foreach (var (hstex, index) in bigmesh.textures_installed)
                            {
                                Texture tex = hstex.TextureOrGray;
                                bigmesh.mpb.SetTexture(_prop_GlobMatTexN[index], tex);
                                glob_mat_tex_size[index] = hstex.texsize;
                            }
                            bigmesh.mpb.SetVectorArray(_prop_GlobMatTexSizes, glob_mat_tex_size);

                            bigmesh.materials_updated = false;
                        }
                    }

                    // Every group's adder uploads its pending geometry; high-quality edge buffers
                    // are dropped first, because they were built from the old index buffer.
                    if (must_flush)
                    {
                        hqedgesbuilder.Modifying(bigmesh);
                        bigmesh.adder.MainThreadFlush(bigmesh.mesh, bigmesh.cb_texcoords,
                                                      out bigmesh.nonempty, out bigmesh.bounds);
                        // New or changed vertices need their light data recomputed in the rebuild
                        // below.
                        update_light_direction = true;
                    }

                    // Rebinds on every pending update, which also restores buffers erased by the
                    // Clear above.
                    if (bigmesh.cb_texcoords != null && bigmesh.nonempty)
                    {
                        if (bigmesh.transparent_sides >= 0)
                        {
                            bigmesh.mpb.SetConstantBuffer(
                                _prop_CBufMaterialPairColorOrTexID,
                                bigmesh.gb_MaterialPairColorOrTexID,
                                0, bigmesh.gb_bytesize_MaterialPairColorOrTexID);
                            bigmesh.mpb.SetInt(_prop_MTexCoordBackOffset,
                                               bigmesh.cb_texcoords.back_offset);
                            bigmesh.mpb.SetBuffer(_prop_TexCoordFrontBackUV,
                                                  bigmesh.cb_texcoords.UVs);
                            bigmesh.mpb.SetBuffer(_prop_TexCoordFrontBackQ,
                                                  bigmesh.cb_texcoords.Qs);
                            bigmesh.mpb.SetBuffer(_prop_MNormals,
                                                  bigmesh.cb_texcoords.MNormals);
                            bigmesh.mpb.SetBuffer(_prop_MCompactVertices,
                                                  bigmesh.cb_texcoords.MCompactVertices);
                        }
                        else
                        {
                            // Edge groups only need the Qs buffer, bound as MEdgeAnim.
                            bigmesh.mpb.SetBuffer(_prop_MEdgeAnim,
                                                  bigmesh.cb_texcoords.Qs);
                        }
                    }
                }

                // Reset inside the lock so a worker setting must_flush afterwards keeps its
                // request for the next pass.
                must_flush = false;
                intermediate_auto_flush = 0;
                must_refresh_all_materials = false;
            }

            // Geometry or materials may have changed, so the next BuildShadowCommandBuffer call
            // rebuilds the shadow draws.
            cmdbuf_shadows_needs_update = true;
        }
        else
        {
            // Nothing is pending and the transform hasn't moved since the last rebuild, so the
            // command buffers are still valid.
            if (matrix == update_cmdbufs_matrix)
                return;
        }
        update_cmdbufs_matrix = matrix;

        // Each main buffer starts from empty with the edge keywords, edge width, stem colour and
        // the shared constant buffer, so later draws in any of them see the same globals.
        void StartMainCmdbuf(CommandBuffer cmdbuf)
        {
            ClearCmdBuf(cmdbuf);
            cmdbuf.SetKeyword(KW.HShowEdges, edges_width.x > 0f);
            cmdbuf.SetKeyword(KW.HHighQuality, high_quality);
            cmdbuf.SetGlobalVector(_prop_MEdgeWidth, edges_width);
            cmdbuf.SetGlobalVector(_prop_AlternateStemColor, alternateStemColor.linear);
            cmdbuf.SetGlobalConstantBuffer(gb_small_shared_stuff, _prop_CBufHugeSketch, 0,
                                           TOTAL_SMALLSHAREDSTUFF_VEC4 * 16);
        }

        static void BEGIN_maincmdbuf(CommandBuffer cmdbuf)
        {
        }

        /* Push rendering commands on the current cmdbufs */
        StartMainCmdbuf(cmdbuf_opaque);
        StartMainCmdbuf(cmdbuf_transparent);
        StartMainCmdbuf(cmdbuf_pseudoopaque);
        // Passthrough geometry goes into the transparent buffer before any sketch draw.
        PassthroughMeshObj.DrawPassthroughMesh(cmdbuf_transparent);
        // A negative edge width means edges are drawn through HQEdgesBuilder instead of each face
        // shader's H_SHOW_EDGES path.
        bool hq_edges = edges_width.x < 0f;
        if (hq_edges)
            hqedgesbuilder.Setup(edges_width.x < -1f);
        // Light probe and main-light colour are sampled once per rebuild and only in high quality;
        // otherwise the zero values are never used.
        SphericalHarmonicsL2 sh = new SphericalHarmonicsL2();
        Color light_color = new Color();
        if (high_quality) {
            sh = HugeSketchInternal.MLightProbeUtility.GetSphericalHarmonicsL2(
                Vector3.up, light_probe_factor);
            light_color = GetMainLight().color * GetMainLight().intensity;
        }
        // Must come before any draw so the opaque buffer starts by binding the extra depth target.
        if (write_mcamera_depth_texture) {
            SetupCmdbufOpaqueForMCameraDepthTexture0();
        }

        // Light data is recomputed per face group, identified by its index i, for non-empty groups
        // only.
        if (update_light_direction)
        {
            ldr.ClearAnimFlagsBuffer(m_bigmeshes.Length);
            for (int i = 0; i < m_bigmeshes.Length; i++)
            {
                var bigmesh = m_bigmeshes[i];
                if (bigmesh.nonempty && bigmesh.transparent_sides >= 0)
                    ldr.Recompute(bigmesh.cb_texcoords, light_direction, i);
            }
            update_light_direction = false;
        }

        // Draws are queued with a sort key and emitted in key order: opaque parts use 0,
        // transparent parts their transparent_sides, pseudo-opaque depth 40 + sides and colour 50
        // + sides, edges 99. Kind 8 at alpha 0.5 thus gives keys 48 and 58.
        List<(int, Action)> deferred_draw_calls = new();
        for (int i = 0; i < m_bigmeshes.Length; i++)
        {
            var bigmesh = m_bigmeshes[i];
            if (!bigmesh.nonempty)
                continue;

            // Edge groups draw with the shared edge material and their own property block.
            if (bigmesh.transparent_sides < 0)
            {
                // just draw with the plain edgeMaterial
                deferred_draw_calls.Add(
                    (99, delegate {
                        cmdbuf_opaque.DrawMesh(
                            mesh: bigmesh.mesh,
                            matrix: matrix,
                            material: edgeMaterial,
                            submeshIndex: 0,
                            shaderPass: 0,
                            properties: bigmesh.mpb);
                    }));
                continue;
            }

            {
                MaterialPropertyBlock mpb = bigmesh.mpb;
                // In high quality the SH coefficients and light colour go into each group's own
                // property block.
                if (high_quality) {
                    HugeSketchInternal.MLightProbeUtility.SetSHCoefficients(sh, mpb);
                    mpb.SetColor("MLightColor0", light_color);
                }

                (int pass_opaque, int pass_transparent) = shader_passes[bigmesh.transparent_sides];

                // Pseudo-opaque kinds 7-9: alpha 0 draws only their high-quality edges, alpha
                // below 1 goes through the pseudo-opaque buffer, and alpha 1 falls through using
                // the passes of kind sides - 7, i.e. 0, 1 or 2.
                if (pass_opaque < -1) {    // pseudo-opaque materials
                    Debug.Assert(bigmesh.transparent_sides >= 7);
                    if (pseudo_opaque_alpha == 0)
                    {
                        if (hq_edges)
                            hqedgesbuilder.Add(bigmesh);
                        continue;
                    }
                    else if (pseudo_opaque_alpha < 1)
                    {
                        // Kind 9 carries -101 and has no depth pass, so only its colour draw is
                        // queued.
                        if (pass_opaque >= -100)
                            deferred_draw_calls.Add(
                                (bigmesh.transparent_sides + 40, delegate {
                                    BEGIN_maincmdbuf(cmdbuf_pseudoopaque);
                                    cmdbuf_pseudoopaque.DrawMesh(
                                        mesh: bigmesh.mesh,
                                        matrix: matrix,
                                        material: bigmesh.rendering_material_t,
                                        submeshIndex: 0,
                                        shaderPass: pass_opaque + 100,
                                        properties: mpb);
                                }));

                        deferred_draw_calls.Add(
                             (bigmesh.transparent_sides + 50, delegate
                             {
                                 BEGIN_maincmdbuf(cmdbuf_pseudoopaque);
                                 // Passes the current pseudo-opaque alpha to the colour pass of
                                 // each such draw.
                                 cmdbuf_pseudoopaque.SetGlobalFloat(Prop.MPostProcessFixAlpha, pseudo_opaque_alpha);
                                 cmdbuf_pseudoopaque.DrawMesh(
                                     mesh: bigmesh.mesh,
                                     matrix: matrix,
                                     material: bigmesh.rendering_material_t,
                                     submeshIndex: 0,
                                     shaderPass: pass_transparent,
                                     properties: mpb);
                             }));

                        if (hq_edges)
                            hqedgesbuilder.Add(bigmesh);
                        continue;
                    }
                    else
                        (pass_opaque, pass_transparent)
                            = shader_passes[bigmesh.transparent_sides - 7];
                }

                // Passthrough groups (kind 10) draw at once instead of being queued, so they come
                // before every sorted draw in the opaque buffer.
                if (pass_opaque >= 0)
                {
                    if (bigmesh.transparent_sides != 10)
                        deferred_draw_calls.Add((0, delegate {
                            BEGIN_maincmdbuf(cmdbuf_opaque);
                            cmdbuf_opaque.DrawMesh(
                                mesh: bigmesh.mesh,
                                matrix: matrix,
                                material: bigmesh.rendering_material_o,
                                submeshIndex: 0,
                                shaderPass: pass_opaque,
                                properties: mpb);
                        }));
                    else
                    {
                        BEGIN_maincmdbuf(cmdbuf_opaque);
                        cmdbuf_opaque.DrawMesh(
                            mesh: bigmesh.mesh,
                            matrix: matrix,
                            material: bigmesh.rendering_material_o,
                            submeshIndex: 0,
                            shaderPass: pass_opaque,
                            properties: mpb);
                    }
                }
                // The transparent part of any kind goes into the transparent buffer with key equal
                // to its kind.
                if (pass_transparent >= 0)
                    deferred_draw_calls.Add((bigmesh.transparent_sides, delegate {
                        BEGIN_maincmdbuf(cmdbuf_transparent);
                        // Each transparent draw resets this global to 1, undoing the value set by
                        // pseudo-opaque draws.
                        cmdbuf_transparent.SetGlobalFloat(Prop.MPostProcessFixAlpha, 1f);    // opaque parts only
                        cmdbuf_transparent.DrawMesh(
                            mesh: bigmesh.mesh,
                            matrix: matrix,
                            material: bigmesh.rendering_material_t,
                            submeshIndex: 0,
                            shaderPass: pass_transparent,
                            properties: mpb);
                    }));

                if (hq_edges)
                    hqedgesbuilder.Add(bigmesh);
            }
        }

        // Sorting only orders draws within each buffer, since each entry writes to a fixed buffer.
        deferred_draw_calls.Sort((t1, t2) => t1.Item1.CompareTo(t2.Item1));

        foreach ((int _, Action act) in deferred_draw_calls)
            act();

        // Edge draws are appended to the opaque buffer after all face draws, and their buffers are
        // built first if needed.
        if (hq_edges)
            hqedgesbuilder.Flush(this, matrix);

        CompleteCmdbuf(cmdbuf_opaque);
        CompleteCmdbuf(cmdbuf_transparent);
        CompleteCmdbuf(cmdbuf_pseudoopaque);
    }
    //---- vvv

    public static int _GuessZShifts(uint counter) {
        uint result = 0;
        for ( int i=0; i<10; i++ )
            if ( ( counter & ( 1 << i ) ) != 0 )
                result |= ( 1U << ( 9 - i ) );
        return 3 + (int)( result % 26 );
    }

    public static int _GuessZShifts(System.Random rand) {
        // Returns 3..27, since the upper bound of Next is exclusive.
        return rand.Next(3, 28);
    }

    /// <summary>
    /// zshift 0 gives (0.5, 0.5), 14 gives (0.55, 1.5) and 28 gives (0.6, 2.5) as slope and unit of
    /// the depth offset.
    /// </summary>
    static Vector2 GetZShiftVectorFromIndex(int zshift)
    {
        float f = zshift / 28f;   /* in [0, 1] */
        return new Vector2(0.1f, 2f) * f + new Vector2(0.5f, 0.5f);
    }

    /// <summary>
    /// Allocates a temporary float texture at camera size (-1, -1), clears it to 1 and binds it as
    /// a second colour target next to the camera target and depth; its samples are resolved on
    /// store.
    /// </summary>
    void SetupCmdbufOpaqueForMCameraDepthTexture0() {
        RenderTextureDescriptor rtd = new RenderTextureDescriptor(-1, -1, UnityEngine.Experimental.Rendering.GraphicsFormat.R32_SFloat, 0);
        rtd.msaaSamples = QualitySettings.antiAliasing;
        rtd.bindMS = false;
        cmdbuf_opaque.GetTemporaryRT(_prop_MCameraDepthTexture0, rtd);

        // Sets _CameraDepthTexture_TexelSize ourselves, because it seems whether Unity updates
        // it sometimes depends on unrelated subtle factors, like the v-sync setting.
        float w, h, flip;
        // In XR the size comes from the scaled eye texture and the Y flip flag is 1; otherwise it
        // uses the main camera's pixel size with no flip.
        if (XRSettings.enabled) {
            w = (int)(XRSettings.eyeTextureDesc.width * XRSettings.eyeTextureResolutionScale);
            h = (int)(XRSettings.eyeTextureDesc.height * XRSettings.eyeTextureResolutionScale);
            flip = 1f;
        }
        else {
            w = Camera.main.pixelWidth;
            h = Camera.main.pixelHeight;
            flip = 0f;
        }
        cmdbuf_opaque.SetGlobalVector("_CameraDepthTexture_TexelSize",
                                      new Vector4(1f / w, 1f / h, w, h));

        cmdbuf_opaque.SetGlobalFloat("_MCameraDepthTexture0_Hack_FlipY", flip);

        cmdbuf_opaque.SetRenderTarget(new RenderTargetBinding(
                new RenderTargetIdentifier(_prop_MCameraDepthTexture0),
                RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store,
                BuiltinRenderTextureType.None,
                RenderBufferLoadAction.DontCare, RenderBufferStoreAction.DontCare));

        // Clears colour only, to white, leaving depth untouched.
        cmdbuf_opaque.ClearRenderTarget(false, true, new Color(1, 1, 1, 1));

        cmdbuf_opaque.SetRenderTarget(new RenderTargetBinding(
                new RenderTargetIdentifier[] {
                    new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget),
                    new RenderTargetIdentifier(_prop_MCameraDepthTexture0) },
                new RenderBufferLoadAction[] { RenderBufferLoadAction.Load,
                                               RenderBufferLoadAction.Load },
                new RenderBufferStoreAction[] { RenderBufferStoreAction.Store,
                                                RenderBufferStoreAction.Resolve },
                BuiltinRenderTextureType.CameraTarget,
                RenderBufferLoadAction.Load, RenderBufferStoreAction.Store));
    }


    /// <summary>
    /// Disabled cameras are ignored unless they carry a DrawMeshCamera component.
    /// </summary>
    private void CameraPreCull(Camera cam)
    {
        if (!cam.enabled && !cam.GetComponent<DrawMeshCamera>())
            return;

        // force initialization the first time a camera go through this function
        if (!my_cameras.Contains(cam))
        {
            Debug.Log("HugeSketch " + gameObject.name + " starting on camera " + cam.gameObject.name);
            // Destroyed cameras are pruned before the new one is added, keeping the set from
            // growing across camera changes.
            my_cameras.RemoveWhere(c => c == null || c.gameObject == null);
            my_cameras.Add(cam);

            cam.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, cmdbuf_opaque);
            cam.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, cmdbuf_transparent);
            cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, cmdbuf_pseudoopaque);
        }

        // With several cameras, the geometry flush and command-buffer rebuild run only for the
        // first camera of each frame.
        if (Time.frameCount == prev_frame_count)
            return;
        prev_frame_count = Time.frameCount;

        DoPreCull();
    }

    private int prev_frame_count;

    private void DoPreCull()
    {
        MainThreadFlushGeometry();
        actionAfterFirstPreCull?.Invoke(this);
    }

    /// <summary>
    /// Pseudo-opaque groups cast shadows only when pseudo_opaque_alpha is at least this value;
    /// SetPseudoOpaqueAlpha watches crossings of it.
    /// </summary>
    const float PSEUDO_OPAQUE_ALPHA_SHADOW_THRESHOLD = 0.3973f;

    /// <summary>
    /// Returns the cached shadow buffer unless it was marked stale; the caller decides where to
    /// execute it. Groups are drawn in reverse order with the identity matrix.
    /// </summary>
    public CommandBuffer BuildShadowCommandBuffer()
    {
        if (cmdbuf_shadows_needs_update)
        {
            if (shadow_depth_rendering_mat1 == null)
                shadow_depth_rendering_mat1 = new Material(shadowVSMDepthShader);

            ClearCmdBuf(cmdbuf_shadows);
            MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            lock (updates_lock)
            {
                for (int i = m_bigmeshes.Length - 1; i >= 0; --i)
                {
                    var bigmesh = m_bigmeshes[i];
                    if (!bigmesh.nonempty)
                        continue;

                    Material rendering_material = shadow_depth_rendering_mat1;
                    int pass;
                    bool dithering = false;

                    // Pass 0 is a plain depth draw; pass 1 also samples material pairs and
                    // textures for cutout.
                    switch (bigmesh.transparent_sides)
                    {
                        case -1:    // edges
                            continue;
                        case 0:     // OPAQUE_OCO
                            pass = 0;
                            break;
                        case 7:     // PSEUDOOPAQUE_OCO
                            // Below the threshold pseudo-opaque faces cast no shadow; at full
                            // alpha kind 7 draws plain depth, otherwise dithered cutout.
                            if (pseudo_opaque_alpha < PSEUDO_OPAQUE_ALPHA_SHADOW_THRESHOLD)
                                continue;
                            pass = pseudo_opaque_alpha < 1f ? 1 : 0;
                            dithering = true;
                            break;
                        case 8: case 9:     // PSEUDOOPAQUE_OTC, PSEUDOOPAQUE_OTT
                            if (pseudo_opaque_alpha < PSEUDO_OPAQUE_ALPHA_SHADOW_THRESHOLD)
                                continue;
                            pass = 1;
                            dithering = true;
                            break;
                        case 10:    // PASSTHROUGH_PT
                            pass = 0;
                            // Passthrough uses a second material with MCull set, created on first
                            // need.
                            if (shadow_depth_rendering_mat2 == null) {
                                shadow_depth_rendering_mat2 = new Material(shadowVSMDepthShader);
                                shadow_depth_rendering_mat2.SetFloat(_prop_MCull, 1f);
                            }
                            rendering_material = shadow_depth_rendering_mat2;
                            break;
                        // Kinds 1-5 contain a transparent or cutout side and draw with the cutout
                        // pass.
                        default:
                            /* TRANSPARENT_OOT , TRANSPARENT_OTT */
                            pass = 1;
                            break;
                    }

                    mpb.SetFloat(Prop.MShadowForceDithering, dithering ? 1f : 0f);
                    mpb.SetBuffer(_prop_MCompactVertices, bigmesh.cb_texcoords.MCompactVertices);
                    mpb.SetBuffer(_prop_MNormals, bigmesh.cb_texcoords.MNormals);

                    if (pass == 1)   // cutout
                    {
                        mpb.SetConstantBuffer(_prop_CBufMaterialPairColorOrTexID,
                                              bigmesh.gb_MaterialPairColorOrTexID,
                                              0, bigmesh.gb_bytesize_MaterialPairColorOrTexID);
                        mpb.SetBuffer(_prop_TexCoordFrontBackUV,
                                      bigmesh.cb_texcoords.UVs);
                        mpb.SetBuffer(_prop_TexCoordFrontBackQ,
                                      bigmesh.cb_texcoords.Qs);
                        mpb.SetInt(_prop_MTexCoordBackOffset,
                                   bigmesh.cb_texcoords.back_offset);
                        // Only textures that have transparent pixels are bound; other slots stay
                        // at size zero.
                        Array.Clear(glob_mat_tex_size, 0, NUM_TEXTURES);
                        foreach (var (hstex, texindex) in bigmesh.textures_installed)
                            if (hstex.any_transparent_pixels)
                            {
                                mpb.SetTexture(_prop_GlobMatTexN[texindex], hstex.TextureOrGray);
                                glob_mat_tex_size[texindex] = hstex.texsize;
                            }
                        mpb.SetVectorArray(_prop_GlobMatTexSizes, glob_mat_tex_size);
                    }

                    cmdbuf_shadows.DrawMesh(
                        mesh: bigmesh.mesh,
                        matrix: Matrix4x4.identity,
                        material: rendering_material,
                        submeshIndex: 0,
                        shaderPass: pass,
                        properties: mpb);
                    // One property block is reused for every group, so it is cleared after each
                    // draw.
                    mpb.Clear();
                }
                cmdbuf_shadows_needs_update = false;
            }

            CompleteCmdbuf(cmdbuf_shadows);
        }

        return cmdbuf_shadows;
    }

    static void ClearCmdBuf(CommandBuffer cmdbuf)
    {
        cmdbuf.Clear();
    }

    static void CompleteCmdbuf(CommandBuffer cmdbuf)
    {
    }

    /// <summary>
    /// Changing the value rebuilds the command buffers; moving from a negative first value to a
    /// non-negative one, e.g. (-1.6, 2.6) to (1.6, 2.6), also frees every group's high-quality edge
    /// buffers.
    /// </summary>
    public (float, float) EdgesWidth {   // a positive first value shows the edges; a negative one selects high-quality edges
        get {
            return (edges_width.x, edges_width.y);
        }
        set
        {
            if (value != (edges_width.x, edges_width.y)) {
                bool was_disabled = edges_width.x < 0f;
                (edges_width.x, edges_width.y) = value;

                InvalidateCmdbufs();

                if (was_disabled && edges_width.x >= 0f) {
                    foreach (var bigmesh in m_bigmeshes)
                        hqedgesbuilder.Release(bigmesh);
                }
            }
      }
    }

    /// <summary>
    /// Toggling quality refreshes every group's material table and requests a full geometry flush.
    /// </summary>
    public bool HighQuality {
        get {
            return high_quality;
        }
        set {
            if (value != high_quality) {
                high_quality = value;
                must_refresh_all_materials = true;
                Flush();
            }
      }
    }

    /// <summary>
    /// The extra depth target is only set up during a rebuild, so a change invalidates the command
    /// buffers.
    /// </summary>
    public bool WriteMCameraDepthTexture0 {
        get {
            return write_mcamera_depth_texture;
        }
        set {
            if (value != write_mcamera_depth_texture) {
                write_mcamera_depth_texture = value;
                InvalidateCmdbufs();
            }
      }
    }

    static Light _main_light;

    /// <summary>
    /// Cached across instances: the brightest active directional light found by a scene search. The
    /// search runs again once the cached light is destroyed, since Unity compares destroyed objects
    /// equal to null.
    /// </summary>
    public static Light GetMainLight()
    {
        if (_main_light == null)
        {
            foreach (Light l in FindObjectsOfType<Light>())
                if (l.isActiveAndEnabled && l.type == LightType.Directional
                    && (_main_light == null || _main_light.intensity < l.intensity))
                    _main_light = l;
            if (_main_light == null)
                Debug.LogError("HugeSketch: main light not found!");
        }
        return _main_light;
    }

    /// <summary>
    /// A zero matrix differs from the transform matrix, so the next pre-cull rebuilds the command
    /// buffers.
    /// </summary>
    void InvalidateCmdbufs()
    {
        update_cmdbufs_matrix = Matrix4x4.zero;
    }

    /// <summary>
    /// A property ID still at 0 means the matching setter has never run, so defaults never
    /// overwrite an earlier call.
    /// </summary>
    void InitializeGlobalProperties()
    {
        if (_prop_MVSMEnableShadows == 0)
            SetGlobalShadows(1f);

        if (_prop_MAmbientLightingFactors == 0)
            SetGlobalAmbientLight(0.5f);
    }

    static int _prop_MVSMEnableShadows;
    static int _prop_MVSMDarkerAreas;
    static int _prop_MAmbientLightingFactors;

    /// <summary>
    /// fraction &gt; 0 enables shadows and sets MVSMDarkerAreas to (1 - fraction, (1 -
    /// fraction)^0.75): 1 gives (0, 0), 0.5 gives about (0.5, 0.595). At 0 only the enable value
    /// changes.
    /// </summary>
    public static void SetGlobalShadows(float fraction)
    {
        if (_prop_MVSMEnableShadows == 0)
        {
            _prop_MVSMDarkerAreas = Shader.PropertyToID("MVSMDarkerAreas");
            _prop_MVSMEnableShadows = Shader.PropertyToID("MVSMEnableShadows");
        }

        bool enable_shadows = fraction > 0;
        int MCASTSHADOWS_SIGN = enable_shadows ? 0x10000 : 0;
        Shader.SetGlobalInt(_prop_MVSMEnableShadows, MCASTSHADOWS_SIGN);
        if (enable_shadows)
        {
            float f = 1 - fraction;
            Shader.SetGlobalVector(_prop_MVSMDarkerAreas,
                                   new Vector4(f, Mathf.Pow(f, 0.75f), 0, 0));
        }
    }

    /// <summary>
    /// For the default 0.5: ambient becomes 0.5^1.2 ≈ 0.435, x ≈ 0.642, y ≈ 0.962, giving (0.642,
    /// 0.00251); the light probe factor becomes about 0.871. An ambient of 1 gives x = 1, y = 1.47
    /// and factor 2.
    /// </summary>
    public void SetGlobalAmbientLight(float ambient)
    {
        if (_prop_MAmbientLightingFactors == 0)
            _prop_MAmbientLightingFactors = Shader.PropertyToID("MAmbientLightingFactors");

        ambient = Mathf.Pow(ambient, 1.2f);
        var (x, y) = ((-0.84f * ambient + 1.84f) * ambient, 0.57f + 0.9f * ambient);

        float b = x;
        float two_invma = (y - x) / 127.5f;
        Shader.SetGlobalVector(_prop_MAmbientLightingFactors,
                               new Vector2(b, two_invma));

        float new_light_probe_factor = Mathf.Lerp(0f, 2f, ambient);
        if (new_light_probe_factor != light_probe_factor)
        {
            light_probe_factor = new_light_probe_factor;
            if (high_quality)
                InvalidateCmdbufs();
        }
    }

    /// <summary>
    /// In high quality, probe data is read during command-buffer rebuilds, so new probes need one.
    /// </summary>
    public void LightProbesUpdated()
    {
        if (high_quality)
            InvalidateCmdbufs();
    }

    public float GetPseudoOpaqueAlpha() => pseudo_opaque_alpha;
    /// <summary>
    /// Marks shadows stale only when the value crosses the shadow threshold, e.g. 0.5 to 0.3; 0.5
    /// to 0.8 only rebuilds the main command buffers.
    /// </summary>
    public void SetPseudoOpaqueAlpha(float new_value, out bool must_recompute_shadows)
    {
        must_recompute_shadows = false;
        if (pseudo_opaque_alpha != new_value)
        {
            if ((pseudo_opaque_alpha < PSEUDO_OPAQUE_ALPHA_SHADOW_THRESHOLD)
                != (new_value < PSEUDO_OPAQUE_ALPHA_SHADOW_THRESHOLD))
            {
                cmdbuf_shadows_needs_update = true;
                must_recompute_shadows = true;
            }
            pseudo_opaque_alpha = new_value;
            InvalidateCmdbufs();
        }
    }

    /// <summary>
    /// Changes of squared length 1e-10 or less are ignored. High quality reads the global direction
    /// directly, while low quality needs the per-vertex light data recomputed during the next
    /// rebuild.
    /// </summary>
    public void SetLightDirection(Vector3 light_direction)
    {
        if ((light_direction - this.light_direction).sqrMagnitude > 1e-10f)
        {
            this.light_direction = light_direction;
            Vector4 common_direction = HugeSketchInternal.LightDirectionRecomputer
                                .ComputeMRevLightDirection(light_direction);
            Shader.SetGlobalVector(_prop_MRevLightDirection, common_direction);
            if (!high_quality)
            {
                /* high quality lights read their direction from _prop_MRevLightDirection directly */
                update_light_direction = true;
                InvalidateCmdbufs();
            }
        }
    }

    //---- API for th_ methods ----
    bool Th_MatPair_TryGet(HSMaterial hsmat1, HSMaterial hsmat2, int face_flags, out _MaterialPair value)
    {
        // TwoMats compares materials unordered, so (a, b) and (b, a) with the same flags find the
        // same pair.
        return _mat_pairs.TryGetValue(new TwoMats(hsmat1, hsmat2, face_flags), out value);
    }

    void Th_MatPair_Add(HSMaterial hsmat1, HSMaterial hsmat2, int face_flags, _MaterialPair value)
    {
        _mat_pairs[new TwoMats(hsmat1, hsmat2, face_flags)] = value;
    }

    void Th_MatPair_Remove(HSMaterial hsmat1, HSMaterial hsmat2, int face_flags)
    {
        _mat_pairs.Remove(new TwoMats(hsmat1, hsmat2, face_flags));
    }

    /// <summary>
    /// Dictionary of all assigned pairs across every face group; Th_RemoveMaterialPair removes
    /// entries when pairs are freed.
    /// </summary>
    Dictionary<TwoMats, _MaterialPair> _mat_pairs = new Dictionary<TwoMats, _MaterialPair>();

    /// <summary>
    /// First of three steps for replacing materials: marks every assigned pair using an old
    /// material, then Th_RemoveFaceIfReplacedMaterial removes faces of marked pairs, and
    /// Th_ReplaceMaterialsDone frees the marked pairs.
    /// </summary>
    public void Th_ReplaceMaterialsStart(HashSet<HSMaterial> old_materials)
    {
        lock (updates_lock)
        {
            var listbigmeshes = th_bigmeshes;

            foreach (var bigmesh in listbigmeshes)
            {
                if (bigmesh.material_pairs == null)
                    continue;
                // Marks from an earlier replacement are dropped so only the current set is used.
                bigmesh.incomplete_replacements = null;
                foreach (var matpair in bigmesh.material_pairs)
                {
                    if (matpair == null || !matpair.IsAssigned)
                        continue;
                    if (old_materials.Contains(matpair.hsmat1)
                        | old_materials.Contains(matpair.hsmat2))
                    {
                        Debug.Assert(bigmesh.material_pairs[matpair.materialpair_index] == matpair);
                        if (bigmesh.incomplete_replacements == null)
                            bigmesh.incomplete_replacements = new HashSet<uint>();
                        bigmesh.incomplete_replacements.Add(matpair.materialpair_index);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Frees every marked pair, which returns its entry to the free list and lowers texture usage,
    /// then requests a refresh of all material tables.
    /// </summary>
    public void Th_ReplaceMaterialsDone()
    {
        lock (updates_lock)
        {
            var listbigmeshes = th_bigmeshes;

            foreach (var bigmesh in listbigmeshes)
            {
                if (bigmesh.incomplete_replacements == null)
                    continue;
                foreach (var matpair_index in bigmesh.incomplete_replacements)
                {
                    var matpair = bigmesh.material_pairs[matpair_index];
                    Debug.Assert(matpair.materialpair_index == matpair_index);
                    Th_RemoveMaterialPair(bigmesh, matpair);
                }
                bigmesh.incomplete_replacements = null;
            }
        }

        MaterialsHaveBeenUpdated();
    }

    /// <summary>
    /// face_id2 is the mesh index. The low 9 bits of any vertex's packed data give the face's pair
    /// index, and faces of marked pairs are removed. Edge groups are never marked because their
    /// material_pairs is null.
    /// </summary>
    public bool Th_RemoveFaceIfReplacedMaterial(int face_id1, ushort face_id2)
    {
        MeshInfo bigmesh = th_bigmeshes[face_id2];
        var incomplete_replacements = bigmesh.incomplete_replacements;
        if (incomplete_replacements == null)
            return false;

        var adder = (HugeSketchInternal.AddRemoveFaces)bigmesh.adder;
        uint packed_matpair = adder.GetPackedInfoForRandomVertexOfFace(face_id1);
        uint matpair_index = packed_matpair & 0x1ff;
        if (!incomplete_replacements.Contains(matpair_index))
            return false;

        adder.Remove(face_id1);
        return true;
    }

    /// <summary>
    /// Drops the pair from the dictionary, releases texture slots whose usage reaches zero, and
    /// pushes the entry onto the free-list head. With head 5, freeing entry 2 stores 5 in entry 2
    /// and makes 2 the head.
    /// </summary>
    void Th_RemoveMaterialPair(MeshInfo bm, _MaterialPair matpair)
    {
        void Th_UninstallMaterial(HSMaterial hsmat)
        {
            if (hsmat.texture != null && bm.textures_installed.TryGetValue(hsmat.texture, out int tex))
            {
                Debug.Assert(bm.texture_usage_count[tex] > 0);
                bm.texture_usage_count[tex]--;
                if (bm.texture_usage_count[tex] == 0)
                    bm.textures_installed.Remove(hsmat.texture);
            }
        }

        bm.CheckValid();
        Debug.Assert(matpair.IsAssigned);
        int face_flags = matpair.face_flags;
        Th_MatPair_Remove(matpair.hsmat1, matpair.hsmat2, face_flags);
        Th_UninstallMaterial(matpair.hsmat1);
        Th_UninstallMaterial(matpair.hsmat2);
        // Read before InitUnassigned overwrites it with the old head.
        uint old_free_list = matpair.materialpair_index;
        matpair.InitUnassigned(bm.material_pairs_free_list);
        bm.material_pairs_free_list = old_free_list;
        bm.materials_updated = true;
        bm.CheckValid();
    }

    /// <summary>
    /// Halving search for the lowest clear bit. For used {0, 1, 3}, ~u ends in ...0100; the 2-bit
    /// test finds both low bits clear, shifts by 2 and returns 2.
    /// </summary>
    static int FirstUnusedIntLowerThan64(IEnumerable<int> used)
    {
        /* Returns lowest index of an unset bit.  The input contains integers below 64 that
         * are set to '1' in a ulong.
         */
        ulong u = 0;
        foreach (int x in used)
            u |= (ulong)1 << x;
        ulong v = ~u;
        int c = 0;
        if ((v & 0xffffffffu) == 0) { c += 32; v >>= 32; }
        if ((v & 0xffff) == 0) { c += 16; v >>= 16; }
        if ((v & 0xff) == 0) { c += 8; v >>= 8; }
        if ((v & 0x0f) == 0) { c += 4; v >>= 4; }
        if ((v & 0x03) == 0) { c += 2; v >>= 2; }
        if ((v & 0x01) == 0) { c += 1; v >>= 1; }
        return c;
    }

    /// <summary>
    /// A textured material packs its slot (bit 7 set when it uses Q), its alpha byte at bits 8-15
    /// and 0xff at bits 16-23; slot 3 with alpha 1 and Q gives 0xffff83. Otherwise the linear
    /// colour is premultiplied and packed as r, g, b, a bytes from low to high, e.g. opaque red is
    /// 0xff0000ff.
    /// </summary>
    static uint PackColorOrTexId(MeshInfo bm, HSMaterial hsmat)
    {
        if (hsmat == null)    // default color: gray
            return 0xff808080u;

        // A texture without a slot in this group falls back to the colour encoding.
        if (hsmat.texture != null && bm.textures_installed.TryGetValue(hsmat.texture, out int tex)) {
            if (hsmat.UsesTexcoordQ)
                tex |= 0x80;
            return (uint)(0xff0000 | Mathf.RoundToInt(hsmat.color.a * 255) << 8 | tex);
        }
        else {
            // premultiplied alpha
            Color color = hsmat.color.linear;
            color.r *= color.a;
            color.g *= color.a;
            color.b *= color.a;
            Color32 col = color;
            return (uint)(col.r | col.g << 8 | col.b << 16 | col.a << 24);
        }
    }

    /// <summary>
    /// Each side using a texture increments its slot's usage count; the texture must already be
    /// installed in this group, or the dictionary lookup throws.
    /// </summary>
    static void AddMatPair(MeshInfo bm, _MaterialPair matpair, HSMaterial hsmat1, HSMaterial hsmat2,
                            int face_flags)
    {
        HSMaterial Th_InstallMaterial(HSMaterial hsmat)
        {
            if (hsmat.texture != null)
            {
                int tex = bm.textures_installed[hsmat.texture];
                bm.texture_usage_count[tex]++;
            }
            return hsmat;
        }

        matpair.hsmat1 = Th_InstallMaterial(hsmat1);
        matpair.hsmat2 = Th_InstallMaterial(hsmat2);
        matpair.face_flags = face_flags;
    }

    /// <summary>
    /// Returns the existing pair for these materials and flags, or allocates one in a suitable
    /// group. The first lookup runs without the lock; allocation happens under it.
    /// </summary>
    _MaterialPair Th_BuildMaterialPair(HSMaterial hsmat1, HSMaterial hsmat2, int f)
    {
        if (!Th_MatPair_TryGet(hsmat1, hsmat2, f, out var matpair))
        {
            lock (updates_lock)
            {
                int transparent_sides;
                bool reversed = false;
                int zshift = f >> 2;
                var tt = (hsmat1.TransparencyKind, hsmat2.TransparencyKind);
                // Material pairs are stored with the more opaque side first, in the order O, T, C;
                // 'T','O' is swapped to kind 1 like 'O','T'.
                switch (tt)
                {
                    case ('O', 'O'): transparent_sides = 0; break;
                    case ('O', 'T'): transparent_sides = 1; break;
                    case ('O', 'C'): transparent_sides = 3; break;
                    case ('T', 'O'): transparent_sides = 1; reversed = true; break;
                    case ('T', 'T'): transparent_sides = 2; break;
                    case ('T', 'C'): transparent_sides = 4; break;
                    case ('C', 'O'): transparent_sides = 3; reversed = true; break;
                    case ('C', 'T'): transparent_sides = 4; reversed = true; break;
                    case ('C', 'C'): transparent_sides = 5; break;
                    default: throw new Exception("missing transparency case in Th_BuildMaterialPair");
                }
                /* If any side is passthrough, use the passthrough kind (10). */
                if ((hsmat1.flags & HSMaterial.EFlags.Passthrough) != 0 || (hsmat2.flags & HSMaterial.EFlags.Passthrough) != 0) {
                    transparent_sides = 10;
                    reversed = (hsmat1.flags & HSMaterial.EFlags.Passthrough) == 0;
                }
                if (reversed)
                {
                    HSMaterial temp = hsmat1; hsmat1 = hsmat2; hsmat2 = temp;
                }
                // Pseudo-opacity on the first material turns kinds 0-2 into 7-9.
                if ((hsmat1.flags & HSMaterial.EFlags.PseudoOpacity) != 0 && transparent_sides <= 2)
                    transparent_sides += 7;

                HSTexture tex1 = hsmat1.texture, tex2 = hsmat2.texture;

                /**** Search a group of vertices (MeshInfo) that has the requested shape
                 **** and accepts two new textures ****/

                int round_robin = round_robin_install_matpair;
                int round_robin_n = -1;
                int round_robin_nn = -1;
                MeshInfo[] listbigmeshes = th_bigmeshes;
                MeshInfo bm;
                // Round-robin from the last group used: a group with matching kind and zshift, a
                // free entry and no texture to add wins at once. Otherwise the last group seen
                // needing one new slot is kept, else one needing two; after a full cycle, e.g.
                // starting at 3 of 5 and checking 3, 4, 0, 1, 2, the fallback is used or a new
                // group is appended.
                while (true)
                {
                    bm = listbigmeshes[round_robin];
                    if (bm.transparent_sides == transparent_sides && bm.zshift == zshift &&
                        bm.material_pairs_free_list != NUM_MATPAIR)
                    {
                        int newtextures = 0;
                        if (tex1 != null && !bm.textures_installed.ContainsKey(tex1)) newtextures++;
                        if (tex2 != null && tex2 != tex1 && !bm.textures_installed.ContainsKey(tex2)) newtextures++;
                        if (newtextures == 0)
                        {
                            round_robin_install_matpair = round_robin;
                            break;      // done
                        }
                        else if (newtextures == 1)
                        {
                            // One new texture needs one free slot out of NUM_TEXTURES.
                            if (bm.textures_installed.Count < NUM_TEXTURES)
                                round_robin_n = round_robin;
                        }
                        else
                        {
                            if (bm.textures_installed.Count < NUM_TEXTURES - 1)
                                round_robin_nn = round_robin;
                        }
                    }

                    if (++round_robin == listbigmeshes.Length)
                        round_robin = 0;

                    if (round_robin == round_robin_install_matpair)
                    {
                        round_robin = round_robin_n;
                        if (round_robin < 0)
                            round_robin = round_robin_nn;
                        if (round_robin < 0)
                        {
                            // A new group starts empty with its free list at entry 0; its Unity
                            // objects are created later by MainThreadFlushGeometry.
                            var _mat_pairs = new _MaterialPair[NUM_MATPAIR];
                            round_robin = listbigmeshes.Length;
                            var new_bm = new MeshInfo
                            {
                                adder = new HugeSketchInternal.AddRemoveFaces(Th_TriggerFacesAdded),
                                transparent_sides = transparent_sides,
                                zshift = zshift,
                                textures_installed = new Dictionary<HSTexture, int>(),
                                texture_usage_count = new ushort[NUM_TEXTURES],
                                material_pairs = _mat_pairs,
                                material_pairs_free_list = 0,
                            };
                            bm = new_bm;
                            Array.Resize(ref listbigmeshes, round_robin + 1);
                            listbigmeshes[round_robin] = new_bm;
                            // Publishes the new array and rebuilds face_adders so both stay
                            // indexed by mesh index.
                            th_bigmeshes = listbigmeshes;
                            face_adders = listbigmeshes.Select(meshinfo => meshinfo.adder as
                                                HugeSketchInternal.AddRemoveFaces).ToArray();
                        }
                        bm = listbigmeshes[round_robin];

                        // Textures are installed only on the fallback path; the immediate match
                        // already has them.
                        Th_InstallTexture(tex1);
                        Th_InstallTexture(tex2);
                        break;      // done
                    }
                }

                // Pops the free-list head; an untouched entry is created on demand and points to
                // the next index, so entries 0, 1, 2… are handed out in order and a head of 512
                // means the group is full.
                uint matpair_index = bm.material_pairs_free_list;
                matpair = bm.material_pairs[matpair_index];
                if (matpair == null)
                {
                    matpair = new _MaterialPair();
                    matpair.InitUnassigned(matpair_index + 1);
                    bm.material_pairs[matpair_index] = matpair;
                }
                Debug.Assert(!matpair.IsAssigned);
                bm.material_pairs_free_list = matpair.materialpair_index;

                // The pair remembers its group and entry so face ids and removals can locate it.
                matpair.mesh_index = (ushort)round_robin;
                matpair.materialpair_index = matpair_index;
                AddMatPair(bm, matpair, hsmat1, hsmat2, f);
                Th_MatPair_Add(hsmat1, hsmat2, f, matpair);

                bm.CheckValid();
                bm.materials_updated = true;

                // Installs a texture into the lowest free slot with usage 0; AddMatPair raises the
                // count afterwards.
                void Th_InstallTexture(HSTexture tex)
                {
                    bm.CheckValid();
                    if (tex != null && !bm.textures_installed.ContainsKey(tex))
                    {
                        int texindex = FirstUnusedIntLowerThan64(bm.textures_installed.Values);
                        Debug.Assert(texindex < NUM_TEXTURES);
                        bm.textures_installed[tex] = texindex;
                        Debug.Assert(bm.texture_usage_count[texindex] == 0);
                        bm.CheckValid();
                    }
                }
            }
        }
        return matpair;
    }

    /// <summary>
    /// Face under construction, shared by the Th_ face methods, so only one face is built at a
    /// time.
    /// </summary>
    AddFace af;

    /// <summary>
    /// 0x2000 is animation number 1 in the packed-normal bits, the same as
    /// NOANIMATION_NO_CAST_SHADOWS. Material pairs are keyed by AltStemColor, NoReceivesShadows and
    /// zshift, packed as (flags &amp; 3) | zshift &lt;&lt; 2.
    /// </summary>
    public void Th_StartAddFace(Vector3 normal, HSMaterial hsmat1, HSMaterial hsmat2, EFaceFlags face_flags = 0, int zshift = 0)
    {
        af.normal_flags = (uint)((face_flags & EFaceFlags.NoCastsShadows) != 0 ? 0x2000 : 0);

        int f_flags = (int)face_flags & 3;
        f_flags |= zshift << 2;

        _MaterialPair matpair = Th_BuildMaterialPair(hsmat1, hsmat2, f_flags);
        // The pair may store the materials swapped; later steps then flip normals, winding and
        // texture matrices.
        af.reversed = matpair.hsmat1 != hsmat1;
        Debug.Assert(af.reversed ? matpair.hsmat1 == hsmat2 && matpair.hsmat2 == hsmat1
                               : matpair.hsmat1 == hsmat1 && matpair.hsmat2 == hsmat2);
        af.hsmat1_flags = matpair.hsmat1.flags;
        af.hsmat2_flags = matpair.hsmat2.flags;

        // Kept with its original sign for Th_AddTextureCoord's plane equation.
        af.face_normal_possibly_negative = normal;
        af.rnorm = ClosestDefaultNormal(normal);
        uint rnorm = af.rnorm;
        // Every vertex of the face shares the default-normal index at bits 19-23 and the pair
        // index in the low 9 bits.
        af.packed = rnorm << CompactVertex.RNORM_SHIFT | matpair.materialpair_index;
        af.face_id2 = matpair.mesh_index;
        af.adder = face_adders[matpair.mesh_index];
        // The vertex and triangle counts before this face, used to turn face-local indices into
        // group indices.
        af.base_vertex = af.adder.GetBaseVertex();
        af.base_triangles = af.adder.GetBaseTriangles();
    }

    /// <summary>
    /// Scales n so |x| + |y| + |z| = 2044 and stores x + 0x800, y shifted up and only the sign of
    /// z. (0,0,1) packs as 0x800; (1,1,0) scales to (1022, 1022, 0) and packs as 0x3FE00BFE.
    /// </summary>
    static uint PackNormal(Vector3 n)
    {
        float sum = Mathf.Abs(n.x) + Mathf.Abs(n.y) + Mathf.Abs(n.z);
        n *= 2044f / sum;
        int a = Mathf.RoundToInt(n.x);
        int b = Mathf.RoundToInt(n.y);
        uint c = n.z < 0f ? 1u << NORMAL_ZSIGN_SHIFT : 0u;
        return (uint)(b << NORMAL_PV_MASK_SHIFT | (a + 0x800 & NORMAL_PU_MASK)) | c;
    }

    /// <summary>
    /// Replaces the 7 animation bits, leaving the normal and the z sign unchanged.
    /// </summary>
    public static uint _NormalWithAnim(uint n, int anim)
    {
        n &= ~(NORMAL_ANIMMASK << NORMAL_ANIMMASK_SHIFT);
        n |= ((uint)(anim) << NORMAL_ANIMMASK_SHIFT);
        return n;
    }

    /// <summary>
    /// Stem colour goes into the packed field: r, g and b set bits 9, 10 and 11, and half of the
    /// alpha is stored from bit 12, matching STEM_A_SHIFT.
    /// </summary>
    public void Th_AddVertex(Vector3 pos, Vector3 normal, HugeSketchStemPacker.TColor stem_color)
    {
        uint converted_color = (uint)stem_color.a / 2 << NORMAL_ZSIGN_SHIFT;
        if (stem_color.r)
            converted_color |= 0x200;
        if (stem_color.g)
            converted_color |= 0x400;
        if (stem_color.b)
            converted_color |= 0x800;

        // For a swapped pair the normal is flipped so it points to the side of the stored first
        // material.
        if (af.reversed)
            normal = -normal;

        CompactVertex vertex = new CompactVertex
        {
            pos = pos,
            packed = (converted_color) | af.packed,
        };

        af.adder.AddVertex(vertex, PackNormal(normal) | af.normal_flags);
    }

    /// <summary>
    /// Adds face-local triangles, swapping winding for reversed faces. Each triangle is rotated
    /// cyclically, keeping its winding, so its first index (third on OpenGL) is not one of the last
    /// two vertices added. With base 100, four vertices and the non-OpenGL order, (2, 3, 0) maps to
    /// (102, 100, 103) and rotates to (100, 103, 102).
    /// </summary>
    public void Th_AddTriangulation(int[] face_triangulation, bool reversed = false)
    {
        int base_vertex = af.base_vertex;
        var adder = af.adder;
        reversed ^= af.reversed;
        int last_vertex = adder.GetBaseVertex() - 3;
        bool opengl_type_shader = is_running_openGL;
        for (int i = 0; i < face_triangulation.Length; i += 3)
        {
            int t1 = base_vertex + face_triangulation[i];
            int t2 = base_vertex + face_triangulation[i + (reversed ? 1 : 2)];
            int t3 = base_vertex + face_triangulation[i + (reversed ? 2 : 1)];
            // last_vertex is the vertex count minus 3, so an index above it is one of the two most
            // recent vertices.
            if ((opengl_type_shader ? t3 : t1) > last_vertex)
            {
                if ((opengl_type_shader ? t1 : t2) > last_vertex)
                {
                    if ((opengl_type_shader ? t2 : t3) > last_vertex)
                        continue;   // all indices unused
                    else
                    {
                        int temp = t1; t1 = t3; t3 = t2; t2 = temp;
                    }
                }
                else
                {
                    int temp = t1; t1 = t2; t2 = t3; t3 = temp;
                }
            }
            adder.AddTriangle(t1, t2, t3);
        }
    }

    /// <summary>
    /// Stores a per-face texture mapping in the texture slots of the face's first three vertices
    /// instead of per-vertex coordinates. The plane is solved for its dominant axis (z, x or y by
    /// rnorm range) as a linear function of the other two, through the last added vertex.
    /// </summary>
    public void Th_AddTextureCoord(Matrix4x4? front_uvq, Matrix4x4? back_uvq)
    {
        bool front_used = (af.hsmat1_flags & HSMaterial.EFlags.HasTexture) != 0;
        bool back_used = (af.hsmat2_flags & HSMaterial.EFlags.HasTexture) != 0;

        if (!front_used && !back_used)
            return;

        // Matrices are swapped for reversed faces so the front matrix follows the stored first
        // material.
        if (af.reversed)
        {
            Matrix4x4? t = front_uvq; front_uvq = back_uvq; back_uvq = t;
        }

        int local_vertex_count = af.adder.GetBaseVertex() - af.base_vertex;
        if (local_vertex_count < 3)
        {
            Debug.LogWarning("Th_AddTextureCoord: face with less than 3 vertices");
            return;
        }

        Vector3 P_A = af.adder.LastAddedVertexPos;
        Vector3 Normal = af.face_normal_possibly_negative;

        Vector3 UV_T1, UV_T2, UV_T3;

        // For plane z = 5 with normal (0,0,1): yz = uz = 0 and constz = 5. The default matrix then
        // gives gradients (-1, 0) per unit x and (0, -1) per unit y, a value of (0, 0) at the
        // origin and q = 1.
        if (af.rnorm < 8)
        {
            // PA=(0,0,0) PB=(0,1,0) PC=(1,0,0)
            float yz = -Normal.x / Normal.z;
            float uz = -Normal.y / Normal.z;
            float constz = P_A.z - yz * P_A.x - uz * P_A.y;
            UV_T1 = new Vector3(1, 0, yz);
            UV_T2 = new Vector3(0, 1, uz);
            UV_T3 = new Vector3(0, 0, constz);
        }
        else if (af.rnorm < 16)
        {
            // PA=(0,0,0) PB=(0,0,1) PC=(1,0,0)
            float yx = -Normal.y / Normal.x;
            float zx = -Normal.z / Normal.x;
            float constx = P_A.x - yx * P_A.y - zx * P_A.z;
            UV_T1 = new Vector3(yx, 1, 0);
            UV_T2 = new Vector3(zx, 0, 1);
            UV_T3 = new Vector3(constx, 0, 0);
        }
        else
        {
            // PA=(0,0,0) PB=(0,0,1) PC=(0,1,0)
            float xy = -Normal.x / Normal.y;
            float zy = -Normal.z / Normal.y;
            float consty = P_A.y - xy * P_A.x - zy * P_A.z;
            UV_T1 = new Vector3(1, xy, 0);
            UV_T2 = new Vector3(0, zy, 1);
            UV_T3 = new Vector3(0, consty, 0);
        }

        if (front_used)
        {
            // Without an explicit matrix the default mapping for the face's rnorm is used.
            Matrix4x4 uvq = front_uvq ?? rnorm_default_uvq_matrices[af.rnorm];
            Vector3 UV_T1_front = uvq.MultiplyVector(UV_T1);
            Vector3 UV_T2_front = uvq.MultiplyVector(UV_T2);
            Vector3 UV_T3_front = uvq.MultiplyPoint3x4(UV_T3);
            int base_v = af.base_vertex;
            af.adder.SetFrontUV(base_v, new UV(UV_T1_front.x, UV_T1_front.y));
            af.adder.SetFrontUV(base_v + 1, new UV(UV_T2_front.x, UV_T2_front.y));
            af.adder.SetFrontUV(base_v + 2, new UV(UV_T3_front.x, UV_T3_front.y));
            // Vertices past the third carry UV(i - 2) records instead of coordinates.
            for (int i = 3; i < local_vertex_count; i++)
                af.adder.SetFrontUV(base_v + i, new UV(i - 2));

            // Q is written only for materials flagged UseTexcoordQ.
            if ((af.hsmat1_flags & HSMaterial.EFlags.UseTexcoordQ) != 0)
            {
                af.adder.SetFrontQ(base_v, UV_T1_front.z);
                af.adder.SetFrontQ(base_v + 1, UV_T2_front.z);
                af.adder.SetFrontQ(base_v + 2, UV_T3_front.z);
            }
        }

        if (back_used)
        {
            Matrix4x4 uvq = back_uvq ?? rnorm_default_uvq_matrices[af.rnorm];
            Vector3 UV_T1_back = uvq.MultiplyVector(UV_T1);
            Vector3 UV_T2_back = uvq.MultiplyVector(UV_T2);
            Vector3 UV_T3_back = uvq.MultiplyPoint3x4(UV_T3);
            int base_v = af.base_vertex;
            af.adder.SetBackUV(base_v, new UV(UV_T1_back.x, UV_T1_back.y));
            af.adder.SetBackUV(base_v + 1, new UV(UV_T2_back.x, UV_T2_back.y));
            af.adder.SetBackUV(base_v + 2, new UV(UV_T3_back.x, UV_T3_back.y));
            for (int i = 3; i < local_vertex_count; i++)
                af.adder.SetBackUV(base_v + i, new UV(i - 2));

            if ((af.hsmat2_flags & HSMaterial.EFlags.UseTexcoordQ) != 0)
            {
                af.adder.SetBackQ(base_v, UV_T1_back.z);
                af.adder.SetBackQ(base_v + 1, UV_T2_back.z);
                af.adder.SetBackQ(base_v + 2, UV_T3_back.z);
            }
        }
    }

    /// <summary>
    /// A face is identified by (index within its group's adder, mesh index); other Th_ methods take
    /// this pair.
    /// </summary>
    public void Th_FaceComplete(out int face_id1, out ushort face_id2)
    {
        face_id1 = af.adder.AddFace(af.base_triangles);
        face_id2 = af.face_id2;
    }

    /// <summary>
    /// The adder stores the animation number for that face or edge.
    /// </summary>
    public void Th_SetAnimation(int face_or_edge_id1, ushort face_or_edge_id2,
                                byte animation_number)
    {
        th_bigmeshes[face_or_edge_id2].adder.SetAnimation(face_or_edge_id1, animation_number);
    }

    /// <summary>
    /// Stores rows 0-2 of the matrix at animation_number * 3, e.g. 5 uses entries 15-17. Upload
    /// waits for the next pre-cull through a self-removing handler, so many changes in a frame cost
    /// one SetData.
    /// </summary>
    public void SetAnimationMatrix(byte animation_number, Matrix4x4 transform_matrix)
    {
        Debug.Assert((animation_number >= ANIMATION_MIN));
        Debug.Assert((animation_number <= ANIMATION_MAX));
        int index = animation_number * (1 + 2);
        small_shared_stuff[index] = transform_matrix.GetRow(0);
        small_shared_stuff[index + 1] = transform_matrix.GetRow(1);
        small_shared_stuff[index + 2] = transform_matrix.GetRow(2);
        if (!_setanimationmatrix_pending) {
            this.actionAfterFirstPreCull += _SetAnimationMatrix_Flush;
            _setanimationmatrix_pending = true;
        }
    }

    bool _setanimationmatrix_pending = false;
    /// <summary>
    /// Runs once after the next geometry flush, then unregisters itself so later frames skip the
    /// upload.
    /// </summary>
    static void _SetAnimationMatrix_Flush(HugeSketch hs) {
        hs.actionAfterFirstPreCull -= _SetAnimationMatrix_Flush;
        hs._setanimationmatrix_pending = false;
        hs.gb_small_shared_stuff.SetData(hs.small_shared_stuff);
    }

    /// <summary>
    /// Animation numbers 0 and 1 mean no animation, differing only in shadow casting; animated
    /// faces use 2-127.
    /// </summary>
    public const byte NOANIMATION_CAST_SHADOWS = 0;
    public const byte NOANIMATION_NO_CAST_SHADOWS = 1;
    public const int ANIMATION_MIN = 2;
    public const int ANIMATION_MAX = (int)NORMAL_ANIMMASK;        /* 127 */

    /// <summary>
    /// edge_mat_index 0 or 1 picks the edge group, which is also returned as the id's mesh index.
    /// </summary>
    public void Th_AddEdge(Vector3 v1, Vector3 v2, int edge_mat_index,
                           out int edge_id1, out ushort edge_id2)
    {
        var adder = edge_adders[edge_mat_index];
        edge_id1 = adder.AddEdge(v1, v2);
        edge_id2 = (ushort)edge_mat_index;
    }

    public void Th_Remove(int face_or_edge_id1, ushort face_or_edge_id2)
    {
        th_bigmeshes[face_or_edge_id2].adder.Remove(face_or_edge_id1);
    }

    public void Th_HideTemporarily(int face_or_edge_id1, ushort face_or_edge_id2)
    {
        th_bigmeshes[face_or_edge_id2].adder.HideTemporarily(face_or_edge_id1);
    }

    public void Th_FlushAfterAnimate()
    {
        Th_Flush();
    }

    public void Th_UnhideAll()
    {
        foreach (var meshinfo in th_bigmeshes)
            meshinfo.adder.UnhideAll();
    }

    /// <summary>
    /// Clears the face under construction, finishes each adder's batch and then requests a geometry
    /// flush on the next pre-cull.
    /// </summary>
    public void Th_Flush()
    {
        af.adder = null;
        foreach (var meshinfo in th_bigmeshes)
            meshinfo.adder.Done();
        Flush();
    }

    /// <summary>
    /// Called by each face group as faces are added. On the 12th call since the last flush it sets
    /// the counter to -1 and flushes, unless a face group still has removed faces pending; -1 then
    /// blocks further automatic flushes until MainThreadFlushGeometry resets the counter.
    /// </summary>
    void Th_TriggerFacesAdded()
    {
        int ifaf = intermediate_auto_flush;
        if (ifaf < 0)
            return;

        ifaf += 1;
        if (ifaf < 12)
            intermediate_auto_flush = ifaf;
        else
        {
            intermediate_auto_flush = -1;
            foreach (var adder in face_adders)
                if (adder != null && adder.RemovedFacesCount > 0)
                    return;

            Th_FlushAfterAnimate();
        }
    }

    /// <summary>
    /// Combines the bounds of non-empty groups in local space; returns false when none has
    /// geometry.
    /// </summary>
    public bool TryGetLocalBounds(out Bounds bounds)
    {
        var builder = new BVH.BBoxBuilder();

        foreach (MeshInfo meshinfo in m_bigmeshes)
            if (meshinfo.nonempty)
                builder.Add(meshinfo.bounds);
        bounds = (Bounds)builder.GetBBox();
        return !builder.IsEmpty;
    }

    //-------------------------
    // Must be called by the main thread

    void Flush()
    {
        // The lock keeps the request from being lost while MainThreadFlushGeometry is clearing
        // must_flush.
        lock (updates_lock)
        {
            must_flush = true;
        }
        pending_updates = true;
    }

    public bool WaitingToFlush => must_flush;

    public void MaterialsHaveBeenUpdated()
    {
        lock (updates_lock)
        {
            must_refresh_all_materials = true;
        }
        pending_updates = true;
    }
    //---- ^^^^^

    //---- Mesh Colliders ----
    public void Th_PrepareMeshCollidersData()
    {
        // Prepares collider data on the building side; ApplyMeshColliderData must run later on the
        // main thread.
        foreach (var adder in face_adders)
            if (adder != null)
                adder.PrepareMeshColliderData();
    }

    /// <summary>
    /// Stops at the first group that asks to try again and returns false; later groups are applied
    /// on a future call.
    /// </summary>
    public bool ApplyMeshColliderData()
    {
        foreach (var bigmesh in m_bigmeshes)
            if (bigmesh.adder is HugeSketchInternal.AddRemoveFaces adder)
                if (adder.ApplyMeshColliderData(meshCollidersPrefab, transform) ==
                        HugeSketchInternal.AddRemoveFaces.EApplyResult.EMustTryAgain)
                    return false;
        return true;
    }
    //---- ^^^^^

    public void Th_ExtractMeshMinimal(IEnumerable<(int, ushort)> geom_ids,
                                      List<Vector3> out_vectors,
                                      List<int> out_triangles,
                                      List<int> out_stems)
    {
        // Gathers the minimal mesh data of the given (face or edge id, mesh index) pairs into the
        // output lists, cleared first.
        out_vectors.Clear();
        out_triangles.Clear();
        out_stems.Clear();
        foreach ((int face_or_edge_id1, ushort face_or_edge_id2) in geom_ids)
        {
            var adder = th_bigmeshes[face_or_edge_id2].adder;
            adder.ExtractMeshMinimal(face_or_edge_id1,
                                     out_vectors, out_triangles, out_stems);
        }
        if (out_vectors.Count == 0)
        {
            /* If out_vectors.Count == 0, then we produce a Mesh that is completely empty, onto
             * which Graphics.DrawMesh() doesn't work.  We'll hack by adding the origin as a
             * single vertex.
             */
            out_vectors.Add(Vector3.zero);
        }
        if (out_triangles.Count == 0)
        {
            /* Similarly, a degenerate triangle */
            out_triangles.Add(0); out_triangles.Add(0); out_triangles.Add(0);
        }
        if (out_stems.Count == 0)
        {
            /* Also similarly */
            out_stems.Add(0); out_stems.Add(0);
        }
    }

    /// <summary>
    /// Writes a header of three ints (a fixed marker, vertex count, index count), then each vertex
    /// as three floats, then all triangle indices.
    /// </summary>
    public void _Debug_Dump(string out_filename)
    {
        static void WriteInts(FileStream f, List<int> values)
        {
            var bw = new BinaryWriter(f);
            for (int i = 0; i < values.Count; i++)
                bw.Write(values[i]);
        }

        static void WriteVectors(FileStream f, List<Vector3> values)
        {
            var bw = new BinaryWriter(f);
            for (int i = 0; i < values.Count; i++)
            {
                Vector3 v = values[i];
                bw.Write(v.x);
                bw.Write(v.y);
                bw.Write(v.z);
            }
        }

        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        foreach (var bm in m_bigmeshes)
            if (bm.adder is HugeSketchInternal.AddRemoveFaces adder)
                adder._Debug_Dump(vertices, triangles);

        using (FileStream f = File.Open(out_filename, FileMode.Create))
        {
            var header = new List<int> { 943863594, vertices.Count, triangles.Count };
            WriteInts(f, header);
            WriteVectors(f, vertices);
            WriteInts(f, triangles);
        }
    }

    //------------------------> vvv

    public interface ILargeSketchPiece
    {
        HSMaterial GetHSMaterial();
        void DumpVisibleFaces(BinaryWriter bw);
    }

    /// <summary>
    /// AltStemColor and NoReceivesShadows become part of the material-pair key; NoCastsShadows sets
    /// the no-shadow animation value in each vertex's packed normal.
    /// </summary>
    public enum EFaceFlags
    {
        AltStemColor = 1,
        NoReceivesShadows = 2,
        NoCastsShadows = 4,
    }

    const int FACE_FLAGS_MASK = 3;
    const int FACE_FLAGS_BITS = 2;

    /// <summary>
    /// Working state from Th_StartAddFace to Th_FaceComplete: target adder, pair orientation,
    /// material flags, shared packed bits and the counts where the face starts.
    /// </summary>
    struct AddFace
    {
        public HugeSketchInternal.AddRemoveFaces adder;
        public bool reversed;
        public HSMaterial.EFlags hsmat1_flags, hsmat2_flags;
        public uint packed;
        public ushort face_id2;
        public int base_vertex;
        public int base_triangles;
        public uint rnorm;
        /* same as 'NORMAL_*' masks (here for convenience) */
        public uint normal_flags;
        public Vector3 face_normal_possibly_negative;
    }


    /// <summary>
    /// One group of geometry drawn with one mesh, one property block and at most NUM_MATPAIR
    /// material pairs and NUM_TEXTURES texture slots.
    /// </summary>
    private class MeshInfo
    {
        public HugeSketchInternal.IAdder adder;
        public Mesh mesh;
        public bool nonempty;
        public BVH.BBox bounds;
        public _MaterialPair[] material_pairs;
        /// <summary>
        /// Head of the free list of material_pairs entries; NUM_MATPAIR means no entry is free.
        /// </summary>
        public uint material_pairs_free_list;

        public int transparent_sides; // -1 for edge meshes; otherwise an index into shader_passes
        public int zshift;
        /// <summary>
        /// Maps each installed texture to its slot in 0..54.
        /// </summary>
        public Dictionary<HSTexture, int> textures_installed;
        /// <summary>
        /// Number of material sides in this group using each slot; a slot is freed when it reaches
        /// zero.
        /// </summary>
        public ushort[] texture_usage_count;
        public bool materials_updated;   // gb_MaterialPairColorOrTexID must update
        public Material rendering_material_o;    // "opaque" pass
        public Material rendering_material_t;    // "transparent" pass
        public MaterialPropertyBlock mpb;
        public GraphicsBuffer gb_MaterialPairColorOrTexID;
        public int gb_bytesize_MaterialPairColorOrTexID;
        public HugeSketchInternal.ComputeBuffersUVQ cb_texcoords;

        public HashSet<uint> incomplete_replacements;       // indices into material_pairs


        //---- High-quality Edges ----
        public GraphicsBuffer hqedges_args_indices;

        public void CheckValid()
        {
        }
    }

    /// <summary>
    /// An entry of a group's material table; while unassigned, materialpair_index links to the next
    /// free entry instead of naming its own slot.
    /// </summary>
    internal class _MaterialPair
    {
        const ushort MI_NOT_ASSIGNED = 0xffff;

        public HSMaterial hsmat1;
        public HSMaterial hsmat2;
        public ushort mesh_index;
        public uint materialpair_index;     // when unassigned: the next entry of the free list
        public int face_flags;

        public void InitUnassigned(uint next)
        {
            hsmat1 = null;
            hsmat2 = null;
            mesh_index = MI_NOT_ASSIGNED;
            materialpair_index = next;
            face_flags = 0;
        }

        /// <summary>
        /// mesh_index 0xffff marks an entry on the free list.
        /// </summary>
        public bool IsAssigned => mesh_index != MI_NOT_ASSIGNED;
    }

    /// <summary>
    /// Key of _mat_pairs; equality ignores the order of the two materials, and the summed hash code
    /// gives swapped pairs the same hash.
    /// </summary>
    public struct TwoMats : IEquatable<TwoMats>
    {
        public readonly HSMaterial m1;
        public readonly HSMaterial m2;
        public readonly int flags;

        public TwoMats(HSMaterial m1, HSMaterial m2, int flags)
        {
            this.m1 = m1;
            this.m2 = m2;
            this.flags = flags;
        }

        public override int GetHashCode() => m1.GetHashCode() + m2.GetHashCode() + flags;

        public override bool Equals(object obj) => obj is TwoMats other && Equals(other);

        public bool Equals(TwoMats other)
        {
            return ((other.m1 == m1 && other.m2 == m2) || (other.m1 == m2 && other.m2 == m1))
                   && flags == other.flags;
        }
    }

    /// <summary>
    /// A texture shared by materials; any_transparent_pixels feeds the Transparent and Cutout flags
    /// of materials using it.
    /// </summary>
    public class HSTexture
    {
        public readonly bool any_transparent_pixels;

        public Texture texture {
            get;
            private set;
        }

        public Vector2 texsize {
            get;
            private set;
        }

        /// <summary>
        /// A missing texture is drawn with Unity's built-in gray texture.
        /// </summary>
        public Texture TextureOrGray => texture != null ? texture : Texture2D.grayTexture;

        public HSTexture(Texture texture, Vector2 texsize, bool any_transparent_pixels)
        {
            this.texture = texture;
            this.texsize = texsize;
            this.any_transparent_pixels = any_transparent_pixels;
        }

        /// <summary>
        /// The texture is replaced only when its transparency doesn't change, because materials
        /// already derived their flags and groups from it.
        /// </summary>
        public bool TryUpdateWith(HugeSketch.HSTexture new_hstex)
        {
            if (any_transparent_pixels == new_hstex.any_transparent_pixels)
            {
                texture = new_hstex.texture;
                texsize = new_hstex.texsize;
                return true;
            }
            else
                return false;
        }
    }


    public class HSMaterial
    {
        public readonly HSTexture texture;
        public readonly EFlags flags;

        public bool _forimage;

        public const bool SPECIAL_CASE_FOR_TEXCOORD_Q = true;

        [Flags]
        public enum EFlags : byte
        {
            UseTexcoordQ = 1,
            Transparent = 2,
            HasTexture = 4,
            Cutout = 8,
            PseudoOpacity = 16,
            Passthrough = 32,
        }

        public Color color {
            get;
            private set;
        }

        /// <summary>
        /// Alpha below 0.99 makes a material transparent; a texture with transparent pixels and no
        /// alpha makes it cutout. E.g. alpha 1 with such a texture yields Transparent | Cutout |
        /// HasTexture, while alpha 0.5 alone yields Transparent.
        /// </summary>
        public static EFlags AutomaticFlags(Color color, HSTexture texture)
        {
            EFlags result = 0;
            bool is_tr = color.a < 0.99f;
            bool is_tex = texture != null && texture.any_transparent_pixels;
            if (is_tr | is_tex)
            {
                result |= EFlags.Transparent;
                if (!is_tr)
                    result |= EFlags.Cutout;
            }
            if (texture != null)
                result |= EFlags.HasTexture;

            return result;
        }

        public HSMaterial(Color color, EFlags flags) : this(color, flags, texture: null) { }

        public HSMaterial(Color color, EFlags flags, HSTexture texture)
        {
            this.color = color;
            this.texture = texture;
            this.flags = flags | AutomaticFlags(color, texture);
        }


        public bool IsTransparent => (flags & EFlags.Transparent) != 0;

        public bool UsesTexcoordQ => (flags & EFlags.UseTexcoordQ) != 0;

        /// <summary>
        /// 'O' for opaque, 'T' for transparent, 'C' for cutout; Th_BuildMaterialPair uses these
        /// letters to pick the group kind.
        /// </summary>
        public char TransparencyKind => (flags & EFlags.Transparent) == 0 ? 'O':     // opaque
                                      ((flags & EFlags.Cutout) == 0 ? 'T' : 'C');   // transparent

        /// <summary>
        /// Only the colour may change in place; different flags or texture would need another
        /// group, so those return false.
        /// </summary>
        public bool TryUpdateWith(HSMaterial new_hsmat)
        {
            if (flags == new_hsmat.flags && texture == new_hsmat.texture)
            {
                color = new_hsmat.color;
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// 55 texture slots per group, matching GlobMatTex0..54; 512 material pairs, matching the 9-bit
    /// MATERIALPAIR_MASK.
    /// </summary>
    const int NUM_TEXTURES = 55;
    const int NUM_MATPAIR = 512;

    /// <summary>
    /// Group where the last material-pair search succeeded; the next search starts there.
    /// </summary>
    int round_robin_install_matpair;


    /******** Must run from the main thread only! ********/
    static class KW
    {   /* keyword list */
        /// <summary>
        /// Global shader keywords toggled in each main command buffer at rebuild time.
        /// </summary>
        public static GlobalKeyword HShowEdges = GlobalKeyword.Create("H_SHOW_EDGES");
        public static GlobalKeyword HHighQuality = GlobalKeyword.Create("H_HIGH_QUALITY");
    }

    static class Prop
    {
        public static int MPostProcessFixAlpha = Shader.PropertyToID("MPostProcessFixAlpha");
        public static int MShadowForceDithering = Shader.PropertyToID("MShadowForceDithering");
    }

    /// <summary>
    /// Set in Awake from the graphics device version string.
    /// </summary>
    static bool is_running_openGL;


    /*********************************************/
    /* High-quality edge rendering.
     */
    class HQEdgesBuilder
    {
        /// <summary>
        /// generate_bigmeshes lists groups whose edge buffers must be built; render_bigmeshes lists
        /// groups to draw in this rebuild. Both are cleared by Setup and Flush.
        /// </summary>
        readonly List<MeshInfo> generate_bigmeshes = new List<MeshInfo>(), render_bigmeshes = new List<MeshInfo>();

        /// <summary>
        /// The compute hash table has 0x100000 int entries.
        /// </summary>
        const int RWHASHTABLE_MASK = 0x00fffff;
        static readonly int prop_MBase = Shader.PropertyToID("MBase"),
                            prop_RWMHashTable = Shader.PropertyToID("RWMHashTable"),
                            prop_MStop = Shader.PropertyToID("MStop"),
                            prop_MTriangles = Shader.PropertyToID("MTriangles"),
                            prop_RWMArgsIndices = Shader.PropertyToID("RWMArgsIndices");
        int kernel_index;
        int init_kernel_index;
        int group_size_x;
        int init_group_size_x;
        bool back_edges;

        public void Setup(bool back_edges=false)
        {
            generate_bigmeshes.Clear();
            render_bigmeshes.Clear();
            this.back_edges = back_edges;
        }

        /// <summary>
        /// Dropping the buffer makes the next Add queue the group for regeneration.
        /// </summary>
        public void Modifying(MeshInfo bigmesh)
        {
            ReleaseMe(bigmesh.hqedges_args_indices);
            bigmesh.hqedges_args_indices = null;
        }

        public void Release(MeshInfo bigmesh)
        {
            Modifying(bigmesh);
        }

        public void Add(MeshInfo bigmesh)
        {
            if (bigmesh.hqedges_args_indices == null)
                generate_bigmeshes.Add(bigmesh);
            render_bigmeshes.Add(bigmesh);
        }

        /// <summary>
        /// Builds missing edge buffers with two compute kernels, then queues line draws into the
        /// opaque buffer. Each group's buffer holds 16 ints of indirect arguments followed by room
        /// for 6 indices per triangle.
        /// </summary>
        public void Flush(HugeSketch hs, Matrix4x4 matrix)
        {
            if (generate_bigmeshes.Count > 0)
            {
                ComputeShader sdr = hs.hsComputeShader;

                // Kernel indices and thread group sizes are looked up on first use.
                if (group_size_x == 0)
                {
                    init_kernel_index = sdr.FindKernel("InitializeMHashTable");
                    sdr.GetKernelThreadGroupSizes(init_kernel_index,
                                                  out uint x, out uint _y, out uint _z);
                    init_group_size_x = (int)x;
                    kernel_index = sdr.FindKernel("ExtractRealEdgeIndices");
                    sdr.GetKernelThreadGroupSizes(kernel_index,
                                                  out x, out _y, out _z);
                    group_size_x = (int)x;
                }

                // One hash table is shared by all groups in this call, reinitialised before each
                // group and released at the end.
                var gb_rwmhashtable = new GraphicsBuffer(
                    GraphicsBuffer.Target.Raw, RWHASHTABLE_MASK + 1, sizeof(int));
                sdr.SetBuffer(init_kernel_index, prop_RWMHashTable, gb_rwmhashtable);
                sdr.SetBuffer(kernel_index, prop_RWMHashTable, gb_rwmhashtable);

                // Indexed-draw arguments: index count 0 (filled by the kernel), 1 instance,
                // indices starting at int 16.
                int[] starting_args_indices = new int[5] { 0, 1, 16, 0, 0 };

                foreach (var bigmesh in generate_bigmeshes)
                {
                    SubMeshDescriptor ram_submesh = bigmesh.mesh.GetSubMesh(0);   /* local */
                    int mesh_triangles = ram_submesh.indexCount / 3;

                    bigmesh.hqedges_args_indices = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 16 + 6 * mesh_triangles, sizeof(int));
                    bigmesh.hqedges_args_indices.SetData(starting_args_indices);

                    // The mesh index buffer is made raw so the compute kernel can read it;
                    // UploadMeshData(false) keeps the CPU copy.
                    bigmesh.mesh.indexBufferTarget = GraphicsBuffer.Target.Raw;
                    bigmesh.mesh.UploadMeshData(false);

                    // 0x100000 entries / group size / 4; with a group size of 64 this is 4096
                    // groups.
                    int a = RWHASHTABLE_MASK + 1;
                    int b = a / init_group_size_x;
                    b /= 4;
                    Debug.Assert(b <= 65280);   // maximum number of groups in each dispatch
                    sdr.Dispatch(init_kernel_index, b, 1, 1);

                    sdr.SetInt(prop_MStop, mesh_triangles);
                    sdr.SetBuffer(kernel_index, prop_MTriangles, bigmesh.mesh.GetIndexBuffer());
                    sdr.SetBuffer(kernel_index, prop_RWMArgsIndices, bigmesh.hqedges_args_indices);
                    sdr.SetBuffer(kernel_index, HugeSketch._prop_MCompactVertices, bigmesh.cb_texcoords.MCompactVertices);

                    // Work is split into dispatches of at most 65280 groups, with MBase as the
                    // starting triangle. 10,000,000 triangles with groups of 64 need 156250
                    // groups: 65280, 65280, 25690, at offsets 0, 4177920, 8355840.
                    int remaining = (mesh_triangles + group_size_x - 1) / group_size_x;
                    int offset = 0;
                    while (remaining > 0)
                    {
                        int s = Mathf.Min(remaining, 65280);
                        sdr.SetInt(prop_MBase, offset);
                        sdr.Dispatch(kernel_index, s, 1, 1);
                        offset += s * group_size_x;
                        remaining -= s;
                    }
                }

                gb_rwmhashtable.Release();
                generate_bigmeshes.Clear();
            }

            // Front-edge draws are collected and issued after the loop while back-edge draws (pass
            // 1) are issued at once, so every back-edge draw precedes the front-edge draws.
            Action deferred_stuff = null;
            foreach (var bm in render_bigmeshes)
            {
                if (bm.hqedges_args_indices == null)
                    continue;
                const int pass = 0;
                var mpb = new MaterialPropertyBlock();
                mpb.SetConstantBuffer(_prop_CBufMaterialPairColorOrTexID, bm.gb_MaterialPairColorOrTexID, 0, bm.gb_bytesize_MaterialPairColorOrTexID);
                mpb.SetBuffer(_prop_MNormals, bm.cb_texcoords.MNormals);
                mpb.SetBuffer(_prop_MCompactVertices, bm.cb_texcoords.MCompactVertices);
                deferred_stuff += () => hs.cmdbuf_opaque.DrawProceduralIndirect(
                       bm.hqedges_args_indices, matrix, hs.hqEdgeMaterial, pass,
                       MeshTopology.Lines, bm.hqedges_args_indices, 0, mpb);
                if (back_edges)
                    hs.cmdbuf_opaque.DrawProceduralIndirect(
                        bm.hqedges_args_indices, matrix, hs.hqEdgeMaterial, 1,
                        MeshTopology.Lines, bm.hqedges_args_indices, 0, mpb);
            }
            deferred_stuff?.Invoke();
            render_bigmeshes.Clear();
        }
    }

    /// <summary>
    /// Holds two floats as their raw bit patterns; the int constructor instead puts a fixed marker
    /// in u and the payload in v.
    /// </summary>
    public struct UV
    {
        public int u, v;

        /// <summary>
        /// Reinterprets the stored bits back as floats, the inverse of the float constructor.
        /// </summary>
        public Vector2 AsUV => new Vector2(BitConverter.ToSingle(BitConverter.GetBytes(u), 0),
                                           BitConverter.ToSingle(BitConverter.GetBytes(v), 0));

        public UV(float u, float v)
        {
            this.u = BitConverter.ToInt32(BitConverter.GetBytes(u), 0);
            this.v = BitConverter.ToInt32(BitConverter.GetBytes(v), 0);
        }

        public UV(int payload)
        {
            u = 0x7f800aaa;
            v = payload;
        }
    }

    /// <summary>
    /// Layout of packed: bits 0-8 pair index, 9-11 stem r, g, b, 12-18 stem alpha, 19-23
    /// default-normal index.
    /// </summary>
    public struct CompactVertex
    {
        public Vector3 pos;
        public uint packed;

        public const int MATERIALPAIR_MASK = (1 << 9) - 1; // 9 bits
        public const int STEM_R_SHIFT = 9, STEM_G_SHIFT = 10, STEM_B_SHIFT = 11;
        public const int STEM_A_SHIFT = 12, STEM_A_MASK = (1 << 7) - 1;   // 7 bits
        public const int RNORM_SHIFT = 19, RNORM_MASK = (1 << 5) - 1;     // 5 bits
        /// <summary>
        /// Highest z-shift index, the same value GetZShiftVectorFromIndex divides by.
        /// </summary>
        public const int ZSHIFT_MAX = 28;
    }
}
