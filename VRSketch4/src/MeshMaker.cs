using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VRSketch4 {

public static class MeshMaker
{
    /// <summary>
    /// Sets the vertices, switching the mesh to 32-bit indices first when there are too many
    /// vertices for 16-bit ones.
    /// </summary>
    public static void SetVerticesAndIndexFormat(Mesh mesh, List<Vector3> vertices)
    {
        mesh.indexFormat = vertices.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.SetVertices(vertices);
    }

    public static void SetVerticesAndIndexFormat(Mesh mesh, Vector3[] vertices)
    {
        SetVerticesAndIndexFormat(mesh, new List<Vector3>(vertices));
    }

    /// <summary>
    /// A closed convex mesh around the points: their axis-aligned box, each side grown to at least
    /// 1 cm so that flat or single-point content still gives a solid for a convex collider.
    /// </summary>
    public static Mesh InflatedFromSetOfPoints(List<Vector3> points)
    {
        var bb = new BoundsBuilder();
        foreach (var p in points)
            bb.Add(p);
        Bounds b = bb.GetBounds();
        b.size = Vector3.Max(b.size, new Vector3(0.01f, 0.01f, 0.01f));
        Vector3 mn = b.min, mx = b.max;

        var corners = new List<Vector3>(8);
        for (int i = 0; i < 8; i++)
            corners.Add(new Vector3((i & 1) != 0 ? mx.x : mn.x,
                                    (i & 2) != 0 ? mx.y : mn.y,
                                    (i & 4) != 0 ? mx.z : mn.z));
        // Two clockwise (outward-facing) triangles per box side.
        int[] triangles = {
            0, 2, 3,  0, 3, 1,      // -z
            4, 5, 7,  4, 7, 6,      // +z
            0, 4, 6,  0, 6, 2,      // -x
            1, 3, 7,  1, 7, 5,      // +x
            0, 1, 5,  0, 5, 4,      // -y
            2, 6, 7,  2, 7, 3,      // +y
        };
        var mesh = new Mesh { name = "Inflated" };
        SetVerticesAndIndexFormat(mesh, corners);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }
}
}
