using System;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.AffineSpace;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch4 {

/// <summary>
/// One rendered face or edge: a definition placed by one group instance. It is a leaf of the BVH
/// tree, whose bbox is the entity's box in model coordinates (the definition's points through
/// group_geom.matrix). _ls_index1/_ls_index2 identify it inside the huge sketch (0 = not there).
/// Queries take and return model coordinates unless said otherwise.
/// </summary>
public abstract class AbstractGeometry : BVH.BVHNodeBase
{
    public readonly GroupGeometry group_geom;
    public int _ls_index1;
    public ushort _ls_index2;
    /// <summary>
    /// Set on the main thread by a temporary hide, ahead of the background thread hiding it visually.
    /// </summary>
    public volatile bool _hidden_flag;

    protected AbstractGeometry(GroupGeometry group_geom)
    {
        this.group_geom = group_geom;
    }

    public bool IsHidden => _hidden_flag;

    public abstract FaceEdgeDefinition GetFaceEdgeDefinition();

    protected Vector3d ToModel(Vector3d local) => group_geom.matrix.MultiplyPoint(local);

    protected void ComputeBBox()
    {
        var builder = new BVH.BBoxBuilder();
        ForEachVertex(v => builder.Add((Vector3)v));
        bbox = builder.GetBBox();
    }

    /// <summary>
    /// Every vertex, in model coordinates.
    /// </summary>
    public void ForEachVertex(Action<Vector3d> callback)
    {
        GetFaceEdgeDefinition().ForEachVertex(v => callback(ToModel(v)));
    }

    /// <summary>
    /// The plane of a face or the line of an edge.
    /// </summary>
    public abstract AffineSubspace GetSubspace();

    public abstract float SqrDistanceToPoint(Vector3 point);

    /// <summary>
    /// The nearest vertex to point. The returned distance is measured in model coordinates, but
    /// the vertex is given in the definition's local coordinates (callers map it with
    /// group_geom.matrix).
    /// </summary>
    public double ClosestVertex(Vector3d point, out Vector3d vertex)
    {
        double best = double.PositiveInfinity;
        Vector3d best_v = Vector3d.zero;
        GetFaceEdgeDefinition().ForEachVertex(v =>
        {
            double d = Vector3d.Distance2(ToModel(v), point);
            if (d < best)
            {
                best = d;
                best_v = v;
            }
        });
        vertex = best_v;
        return Math.Sqrt(best);
    }

    /// <summary>
    /// The nearest visible edge to point, in model coordinates, and its distance.
    /// </summary>
    public double ClosestEdge(Vector3d point, out SymEdge edge)
    {
        double best = double.PositiveInfinity;
        SymEdge best_e = default;
        GetFaceEdgeDefinition().ForEachEdge(e =>
        {
            var me = new SymEdge(ToModel(e.v1), ToModel(e.v2));
            double d = point.DistanceToSegment2(me.v1, me.v2);
            if (d < best)
            {
                best = d;
                best_e = me;
            }
        }, true);
        edge = best_e;
        return Math.Sqrt(best);
    }

    protected float SqrDistanceToEdges(Vector3 point)
    {
        Vector3d p = point;
        double best = double.PositiveInfinity;
        GetFaceEdgeDefinition().ForEachEdge(e =>
        {
            double d = p.DistanceToSegment2(ToModel(e.v1), ToModel(e.v2));
            if (d < best)
                best = d;
        }, true);
        return (float)best;
    }
}


/// <summary>
/// A face placed by a group. Its plane in model coordinates is computed once, when the group
/// builds it.
/// </summary>
public class FaceGeometry : AbstractGeometry
{
    public readonly FaceDefinition fdef;
    readonly Plane local_plane;

    public FaceGeometry(GroupGeometry group_geom, FaceDefinition fdef) : base(group_geom)
    {
        this.fdef = fdef;
        // The normal goes through the inverse transpose, so it stays on the same side of the
        // face under any invertible matrix, mirrors included.
        Matrix4x4d inv = group_geom.inverse_original;
        Vector3d n = fdef.plane.normal;
        var normal = new Vector3d(inv.m00 * n.x + inv.m10 * n.y + inv.m20 * n.z,
                                  inv.m01 * n.x + inv.m11 * n.y + inv.m21 * n.z,
                                  inv.m02 * n.x + inv.m12 * n.y + inv.m22 * n.z);
        if (!(normal.sqrMagnitude > 1e-20))
            normal = group_geom.matrix.MultiplyVector(n);
        local_plane = Plane.FromPointAndNormal(ToModel(fdef.loop[0]), normal);
        ComputeBBox();
    }

    public override FaceEdgeDefinition GetFaceEdgeDefinition() => fdef;

    public Plane GetLocalPlane() => local_plane;

    public override AffineSubspace GetSubspace() => local_plane;

    /// <summary>
    /// The outer loop, in model coordinates.
    /// </summary>
    public IEnumerable<Vector3d> EnumVerticesBoundary()
    {
        var loop = fdef.loop;
        for (int i = 0; i < loop.Length; i++)
            yield return ToModel(loop[i]);
    }

    /// <summary>
    /// True if the point, projected on the face's plane, falls inside the face (holes excluded).
    /// </summary>
    public bool PointInsideFace(Vector3 point)
    {
        return fdef.PointInsideFace(group_geom.inverse_original.MultiplyPoint(point));
    }

    /// <summary>
    /// Squared distance from the point to the nearest visible edge of the face's loops.
    /// </summary>
    public float SqrDistanceFromBorderToPoint(Vector3 point) => SqrDistanceToEdges(point);

    /// <summary>
    /// Squared distance to the plane when the point lies over the inside of the face; infinity
    /// otherwise.
    /// </summary>
    public float SqrDistanceToPointFromInsideFace(Vector3 point)
    {
        if (!PointInsideFace(point))
            return float.PositiveInfinity;
        float d = (float)local_plane.SignedDistanceToPoint(point);
        return d * d;
    }

    public override float SqrDistanceToPoint(Vector3 point)
    {
        float border = SqrDistanceFromBorderToPoint(point);
        return Mathf.Min(border, SqrDistanceToPointFromInsideFace(point));
    }
}


/// <summary>
/// A loose edge placed by a group.
/// </summary>
public class EdgeGeometry : AbstractGeometry
{
    public readonly EdgeDefinition edef;

    public EdgeGeometry(GroupGeometry group_geom, EdgeDefinition edef) : base(group_geom)
    {
        this.edef = edef;
        ComputeBBox();
    }

    public override FaceEdgeDefinition GetFaceEdgeDefinition() => edef;

    public override AffineSubspace GetSubspace()
    {
        Vector3d a = ToModel(edef.v1), b = ToModel(edef.v2);
        if (a == b)
            return new SinglePoint(a);
        return new Line(a, (b - a).normalized);
    }

    public override float SqrDistanceToPoint(Vector3 point) => SqrDistanceToEdges(point);
}
}
