using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4 {

/// <summary>
/// Common base of FaceDefinition and EdgeDefinition: one entity of a component definition, in the
/// definition's local coordinates. entity_id is the id the Plug gave the entity in the entity
/// stream; 0 means the definition was replaced or is a temporary copy.
/// </summary>
public abstract class FaceEdgeDefinition
{
    public int entity_id;

    public abstract IEnumerable<Vector3d> EnumVertices();
    public abstract void ForEachVertex(Action<Vector3d> callback);
    public abstract IEnumerable<SymEdge> EnumEdges();
    /// <summary>
    /// With ignore_internal_edges set, edges flagged hidden (soft) inside a face are skipped.
    /// </summary>
    public abstract void ForEachEdge(Action<SymEdge> callback, bool ignore_internal_edges);
    public abstract bool ContainsVertex(Vector3d vertex);
    public abstract bool ContainsEdge(SymEdge edge);
    public abstract bool ContainsApproxEdge(SymEdge edge);
    public abstract void AddBounds(ref BoundsBuilder builder);
    /// <summary>
    /// Moves the entity in place; reverse is set for a transform with a negative determinant.
    /// </summary>
    public abstract void TransformFaceEdge(in Matrix4x4d transform, in Matrix4x4d inverse, bool reverse);
    public abstract bool EdgeIsPartOfCurve(SymEdge edge);
}

/// <summary>
/// An undirected edge: equality and hashing ignore the order of v1 and v2, so (a, b) and (b, a)
/// are the same key in a HashSet, while v1 and v2 keep the direction they were given.
/// </summary>
public struct SymEdge : IEquatable<SymEdge>
{
    public Vector3d v1, v2;

    public SymEdge(Vector3d v1, Vector3d v2)
    {
        this.v1 = v1;
        this.v2 = v2;
    }

    public SymEdge Reverse() => new SymEdge(v2, v1);

    public bool Equals(SymEdge other) =>
        (v1 == other.v1 && v2 == other.v2) || (v1 == other.v2 && v2 == other.v1);

    public override bool Equals(object obj) => obj is SymEdge other && Equals(other);

    public override int GetHashCode() => v1.GetHashCode() ^ v2.GetHashCode();

    public static bool operator ==(SymEdge a, SymEdge b) => a.Equals(b);
    public static bool operator !=(SymEdge a, SymEdge b) => !a.Equals(b);

    public override string ToString() => $"SymEdge({v1}, {v2})";
}

/// <summary>
/// Three consecutive loop vertices: v2 is the corner, v1 the vertex before it and v3 the one
/// after it.
/// </summary>
public struct VertexTriplet
{
    public Vector3d v1, v2, v3;
}

/// <summary>
/// Marks whether a component definition waits for its entities in the current update cycle. The
/// background thread compares cookie with its per-cycle "waiting" and "got data" objects.
/// </summary>
public struct ComponentDefinitionReadyFlag
{
    public object cookie;
}
}
