/*
 * Represents a single line segment between two double-precision endpoints and answers the vertex,
 * edge, containment, bounds and transform queries declared by FaceEdgeDefinition. Its one edge is
 * rebuilt as a SymEdge from the fields on every call, so results follow in-place transforms.
 * EdgeCurveDefinition is the same segment but reports its edge as part of a curve.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;



namespace VRSketch4 {

public class EdgeDefinition : FaceEdgeDefinition
{
    public EdgeDefinition(int entity_id, Vector3d v1, Vector3d v2)
    {
        this.entity_id = entity_id;
        this.v1 = v1;
        this.v2 = v2;
    }

    public Vector3d v1;
    public Vector3d v2;

    public override IEnumerable<Vector3d> EnumVertices() {
        return new Vector3d[2] { v1, v2 };
    }

    public override void ForEachVertex(Action<Vector3d> callback) {
        callback(v1);
        callback(v2);
    }

    /// <summary>
    /// Built fresh from v1 and v2 each time rather than stored, so it always reflects the endpoints
    /// after TransformFaceEdge.
    /// </summary>
    public SymEdge AsEdge() {
        return new SymEdge(v1, v2);
    }

    public override IEnumerable<SymEdge> EnumEdges() {
        return new SymEdge[1] { this.AsEdge() };
    }

    public override void ForEachEdge(Action<SymEdge> callback, bool ignore_hidden_edges) {
        callback(this.AsEdge());
    }

    public override bool ContainsVertex(Vector3d vertex)
    {
        return (v1 == vertex || v2 == vertex);
    }

    public override bool ContainsEdge(SymEdge edge)
    {
        // Exact coordinate equality in either orientation, so (v2,v1) matches as well as (v1,v2).
        return (edge.v1 == v1 && edge.v2 == v2) ||
               (edge.v2 == v1 && edge.v1 == v2);
    }

    /* Return True if the edge is approx our edge, where "approx" means that the
       precision is not better than 1E-5. */
    public override bool ContainsApproxEdge(SymEdge edge)
    {
        const double epsilon = 1E-5;
        // Squared distances are compared with epsilon squared, which avoids a square root; both
        // endpoints must be within 1E-5, trying the direct pairing first and then the swapped one.
        if (Vector3d.Distance2(v1, edge.v1) < epsilon * epsilon &&
            Vector3d.Distance2(v2, edge.v2) < epsilon * epsilon)
            return true;

        if (Vector3d.Distance2(v1, edge.v2) < epsilon * epsilon &&
            Vector3d.Distance2(v2, edge.v1) < epsilon * epsilon)
            return true;
        return false;
    }

    public override void AddBounds(ref BoundsBuilder builder) {
        builder.Add((Vector3)v1);
        builder.Add((Vector3)v2);
    }

    public override void TransformFaceEdge(in Matrix4x4d transform,
                                           in Matrix4x4d inverse, bool reverse)
    {
        // Endpoints are mapped as points, so translation applies, and the fields are overwritten
        // in place.
        v1 = transform.MultiplyPoint(v1);
        v2 = transform.MultiplyPoint(v2);
    }

    public override bool EdgeIsPartOfCurve(SymEdge edge)
    {
        return false;
    }
}


public class EdgeCurveDefinition : EdgeDefinition
{
    public EdgeCurveDefinition(int entity_id, Vector3d v1, Vector3d v2)
    : base(entity_id, v1, v2) {}

    /// <summary>
    /// Returns true for any argument, without checking that it is this edge.
    /// </summary>
    public override bool EdgeIsPartOfCurve(SymEdge edge)
    {
        return true;
    }
}
}
