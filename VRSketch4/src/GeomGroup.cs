using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4 {

/// <summary>
/// Turns the definitions of one group instance into rendered geometries: each face becomes a
/// FaceGeometry whose triangles (face loops with holes triangulated, or the face's custom mesh),
/// normals and texture mapping go into the huge sketch; each loose edge becomes an EdgeGeometry
/// drawn as a line. transform maps the definition's coordinates to the huge sketch's (model)
/// coordinates. Runs on GeomBkgndThread's request thread.
/// </summary>
public class GeomGroup
{
    public HugeSketch large_sketch;
    public Matrix4x4 transform;
    /// <summary>
    /// Set when a textured face had no usable mapping and got the default texture position, which
    /// the Plug can refine ("refresh_cdef").
    /// </summary>
    public bool needs_default_texture_pos_update;
    public long stat_fgeoms, stat_egeoms;

    /// <summary>
    /// Builds geometries[i] for every definition from start_index on (null where an entity gives
    /// nothing, like a degenerate face), then records the array as the group's rendered geometries
    /// for the definition's current version. Entries before start_index are kept as they are.
    /// </summary>
    public void MakeGeometries(GroupGeometry ggeom, AbstractGeometry[] geometries,
                               List<FaceEdgeDefinition> face_edge_definitions, int start_index)
    {
        for (int i = start_index; i < face_edge_definitions.Count; i++)
        {
            AbstractGeometry geom = null;
            switch (face_edge_definitions[i])
            {
                case FaceDefinition fdef:
                    var fgeom = new FaceGeometry(ggeom, fdef);
                    if (FillFaceMesh(fgeom))
                    {
                        geom = fgeom;
                        stat_fgeoms++;
                    }
                    break;
                case EdgeDefinition edef:
                    var egeom = new EdgeGeometry(ggeom, edef);
                    AddEdge(egeom);
                    geom = egeom;
                    stat_egeoms++;
                    break;
            }
            geometries[i] = geom;
        }
        ggeom.Th_UpdateRenderedGeometries(geometries, ggeom.gdef.cdef.face_edge_definitions_version);
    }

    void AddEdge(EdgeGeometry egeom)
    {
        var gg = egeom.group_geom;
        int edge_mat_index = gg.visibility == GroupGeometry.Visibility.Alternate ? 1 : 0;
        large_sketch.Th_AddEdge(transform.MultiplyPoint((Vector3)egeom.edef.v1),
                                transform.MultiplyPoint((Vector3)egeom.edef.v2),
                                edge_mat_index, out egeom._ls_index1, out egeom._ls_index2);
    }

    /// <summary>
    /// Faces with the default material show the group's material, if the group (or a group
    /// containing it) has one.
    /// </summary>
    static SourceMaterial Resolve(SourceMaterial mat, GroupGeometry gg)
    {
        if ((mat == null || mat.is_default_material) && gg.material != null && !gg.material.is_default_material)
            return gg.material;
        return mat;
    }

    static HugeSketch.HSMaterial HSMat(SourceMaterial mat, bool back)
    {
        if (back && mat.is_default_material && mat.hsmat_back != null)
            return mat.hsmat_back;
        return mat.hsmat;
    }

    /// <summary>
    /// The texture matrix of one side in huge-sketch coordinates: (u, v, q) = M (x, y, z, 1),
    /// from the face's uv (origin, then the x, y and z axis terms, in the definition's
    /// coordinates). null for an untextured side, or for the default mapping when the face has
    /// no usable uv.
    /// </summary>
    Matrix4x4? UVQ(Vector3[] uv, SourceMaterial mat, GroupGeometry gg)
    {
        if (!mat.has_texture)
            return null;
        if (uv == null || uv.Length < 4 || !CheckFinite.IsFinite(uv[0]) || !CheckFinite.IsFinite(uv[1])
            || !CheckFinite.IsFinite(uv[2]) || !CheckFinite.IsFinite(uv[3]))
        {
            needs_default_texture_pos_update = true;
            return null;
        }
        var m = new Matrix4x4(uv[1], uv[2], uv[3], new Vector4(uv[0].x, uv[0].y, uv[0].z, 1));
        m.m30 = m.m31 = m.m32 = 0;
        return m * (Matrix4x4)gg.inverse_original;
    }

    /// <summary>
    /// Adds the face to the huge sketch and stores its ids in fgeom. Returns false, adding
    /// nothing, when the face has no triangle.
    /// </summary>
    public bool FillFaceMesh(FaceGeometry fgeom)
    {
        var fdef = fgeom.fdef;
        var gg = fgeom.group_geom;

        var points = new List<Vector3>();
        var normals = new List<Vector3?>();
        var stems = new List<HugeSketchStemPacker.TColor>();
        List<int> triangles;

        if (fdef.custom_mesh != null)
        {
            points.AddRange(fdef.custom_mesh.points);
            triangles = new List<int>(fdef.custom_mesh.triangles.Length);
            // Custom mesh indices are 1-based, the sign being an edge flag: a negative index
            // hides the triangle edge that starts at that corner.
            var visible = new bool[points.Count];
            foreach (int t in fdef.custom_mesh.triangles)
            {
                int index = Mathf.Abs(t) - 1;
                if (index < 0 || index >= points.Count)
                    return false;
                triangles.Add(index);
                if (t > 0)
                    visible[index] = true;
            }
            for (int i = 0; i < points.Count; i++)
            {
                normals.Add(null);
                stems.Add(new HugeSketchStemPacker.TColor { r = visible[i], a = visible[i] ? (byte)255 : (byte)0 });
            }
        }
        else
        {
            var tri = new Triangulator4(fdef.ReduceOnPlane(fdef.loop));
            AddLoop(fdef.loop, points, normals, stems);
            if (fdef.holes != null)
                foreach (var hole in fdef.holes)
                {
                    tri.AddHole(fdef.ReduceOnPlane(hole));
                    AddLoop(hole, points, normals, stems);
                }
            triangles = tri.Triangulate();
        }
        if (triangles.Count < 3)
            return false;

        SourceMaterial front = Resolve(fdef.mat1, gg), back = Resolve(fdef.mat2, gg);
        var hs1 = HSMat(front, false);
        var hs2 = HSMat(back, true);
        if (hs1 == null || hs2 == null)
            return false;

        HugeSketch.EFaceFlags flags = 0;
        if (gg.no_casts_shadows)
            flags |= HugeSketch.EFaceFlags.NoCastsShadows;
        if (gg.no_receives_shadows)
            flags |= HugeSketch.EFaceFlags.NoReceivesShadows;
        if (gg.visibility == GroupGeometry.Visibility.Alternate)
            flags |= HugeSketch.EFaceFlags.AltStemColor;

        Vector3 face_normal = ((Vector3)fgeom.GetLocalPlane().normal).normalized;
        large_sketch.Th_StartAddFace(face_normal, hs1, hs2, flags, fdef._hs_face_zshift);
        for (int i = 0; i < points.Count; i++)
        {
            Vector3 n = normals[i].HasValue ? transform.MultiplyVector(normals[i].Value).normalized : face_normal;
            large_sketch.Th_AddVertex(transform.MultiplyPoint(points[i]), n, stems[i]);
        }
        large_sketch.Th_AddTriangulation(triangles.ToArray(), reversed: transform.determinant < 0);
        large_sketch.Th_AddTextureCoord(UVQ(fdef.uv1, front, gg), UVQ(fdef.uv2, back, gg));
        large_sketch.Th_FaceComplete(out fgeom._ls_index1, out fgeom._ls_index2);
        return true;
    }

    static void AddLoop(FaceDefinition.Loop loop, List<Vector3> points, List<Vector3?> normals,
                        List<HugeSketchStemPacker.TColor> stems)
    {
        for (int i = 0; i < loop.Length; i++)
        {
            points.Add((Vector3)loop[i]);
            Vector3? n = null;
            if (loop.HasCustomNormals && loop.CustomNormal(i, out Vector3 custom))
                n = custom;
            normals.Add(n);
        }
        HugeSketchStemPacker.PackLoop(stems, loop.Length, i => !loop.EdgeHidden(i));
    }
}
}
