using System;
using UnityEngine;

namespace VRSketch4 {

/// <summary>
/// One placed instance of a group or component, in the tree that mirrors the model: the root
/// (Geometry.topggeom) places definition 0, and each child places one GroupDefinition of its
/// parent's definition. It holds the instance's matrix (definition coordinates to model
/// coordinates), its visibility, its rendered geometries and its animation slot in the huge
/// sketch. The request thread of GeomBkgndThread builds and changes it ("Th_" members); the main
/// thread reads it under Geometry's read lock.
/// </summary>
public class GroupGeometry
{
    /// <summary>
    /// Regular: shown normally (inside the open group). Alternate: the rest of the model, shown
    /// in the alternate style. Hidden: not built at all.
    /// </summary>
    public enum Visibility : byte
    {
        Regular, Alternate, Hidden
    }

    public readonly Geometry geometry;
    public readonly GroupDefinition gdef;
    /// <summary>
    /// The material given to faces with the default material: the nearest non-default material
    /// of this group or its ancestors.
    /// </summary>
    public readonly SourceMaterial material;
    public readonly bool no_casts_shadows, no_receives_shadows;

    public GroupGeometry parent;
    public GroupGeometry[] children = Array.Empty<GroupGeometry>();
    public Visibility visibility = Visibility.Hidden;
    public bool is_active_self;

    public bool _needs_update;
    public bool _needs_default_texture_pos_update;
    /// <summary>
    /// HugeSketch animation number of this group's geometries: NOANIMATION_CAST_SHADOWS (0),
    /// NOANIMATION_NO_CAST_SHADOWS (1), or an animation slot from ANIMATION_MIN (2) up.
    /// </summary>
    public byte _hs_anim;

    /// <summary>
    /// Definition coordinates to model coordinates: the parent's matrix times the group's own
    /// matrix turned by the orientation angle (components always facing the camera).
    /// </summary>
    public Matrix4x4d matrix { get; private set; }
    /// <summary>
    /// Model coordinates back to definition coordinates: the inverse of matrix.
    /// </summary>
    public Matrix4x4d inverse_original { get; private set; }

    float orientation_angle;
    AbstractGeometry[] rendered_geometries;
    object rendered_version;

    public GroupGeometry(Geometry geometry, GroupDefinition gdef, Matrix4x4d matrix,
                         SourceMaterial material, bool no_casts_shadows, bool no_receives_shadows)
    {
        this.geometry = geometry;
        this.gdef = gdef;
        this.material = material;
        this.no_casts_shadows = no_casts_shadows;
        this.no_receives_shadows = no_receives_shadows;
        _hs_anim = no_casts_shadows ? HugeSketch.NOANIMATION_NO_CAST_SHADOWS
                                    : HugeSketch.NOANIMATION_CAST_SHADOWS;
        SetMatrix(matrix);
    }

    void SetMatrix(Matrix4x4d m)
    {
        matrix = m;
        inverse_original = Matrix4x4d.Inverse(m);
    }

    /// <summary>
    /// True if this group or any group containing it is the current (open) group.
    /// </summary>
    public bool is_active_rec
    {
        get
        {
            for (var g = this; g != null; g = g.parent)
                if (g.is_active_self)
                    return true;
            return false;
        }
    }

    /// <summary>
    /// The group's matrix relative to its parent, turned by the orientation angle.
    /// </summary>
    public Matrix4x4d GetRotatedGDefMatrix() => gdef.RotateMatrixBy(orientation_angle);

    /// <summary>
    /// Recomputes matrix from the parent's matrix and the group definition, after either changed.
    /// The root keeps its matrix.
    /// </summary>
    public void UpdateMatrix()
    {
        if (parent != null)
            SetMatrix(parent.matrix * GetRotatedGDefMatrix());
    }

    public bool Th_HasOrientationAngle() => orientation_angle != 0f;

    /// <summary>
    /// Sets the angle (radians, around the group's own Y axis) and recomputes the matrix, which
    /// also picks up a change of the parent's matrix.
    /// </summary>
    public void Th_SetOrientationAngle(float angle)
    {
        orientation_angle = angle;
        UpdateMatrix();
    }

    /// <summary>
    /// Squared distance from the group's origin, in model coordinates, to the point.
    /// </summary>
    public float RoughEstimateOfDistanceSqr(Vector3 towards)
    {
        return (matrix.ExtractPosition() - towards).sqrMagnitude;
    }

    public HugeSketch GetLargeSketch() => geometry.large_sketches[0];

    public bool HasGotRenderedGeometries => rendered_geometries != null;

    /// <summary>
    /// The geometries built for this group (null entries for entities that gave nothing); an
    /// empty array when the group is not built.
    /// </summary>
    public AbstractGeometry[] RenderedGeometries() => rendered_geometries ?? Array.Empty<AbstractGeometry>();

    public void Th_RenderedGeometries(out AbstractGeometry[] geoms)
    {
        geoms = rendered_geometries;
    }

    /// <summary>
    /// Also gives the face_edge_definitions_version of the definition they were built from.
    /// </summary>
    public void Th_RenderedGeometries(out AbstractGeometry[] geoms, out object version)
    {
        geoms = rendered_geometries;
        version = rendered_version;
    }

    public void Th_UpdateRenderedGeometries(AbstractGeometry[] geoms, object version)
    {
        rendered_geometries = geoms;
        rendered_version = version;
    }

    public override string ToString() => $"GroupGeometry({gdef.group_id}, cdef {gdef.cdef.cdef_id})";
}
}
