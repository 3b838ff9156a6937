/*
 * Holds the editor-configured prefabs, materials, colors and flag constants used for picking and
 * highlighting, and keeps the current selection list and a short list of recent input points. The
 * nested Select types describe one pick each: a subspace point, a vertex, a point on an edge, a
 * point on a face, a group or empty space. Each can report its point and constraint subspace, move
 * within that subspace, flash itself and report ids or endpoints. Setup must run before any other
 * instance member, because it stores the static model, creates the selection list and computes the
 * scale factors that size the pick radii. After a model change, UpdateComplete clears the
 * selection and the finder caches. SetSelection rebuilds the selection from face/group ids and
 * edge endpoint pairs, the same shape that PushUpdate writes out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.AffineSpace;
using VRSketch4.Dialog;

namespace VRSketch4
{
    [CreateAssetMenu(
         fileName = "Selection.asset",
         menuName = "VRSketch/Selection",
         order = 999)]
    public class Selection : ScriptableObject
    {
        /// <summary>
        /// Shared tolerance: snapping an edge fraction to the midpoint, the plane-distance test in
        /// SelectOnFace.ContainsPoint and the between-points test in SelectAlongEdge.ContainsPoint.
        /// </summary>
        public const double EPSILON = 1E-5;

        public O_Mesh emptyMeshPrefab;
        public O_InstancedEdges instancedEdgesPrefab;
        /// <summary>
        /// Overlay prefabs for batched selection drawing: thick edges for
        /// SelectAlongEdge.FlashSelection, selected faces for SelectOnFace.FlashSelection, plain
        /// faces for SelectGroup bounding boxes.
        /// </summary>
        public O_InstancedThickEdges instancedThickEdgesPrefab;
        public O_InstancedFaces instancedFacesPrefab;
        public O_InstancedSelFaces instancedSelFacesPrefab;
        public O_InstancedCylinders instancedCylindersPrefab;

        public O_PointerWithMat smallSpherePrefab;
        public O_PointerWithMat verySmallSpherePrefab;
        public O_Pointer inputPointPrefab;
        public O_Pointer inputPointFromTapeMeasurePrefab;
        public O_Pointer crossPointerPrefab;
        public O_Pointer crossTransparentPointerPrefab;

        public O_Pointer lockPrefab;
        public O_Pointer lockUnlockedPrefab;
        public O_Pointer lockRedPrefab;
        public O_Pointer lockRedUnlockedPrefab;
        public O_Pointer tinySpherePrefab;

        public static readonly Color ADD_COLOR = new Color(0.25f, 1.00f, 0.25f);
        public static readonly Color SELECTED_COLOR = new Color(0.75f, 0.44f, 0.81f);
        public static readonly Color DELETE_COLOR = new Color(1.00f, 0.211f, 0.293f);
        public static readonly Color SELECTION_COLOR = new Color(0.1f, 0.1f, 1f);
        public static readonly Color REMOTE_ALIGN_COLOR = new Color(0.475f, 0f, 0.5f);
        public static readonly Color ISOCELE_ALIGN_COLOR = new Color(0.6f, 0.2f, 0.65f);
        /// <summary>
        /// SelectGroup.Flash uses this in place of the requested color whenever the group is
        /// locked.
        /// </summary>
        public static readonly Color LOCKED_GROUP_COLOR = new Color(0.75f, 0f, 0f);
        /// <summary>
        /// Table of eight colors, indexed by an alignment number.
        /// </summary>
        public static readonly Color[] COLOR_FOR_ALIGNMENT = new[] {
            Color.gray, Color.red, Color.blue, new Color(0, 0.5f, 0), Color.green,
            new Color(0, 0, 0.5f), new Color(0.5f, 0, 0), Color.gray};

        public Material defaultMaterial;
        public Material defaultTransparentMaterial;
        public Material selectedTintMaterial;
        public Material selectedOutlineMaterial;
        public Material selectedFaceMaterial;
        public Material selectedFaceRemoteMaterial;
        public Material selectedEdgeMaterial;
        public Material groupBoundingBoxMaterial;
        public Material hiddenEdgeMaterial;
        public Material debugMaterial;
        public Material replayMaterial;
        public Material toolTransferTempMaterial;
        public Material groupFlashMaterial;

        public O_TextHint textHintPrefab;
        public O_Cylinder cylinderPrefab;

        public Shader silhouetteShader;

        public O_Pointer cantUseToolPrefab;

        public Material thickLineMaterial;
        public Material thickDashedLineMaterial;
        public Material unlitMaterial;

        // permanent pointers
        public O_SnapDistance snapDistancePrefab;

        // materials used by to show nearby collectable vertices
        public Material[] nearbyVerticesMaterials;

        // materials to show that the user did something wrong (like trying to split a group by moving one
        // of its faces)
        public Material[] blinkMaterials;

        // rulers used by VelocityRotation and GrabRotation
        public O_PointerWithMat[] rulerPrefabs;

        // snatch icons
        public O_Pointer[] snatchIconPrefabs;
        /// <summary>
        /// Both arrays are indexed by a snatch code from GetSnatchIcon: codes below _SN_IN_GROUP
        /// index snatchIconPrefabs directly, and group codes index snatchIconGroupPrefabs after
        /// _SN_IN_GROUP is subtracted. Each array needs an entry for every code that can be
        /// returned.
        /// </summary>
        public O_Pointer[] snatchIconGroupPrefabs;

        /// <summary>
        /// Snatch icon codes. All are below 64, so SelectGroup can OR _SN_IN_GROUP into them and
        /// FlashSnatchIcon can subtract it back; for example, SN_MIDPOINT | 64 = 67 maps to
        /// snatchIconGroupPrefabs[3].
        /// </summary>
        public const int SN_VOID = 0;
        public const int SN_VERTEX = 1;
        public const int SN_EDGE = 2;
        public const int SN_MIDPOINT = 3;
        public const int SN_FACE = 4;
        public const int SN_FACE_CENTER = 5;
        public const int SN_INTERSECT = 6;
        public const int _SN_IN_GROUP = 64;

        /// <summary>
        /// Bit flags meant to be combined. The ONLY_* values are unions of the other IGN_* bits:
        /// ONLY_VERTEX = IGN_EDGE|IGN_FACE (6), ONLY_EDGE = IGN_VERTEX|IGN_FACE (5) and ONLY_FACE =
        /// IGN_VERTEX|IGN_EDGE (3). None of them includes IGN_MIDPOINT. The values from 16 upward
        /// are each a separate bit.
        /// </summary>
        public const int IGN_VERTEX = 1;
        public const int IGN_EDGE = 2;
        public const int IGN_FACE = 4;
        public const int IGN_MIDPOINT = 8;
        public const int ONLY_VERTEX = 6;
        public const int ONLY_EDGE = 5;
        public const int ONLY_FACE = 3;
        public const int ACCEPT_REFERENTIAL = 16;
        public const int ACCEPT_SUBGROUP = 32;
        public const int ACCEPT_ANYGROUP = 64;
        public const int ACCEPT_SECTIONPLANE = 128;
        public const int IGN_VERTEX_ALONE = 256;
        public const int _ACCEPT_SUBGROUP_FRAME = 512;
        public const int IGN_HIDDEN_EDGE = 1024;
        public const int IGN_FACE_IN_CURRENT_GROUP = 2048;
        public const int PREFER_NEARBY_EDGES = 4096;

        /// <summary>
        /// Upper bound on input_points; AddInputPoint drops the oldest entry to stay within it.
        /// </summary>
        public const int MAX_INPUTPOINTS = 4;

        /// <summary>
        /// Per-color material caches, each built from one base material on this asset. Tint and
        /// outline also pass a builder; the others pass null. The static field initializers call
        /// SceneLoader.Get&lt;Selection&gt;(), so the asset must be obtainable before any Get*
        /// material helper is first used.
        /// </summary>
        private static class MaterialCaches
        {
            internal static readonly MaterialCache regular = new MaterialCache(
                SceneLoader.Get<Selection>().defaultMaterial, null);
            internal static readonly MaterialCache tint = new MaterialCache(
                SceneLoader.Get<Selection>().selectedTintMaterial,
                MaterialCache.BuildAlphaMaterial);
            internal static readonly MaterialCache outline = new MaterialCache(
                SceneLoader.Get<Selection>().selectedOutlineMaterial,
                MaterialCache.BuildHighlightMaterial);
            internal static readonly MaterialCache transparent = new MaterialCache(
                SceneLoader.Get<Selection>().defaultTransparentMaterial, null);
            internal static readonly MaterialCache selected_face = new MaterialCache(
                SceneLoader.Get<Selection>().selectedFaceMaterial, null);
            internal static readonly MaterialCache selected_face_remote = new MaterialCache(
                SceneLoader.Get<Selection>().selectedFaceRemoteMaterial, null);
            internal static readonly MaterialCache selected_edge = new MaterialCache(
                SceneLoader.Get<Selection>().selectedEdgeMaterial, null);
            internal static readonly MaterialCache replay = new MaterialCache(
                SceneLoader.Get<Selection>().replayMaterial, null);
            internal static readonly MaterialCache thickline = new MaterialCache(
                SceneLoader.Get<Selection>().thickLineMaterial, null);
            internal static readonly MaterialCache thickdashedline = new MaterialCache(
                SceneLoader.Get<Selection>().thickDashedLineMaterial, null);
            internal static readonly MaterialCache unlit = new MaterialCache(
                SceneLoader.Get<Selection>().unlitMaterial, null);
            internal static readonly MaterialCache tool_transfer = new MaterialCache(
                SceneLoader.Get<Selection>().toolTransferTempMaterial, null);
            internal static readonly MaterialCache group_flash = new MaterialCache(
                SceneLoader.Get<Selection>().groupFlashMaterial, null);
        }

        // ----------------------------------------------------------------------

        public abstract class Select
        {
            /// <summary>
            /// Contract shared by all picks. GetPoint is the current point, GetSubspace is the
            /// constraint it may move in, and Adjust moves the point toward a target within that
            /// constraint. Some subclasses clamp the move and some ignore it.
            /// </summary>
            public abstract Vector3d GetPoint();
            public abstract string _GetText(string prefix = "");
            public abstract AffineSubspace GetSubspace();
            public abstract void Adjust(Vector3d target);

            /// <summary>
            /// Reports "guide point" when the explicit guide point sits exactly (== comparison) on
            /// this pick's point; otherwise it defers to the subclass text.
            /// </summary>
            public string GetText(string prefix="") {
                if (ToolBase.explicit_guide_point != null &&
                    ToolBase.explicit_guide_point.GetPosition() == GetPoint())
                    return prefix + "guide point";
                return _GetText(prefix);
            }

            /// <summary>
            /// Asks the subspace for a point at the given distance from center near the current
            /// point, then applies it with Adjust. Adjust may clamp or ignore the move, so the
            /// result is verified: the point must land within squared distance 1E-10. If it does
            /// not, the old point is restored and the method returns false. Example: an edge from
            /// (0,0,0) to (1,0,0) with a request at (1.5,0,0) clamps to fraction 1, giving (1,0,0).
            /// The squared gap is 0.25, so the edge is put back and the call fails.
            /// </summary>
            public bool AdjustAtDistance(Vector3d center, double distance)
            {
                var adjusted = GetSubspace().AdjustAtDistance(center, GetPoint(), distance);
                if (adjusted != null)
                {
                    Vector3d oldpoint = GetPoint();
                    Adjust(adjusted.Value);
                    if (Vector3d.Distance2(adjusted.Value, GetPoint()) < 1E-10)
                        return true;
                    Adjust(oldpoint);
                }
                return false;
            }

            /// <summary>
            /// Drawing hooks do nothing by default. FlashPossiblyInsideSubgroup falls back to Flash
            /// unless a subclass transforms into group space.
            /// </summary>
            public virtual void Flash(Color color) { }
            public virtual void FlashPossiblyInsideSubgroup(Color color) { Flash(color); }
            public virtual void FlashSelection(ref InstancedSelection instanced) { }
            public virtual void FlashHiddenEdges() { }

            /// <summary>
            /// With includes_void false, a void pick draws nothing and returns null. Otherwise
            /// GetSnatchIcon picks the prefab and may set the rotation, and the icon is overlaid at
            /// GetPoint.
            /// </summary>
            public O_Pointer FlashSnatchIcon(bool includes_void)
            {
                if (!includes_void && this is SelectVoid)
                    return null;
                var rotation = Quaternion.identity;
                var icon = GetSnatchIcon(ref rotation);
                var sel = SceneLoader.Get<Selection>();
                O_Pointer prefab = (icon < _SN_IN_GROUP ? 
                    sel.snatchIconPrefabs[icon] : sel.snatchIconGroupPrefabs[icon - _SN_IN_GROUP]);
                return ToolBase.OverlayPointer(GetPoint(), rotation, prefab);
            }

            /// <summary>
            /// Returns a snatch code and may set rotation. The default is SN_VOID with the rotation
            /// left as given.
            /// </summary>
            public virtual int GetSnatchIcon(ref Quaternion rotation) { return SN_VOID; }

            /// <summary>
            /// Passed by ref through successive FlashSelection calls. The first pick of each kind
            /// creates its instanced overlay, using color, and stores it here. Later picks append
            /// to that overlay, so the whole selection draws in one batch per kind. Being a struct,
            /// it needs ref for the created overlays to reach the caller.
            /// </summary>
            public struct InstancedSelection {
                public Color color;
                public O_InstancedThickEdges oi_edges;
                public O_InstancedSelFaces oi_selfaces;
                public O_InstancedFaces oi_grpfaces;
            }

            /// <summary>
            /// A null return means no face/edge geometry is attached; TryGetFaceEdgeDefinitions
            /// treats null as failure.
            /// </summary>
            public virtual List<AbstractGeometry> GetAbstractGeometries(bool other_groups_ok)
            {
                return null;
            }

            /// <summary>
            /// Always passes other_groups_ok false, so SelectGroup picks fail here. The array keeps
            /// the list's index order even though it is filled from the end.
            /// </summary>
            public bool TryGetFaceEdgeDefinitions(out FaceEdgeDefinition[] lst)
            {
                List<AbstractGeometry> fegeoms = GetAbstractGeometries(false);
                if (fegeoms == null)
                {
                    lst = null;
                    return false;
                }
                lst = new FaceEdgeDefinition[fegeoms.Count];
                for (int i = lst.Length - 1; i >= 0; i--)
                    lst[i] = fegeoms[i].GetFaceEdgeDefinition();
                return true;
            }

            /// <summary>
            /// Default picks expose no vertices or edges.
            /// </summary>
            public virtual IEnumerable<Vector3d> EnumVertices() { yield break; }
            public virtual IEnumerable<SymEdge> EnumEdges() { yield break; }

            // gives a SelectVoid set at the given position; falls back in case this selection
            // should not be snatchable by mouse, but we still want to do something
            public SelectVoid GiveUpSelection(Vector3d pt)
            {
                return new SelectVoid {
                    position = pt,
                };
            }

            // can only select this select if it's not same as currently selected
            public virtual bool SameAs(Select other) { return false; }

            /// <summary>
            /// Default picks cover no point; IsSelected(Vector3d) depends on the overrides.
            /// </summary>
            public virtual bool ContainsPoint(Vector3d point) { return false; }

            /// <summary>
            /// Only SelectGroup overrides this; EnsureSelection uses it to admit group picks.
            /// </summary>
            public virtual bool IsSubgroup(bool realgroup=false) { return false; }
            public virtual bool IsLocked() { return false; }
            public virtual bool IsLocked(ref string hint) { return false; }
            /// <summary>
            /// The default returns the same shared static empty list on every call.
            /// </summary>
            public virtual List<SelectAlongEdge> FindEdges() { return _EMPTY_SEL_EDGES; }
            public virtual bool CanRoundToCmScale() { return true; }
            public virtual bool IsDirectlyEditable() { return false; }

            /// <summary>
            /// Serialization hook for SetSelection's inputs. Edges append both endpoints to v as a
            /// pair, while faces and groups append a nonzero id to id_list.
            /// </summary>
            public virtual void PushUpdate(List<int> id_list, List<Vector3d> v) { }

            static List<SelectAlongEdge> _EMPTY_SEL_EDGES = new List<SelectAlongEdge>();
        }

        // ------------------------------------------------------------

        public class SelectSubspace : Select
        {
            /// <summary>
            /// Point constrained to an arbitrary subspace. Adjust keeps position inside it by
            /// projection.
            /// </summary>
            public Vector3d position;
            public AffineSubspace subspace;
            public List<AbstractGeometry> fegeoms;

            /// <summary>
            /// Label returned by _GetText; callers may overwrite it.
            /// </summary>
            public string select_name = "subspace";

            public override Vector3d GetPoint() { return position; }
            public override string _GetText(string prefix = "") { return prefix + select_name; }
            public override AffineSubspace GetSubspace() { return subspace; }

            /// <summary>
            /// Projects the target into the subspace, so every position it sets lies in the
            /// subspace.
            /// </summary>
            public override void Adjust(Vector3d target)
            {
                position = subspace.ProjectPointInside(target);
            }

            public override List<AbstractGeometry> GetAbstractGeometries(bool other_groups_ok)
            {
                return fegeoms;
            }
            public override IEnumerable<Vector3d> EnumVertices() { yield return position; }

            /// <summary>
            /// Matches only another SelectSubspace whose position is within squared distance 1e-10
            /// and whose subspace reports SameAs.
            /// </summary>
            public override bool SameAs(Select other)
            {
                var o = other as SelectSubspace;
                return (o != null && Vector3d.Distance2(o.position, position) < 1e-10
                        && o.subspace.SameAs(subspace));
            }

            public override int GetSnatchIcon(ref Quaternion rotation) { return SN_INTERSECT; }
        }

        // ------------------------------------------------------------

        public class SelectVertex : Select
        {
            /// <summary>
            /// A fixed point. Adjust ignores targets, so AdjustAtDistance succeeds only if the
            /// subspace returns this same point.
            /// </summary>
            public Vector3d position;

            public List<AbstractGeometry> fegeoms;

            public override Vector3d GetPoint() { return position; }
            public override string _GetText(string prefix="") { return prefix + "vertex"; }
            /// <summary>
            /// The constraint is the single point at position, so the vertex cannot move.
            /// </summary>
            public override AffineSubspace GetSubspace() { return new SinglePoint(position); }
            public override void Adjust(Vector3d target) { }

            public override List<AbstractGeometry> GetAbstractGeometries(bool other_groups_ok)
            {
                return fegeoms;
            }
            public override IEnumerable<Vector3d> EnumVertices() { yield return position; }

            /// <summary>
            /// Equality is by position only; attached geometries are ignored.
            /// </summary>
            public override bool SameAs(Select other)
            {
                return (other is SelectVertex &&
                        Vector3d.Distance2(((SelectVertex)other).position, position) < 1E-10);
            }

            /// <summary>
            /// For every edge of every attached geometry whose endpoint equals position exactly,
            /// builds an edge pick with p1 set to this vertex and an exact fraction of 0, so its
            /// point is the vertex itself. An edge listed by two geometries yields two entries.
            /// With no geometries the result is an empty new list.
            /// </summary>
            public override List<SelectAlongEdge> FindEdges()
            {
                var result = new List<SelectAlongEdge>();
                if (fegeoms == null)
                    return result;
                foreach (AbstractGeometry fegeom in fegeoms)
                {
                    FaceEdgeDefinition fdef = fegeom.GetFaceEdgeDefinition();
                    foreach (SymEdge edge in fdef.EnumEdges())
                    {
                        Vector3d fixed_point, variable_point;
                        if (edge.v1 == position)
                        {
                            fixed_point = edge.v1;
                            variable_point = edge.v2;
                        }
                        else if (edge.v2 == position)
                        {
                            fixed_point = edge.v2;
                            variable_point = edge.v1;
                        }
                        else
                        {
                            continue;
                        }
                        result.Add(new SelectAlongEdge
                        {
                            p1 = fixed_point,
                            p2 = variable_point,
                            fraction = 0,
                            exact_fraction = true,
                        });
                    }
                }
                return result;
            }

            /// <summary>
            /// Behaves in two modes depending on the show-edges option. With edges shown, only face
            /// geometries contribute: their hidden edges that touch this vertex are overlaid as
            /// hidden edges, then every edge of every geometry is drawn black. With edges not
            /// shown, all edges touching the vertex are drawn as hidden edges.
            /// </summary>
            public override void FlashHiddenEdges()
            {
                bool show_real_edges = SettingsRendering.GetOptionShowEdges();

                if (fegeoms == null)
                    return;

                foreach (AbstractGeometry fegeom in fegeoms)
                {
                    IEnumerable<SymEdge> iterator;

                    if (show_real_edges)
                    {
                        if (!(fegeom is FaceGeometry))
                            continue;
                        iterator = ((FaceGeometry)fegeom).fdef.EnumHiddenEdges();
                    }
                    else
                    {
                        iterator = fegeom.GetFaceEdgeDefinition().EnumEdges();
                    }
                    foreach (SymEdge edge in iterator)
                    {
                        Vector3d other_pos;
                        if (edge.v1 == position)
                        {
                            other_pos = edge.v2;
                        }
                        else if (edge.v2 == position)
                        {
                            other_pos = edge.v1;
                        }
                        else
                        {
                            continue;
                        }
                        ToolBase.OverlayHiddenEdge(position, other_pos);
                    }
                }
                if (show_real_edges)
                {
                    // The second pass draws whole geometries, not just the edges touching the
                    // vertex.
                    var mat = GetMaterial(Color.black);
                    foreach (AbstractGeometry fegeom in fegeoms)
                        fegeom.GetFaceEdgeDefinition().ForEachEdge(edge =>
                                ToolBase.OverlayEdge(edge.v1, edge.v2, mat, 0), true);
                }
            }

            public override int GetSnatchIcon(ref Quaternion rotation) { return SN_VERTEX; }
        }

        // ------------------------------------------------------------

        public class SelectAlongEdge : Select
        {
            /* This represents a point that moves along the edge between p1..p2.  It is not
               necessarily the whole edge that's currently selected, but by default it is.
               fraction is usually between 0 and 1, but can also be out of bounds, indicating
               a point that is further along (or "BEFORE" p1), and not actually on the edge.
               If exact_fraction is false, then fraction is ignored, and it is the position
               that is considered.  Allowing fraction in a wider range instead of exact_fraction==false
               is useful for characterizing which alignment has been chosen.
             */
            public Vector3d p1;
            /// <summary>
            /// p1 and p2 are the edge endpoints. fraction places the point between them, and
            /// exact_fraction decides whether the pick is a fixed point or slides along the edge.
            /// </summary>
            public Vector3d p2;
            public double fraction;
            public bool exact_fraction;

            public List<AbstractGeometry> fegeoms;

            /// <summary>
            /// Unclamped, so fractions outside 0..1 extrapolate: with p1=(0,0,0), p2=(2,0,0) and
            /// fraction 1.5 the point is (3,0,0).
            /// </summary>
            public override Vector3d GetPoint()
            {
                return Vector3d.LerpUnclamped(p1, p2, fraction);
            }

            /// <summary>
            /// Fills fegeoms lazily on first request through NewClosestFinder, using the model
            /// geometry (Setup must have run). Later calls return the stored list.
            /// </summary>
            public override List<AbstractGeometry> GetAbstractGeometries(bool other_groups_ok)
            {
                if (fegeoms == null)
                {
                    var sel = SceneLoader.Get<Selection>();
                    NewClosestFinder.CompleteEdgeFEGeoms(sel.geometry, this);
                }
                return fegeoms;
            }

            public override string _GetText(string prefix = "")
            {
                // Exact compare is sound because _AdjustFraction snaps near-midpoints to exactly
                // 0.5. A fraction of 0.5 reads "midpoint" even when exact_fraction is false, as
                // with TurnToSelection's default.
                if (fraction == 0.5)
                    return prefix + "midpoint";
                if (exact_fraction)
                    return prefix + "edge point";
                return prefix + "edge";
            }

            /// <summary>
            /// An exact pick is a single point. Otherwise the constraint is the infinite line
            /// through p1 along the edge direction.
            /// </summary>
            public override AffineSubspace GetSubspace()
            {
                return (exact_fraction ? (AffineSubspace)new SinglePoint(GetPoint()) :
                    (AffineSubspace)new Line(p1, (p2 - p1).normalized));
            }

            /// <summary>
            /// Values within EPSILON of 0.5 become exactly 0.5 and set exact_fraction. After that
            /// Adjust stops moving the point, so a snapped midpoint stays put. Example: 0.500004
            /// snaps to 0.5; 0.5002 is kept as is.
            /// </summary>
            void _AdjustFraction(double new_fraction)
            {
                if (Math.Abs(new_fraction - 0.5) < EPSILON)
                {
                    fraction = 0.5;
                    exact_fraction = true;
                }
                else
                    fraction = new_fraction;
            }

            /// <summary>
            /// Projects the target onto the edge: t = V·(target−p1)/V·V, clamped to 0..1. Example:
            /// p1=(0,0,0), p2=(4,0,0) and target (1,3,0) give 4/16 = 0.25. Picks with
            /// exact_fraction set ignore the target.
            /// </summary>
            public override void Adjust(Vector3d target)
            {
                if (!exact_fraction)
                {
                    Vector3d V = p2 - p1;
                    double new_fraction = Vector3d.Dot(V, target - p1) / Vector3d.Dot(V, V);
                    if (new_fraction < 0)
                        new_fraction = 0;
                    else if (new_fraction > 1)
                        new_fraction = 1;
                    _AdjustFraction(new_fraction);
                }
            }

            public override bool IsDirectlyEditable() { return true; }

            public override void Flash(Color color)
            {
                ToolBase.OverlayEdge(p1, p2, GetMaterial(color), 0.005f);
            }

            /// <summary>
            /// The thick-edge overlay is created lazily on the first edge, tinted with
            /// instanced.color; each edge then adds its segment.
            /// </summary>
            public override void FlashSelection(ref InstancedSelection instanced)
            {
                if (instanced.oi_edges == null)
                {
                    var sel = SceneLoader.Get<Selection>();
                    Material mat = GetSelectedEdgeMaterial(instanced.color);
                    instanced.oi_edges = ToolBase.OverlayInstanced(
                        sel.instancedThickEdgesPrefab, mat);
                }
                instanced.oi_edges.Add(p1, p2);
            }

            /// <summary>
            /// Yields both endpoints regardless of fraction.
            /// </summary>
            public override IEnumerable<Vector3d> EnumVertices() { yield return p1; yield return p2; }

            public SymEdge AsEdge() { return new SymEdge(p1, p2); }

            public override IEnumerable<SymEdge> EnumEdges() { yield return AsEdge(); }

            /// <summary>
            /// Returns a new list holding this same instance, not a copy.
            /// </summary>
            public override List<SelectAlongEdge> FindEdges()
            {
                var result = new List<SelectAlongEdge>();
                result.Add(this);
                return result;
            }

            /// <summary>
            /// Matches another edge pick whose endpoints agree within squared distance 1E-10 in
            /// either order; fraction is ignored.
            /// </summary>
            public override bool SameAs(Select other)
            {
                if (!(other is SelectAlongEdge))
                    return false;
                if (Vector3d.Distance2(((SelectAlongEdge)other).p1, p1) < 1E-10 &&
                    Vector3d.Distance2(((SelectAlongEdge)other).p2, p2) < 1E-10)
                    return true;
                if (Vector3d.Distance2(((SelectAlongEdge)other).p1, p2) < 1E-10 &&
                    Vector3d.Distance2(((SelectAlongEdge)other).p2, p1) < 1E-10)
                    return true;
                return false;
            }

            public override bool ContainsPoint(Vector3d point)
            {
                return point.IsBetweenPoints(p1, p2, EPSILON);
            }

            /// <summary>
            /// The inverse of the vertex case: drawn as a hidden edge when edges are hidden, and as
            /// a plain black line when they are shown.
            /// </summary>
            public override void FlashHiddenEdges()
            {
                if (!SettingsRendering.GetOptionShowEdges())
                    ToolBase.OverlayHiddenEdge(p1, p2);
                else
                    ToolBase.OverlayEdge(p1, p2, GetMaterial(Color.black), 0);
            }

            /// <summary>
            /// The icon points along p1→p2. It shows the midpoint icon only when fraction is
            /// exactly 0.5.
            /// </summary>
            public override int GetSnatchIcon(ref Quaternion rotation)
            {
                rotation = Quaternion.LookRotation((Vector3)(p2 - p1));
                return (fraction == 0.5 ? SN_MIDPOINT : SN_EDGE);
            }

            /// <summary>
            /// Writes the endpoints as one consecutive pair, the form SetSelection reads back from
            /// its edge list.
            /// </summary>
            public override void PushUpdate(List<int> id_list, List<Vector3d> v)
            {
                v.Add(p1);
                v.Add(p2);
            }
        }

        // ------------------------------------------------------------

        public class SelectOnFace : Select
        {
            public FaceDefinition face;                // never None if obtained from "one" of the ClosestFinder*
            /// <summary>
            /// Set by the FaceGeometry overload of TurnToSelection. GetAbstractGeometries returns
            /// null without it, and GetSnatchIcon takes its rotation from this geometry's plane.
            /// </summary>
            public FaceGeometry fgeom;
            /// <summary>
            /// Projection target for Adjust and the subspace a non-center pick reports;
            /// TurnToSelection copies it from face.plane.
            /// </summary>
            public AffineSpace.Plane plane;
            public Vector3d position;
            public bool face_center;                   // a hack to fix what can "grab the point"

            public override Vector3d GetPoint() { return position; }

            /// <summary>
            /// A face-center pick is pinned to its point. Otherwise it may slide anywhere on the
            /// plane.
            /// </summary>
            public override AffineSubspace GetSubspace() {
                if (face_center)
                    return new SinglePoint(GetPoint());
                else
                    return plane;  //subspaces are implicitly bounded
            }

            public override string _GetText(string prefix = "")
            {
                if (face_center)
                    return prefix + "face center";  //probably never used
                else
                    return prefix + "face";
            }

            /// <summary>
            /// Without a face definition there is nothing to enumerate, so both return empty
            /// sequences.
            /// </summary>
            public override IEnumerable<Vector3d> EnumVertices() { if (face != null) return face.EnumVertices(); return MyEnum.Empty<Vector3d>(); }
            public override IEnumerable<SymEdge> EnumEdges() { if (face != null) return face.EnumEdges(); return MyEnum.Empty<SymEdge>(); }

            /// <summary>
            /// Builds a fresh one-item list on each call, or returns null when no FaceGeometry is
            /// attached.
            /// </summary>
            public override List<AbstractGeometry> GetAbstractGeometries(bool other_groups_ok)
            {
                if (fgeom != null)
                {
                    var lst = new List<AbstractGeometry>();
                    lst.Add(fgeom);
                    return lst;
                }
                return null;
            }

            /// <summary>
            /// Face-center picks keep their point; otherwise the target is projected onto the
            /// plane.
            /// </summary>
            public override void Adjust(Vector3d target) {
                if (!face_center)
                    position = plane.ProjectPointInside(target);
            }

            public override bool IsDirectlyEditable() { return face != null; }

            public override void Flash(Color color)
            {
                if (face != null)
                    FlashOrthogonalFace(face, color);
            }

            /// <summary>
            /// Draws the face polygon with a translucent tint plus an outline, both taken from the
            /// per-color caches.
            /// </summary>
            public static void FlashOrthogonalFace(FaceDefinition face, Color color)
            {
                Material material = MaterialCaches.tint.Get(color);
                Material silhouette = MaterialCaches.outline.Get(color);
                ToolBase.OverlayGeneralPolygon(face, material, silhouette);
            }

            /// <summary>
            /// The selected-face overlay is created on the first face and reused for the rest of
            /// the batch. A face definition is required here.
            /// </summary>
            public override void FlashSelection(ref InstancedSelection instanced)
            {
                if (instanced.oi_selfaces == null)
                {
                    var sel = SceneLoader.Get<Selection>();
                    var mat = GetSelectedFaceMaterial(instanced.color);
                    instanced.oi_selfaces = ToolBase.OverlayInstanced(
                        sel.instancedSelFacesPrefab, mat);
                }
                Debug.Assert(face != null);
                ToolBase.OverlayFace(instanced.oi_selfaces, face);
            }

            /// <summary>
            /// Identity comparison of face definitions. A pick without a face never matches
            /// anything.
            /// </summary>
            public override bool SameAs(Select other)
            {
                return other is SelectOnFace && face != null && face == ((SelectOnFace)other).face;
            }

            /// <summary>
            /// True only for a point within EPSILON of the plane that also lies inside the face
            /// polygon.
            /// </summary>
            public override bool ContainsPoint(Vector3d point)
            {
                return (face != null &&
                    plane.AbsoluteDistanceToPoint(point) < EPSILON &&
                    face.PointInsideFace(point));
            }

            public override int GetSnatchIcon(ref Quaternion rotation)
            {
                rotation = Quaternion.LookRotation((Vector3)fgeom.GetLocalPlane().normal);
                return (face_center ? SN_FACE_CENTER : SN_FACE);
            }

            /// <summary>
            /// An entity_id of 0 is treated as no id and is not written.
            /// </summary>
            public override void PushUpdate(List<int> id_list, List<Vector3d> v)
            {
                if (face != null && face.entity_id != 0)
                    id_list.Add(face.entity_id);
            }
        }

        // ------------------------------------------------------------

        public class SelectGroup : Select
        {
            public Select item_select;                  // for example an edge inside the group; can also be null
            public GroupGeometry ggeom;                 // the actual group being selected
            /// <summary>
            /// Set by _TurnToSelection to the outermost group below the active group that contains
            /// ggeom. Null means the group is not inside the active one; text, locking and subgroup
            /// tests then treat it as outside.
            /// </summary>
            public GroupGeometry topggeom;

            public Vector3d? pickpoint;                 // cached, only use if feeling comfortable about no rounding errors floating up

            /// <summary>
            /// With realgroup true, image groups do not count as subgroups.
            /// </summary>
            public override bool IsSubgroup(bool realgroup=false)
            {
                return (topggeom != null && (!realgroup || !topggeom.gdef.cdef.is_image));
            }

            /// <summary>
            /// Locking is read from the top group, not from the picked inner group.
            /// </summary>
            public override bool IsLocked()
            {
                return (topggeom != null && topggeom.gdef.locked);
            }

            /// <summary>
            /// The hint is written only when locked; otherwise the caller's value is left
            /// unchanged.
            /// </summary>
            public override bool IsLocked(ref string hint)
            {
                if (IsLocked())
                {
                    if (topggeom.gdef.cdef.is_component_instance)
                        hint = "locked component";
                    else
                        hint = "locked group";
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Computed once and cached in pickpoint. The local point is the inner item's point,
            /// or, without one, the center of the group definition's bounds; reading those bounds
            /// blocks for read access. The local point is then mapped through ggeom.matrix. Only
            /// Adjust clears the cache.
            /// </summary>
            public override Vector3d GetPoint()
            {
                if (pickpoint == null)
                {
                    Vector3d localpoint;
                    if (item_select != null)
                    {
                        localpoint = item_select.GetPoint();
                    }
                    else
                    {
                        Model model = SceneLoader.Get<Model>();
                        using (var read_access = model.geometry.WaitReadAccess())
                        {
                            localpoint = (Vector3d)(read_access.ComputeBounds(ggeom.gdef.cdef).center);
                        }
                    }
                    pickpoint = ggeom.matrix.MultiplyPoint(localpoint);
                }
                return pickpoint.Value;
            }

            /// <summary>
            /// Checks run in order: no top group, then image, then component, then plain group.
            /// </summary>
            public override string _GetText(string prefix = "")
            {
                if (topggeom == null)
                    return prefix + "outside group";
                if (topggeom.gdef.cdef.is_image)
                    return prefix + "image";
                if (topggeom.gdef.cdef.is_component_instance)
                    return prefix + "component";
                return prefix + "group";
            }

            /// <summary>
            /// The inner item's constraint is carried into outer coordinates by ggeom.matrix.
            /// Without an item, the pick is unconstrained.
            /// </summary>
            public override AffineSubspace GetSubspace()
            {
                if (item_select == null)
                    return WholeSpace.singleton;
                AffineSubspace g = item_select.GetSubspace();
                return g.Transform(ggeom.matrix);
            }

            /// <summary>
            /// Maps the target into the group's local space through inverse_original and forwards
            /// it to the inner item. It then drops the cached pickpoint so GetPoint recomputes.
            /// Without an item nothing moves.
            /// </summary>
            public override void Adjust(Vector3d target)
            {
                target = ggeom.inverse_original.MultiplyPoint(target);
                if (item_select != null)
                {
                    item_select.Adjust(target);
                    pickpoint = null;
                }
            }

            /// <summary>
            /// Bounds of the top group's definition, oriented by its rotated matrix and grown by
            /// expand.
            /// </summary>
            static NotAlignedBounds GetNABounds(Geometry.ReadAccess read_access, GroupGeometry topggeom,
                                                double expand)
            {
                Bounds bounds = read_access.ComputeBounds(topggeom.gdef.cdef);
                return new NotAlignedBounds(bounds, topggeom.GetRotatedGDefMatrix(), expand);
            }

            /// <summary>
            /// Needs a top group. It first tries the precomputed group frames when the model draws
            /// frames around groups, then a non-blocking read access. It fails, returning default
            /// bounds, when the geometry cannot be read right now.
            /// </summary>
            bool TryGetNABounds(double expand, out NotAlignedBounds nabounds)
            {
                if (topggeom != null)
                {
                    var model = SceneLoader.Get<Model>();
                    if (model.frameAroundGroups)
                        if (StaticGroupFrames.TryGetNABounds(topggeom, out nabounds,
                                                             expand_extra: (float)expand))
                            return true;
                    using (var read_access = model.geometry.TryReadAccess())
                    {
                        if (read_access != null)
                        {
                            nabounds = GetNABounds(read_access, topggeom, expand);
                            return true;
                        }
                    }
                }
                nabounds = default(NotAlignedBounds);
                return false;
            }
            /// <summary>
            /// Expand value for bounds that hug the group, the same 0 the parameterless
            /// TryGetNABounds uses.
            /// </summary>
            public static double GetTightFittingExpand()
            {
                return 0;
            }

            /// <summary>
            /// Thickens degenerate axes so a flat group still forms a box. Any axis whose squared
            /// length is below 2.5e-5 of the longest axis's squared length is lengthened along its
            /// basis vector to 0.005 times the longest length. Example: axes of length 2, 1 and 0
            /// give minvalue 1e-4, so the zero axis grows by 0.01.
            /// </summary>
            public bool TryGetNABounds(out NotAlignedBounds nabounds)
            {
                if (!TryGetNABounds(0, out nabounds))
                    return false;

                float dx2 = nabounds.dx.sqrMagnitude;
                float dy2 = nabounds.dy.sqrMagnitude;
                float dz2 = nabounds.dz.sqrMagnitude;
                float max_sqrmag = Mathf.Max(dx2, Mathf.Max(dy2, dz2));
                float minvalue = max_sqrmag * 2.5e-5f;

                if (dx2 < minvalue || dy2 < minvalue || dz2 < minvalue)
                {
                    Vector3 ex, ey, ez;
                    nabounds.ComputeOrthonormalBasis(out ex, out ey, out ez);
                    if (dx2 < minvalue)
                        nabounds.dx += (Mathf.Sqrt(minvalue) - Mathf.Sqrt(dx2)) * ex;
                    if (dy2 < minvalue)
                        nabounds.dy += (Mathf.Sqrt(minvalue) - Mathf.Sqrt(dy2)) * ey;
                    if (dz2 < minvalue)
                        nabounds.dz += (Mathf.Sqrt(minvalue) - Mathf.Sqrt(dz2)) * ez;
                }
                return true;
            }

            public override bool IsDirectlyEditable() { return topggeom != null; }

            /// <summary>
            /// When no bounds are available, only a pick outside any subgroup falls back to
            /// flashing its inner item. Otherwise it draws box edges, then a translucent box at
            /// alpha 0.3, then a group-flash box at alpha 0.2. Locked groups always use
            /// LOCKED_GROUP_COLOR.
            /// </summary>
            public override void Flash(Color color)
            {
                NotAlignedBounds nabounds;
                if (!TryGetNABounds(out nabounds))
                {
                    if (topggeom == null && item_select != null)
                        item_select.Flash(color);
                    return;
                }
                if (IsLocked())
                    color = LOCKED_GROUP_COLOR;
                ToolBase.OverlayBoxEdges(nabounds, GetMaterial(color), 0);
                ToolBase.OverlayBox(nabounds, GetMaterial(color.CustomizeAlpha(0.3f)),
                                    null, false, false);
                ToolBase.OverlayBox(nabounds, GetGroupFlashMaterial(color.CustomizeAlpha(0.2f)),
                                    null, false, true);
            }

            /// <summary>
            /// Highlights the inner face or edge in outer coordinates through ggeom.matrix, without
            /// drawing the group box. Other item kinds and a null item draw nothing.
            /// </summary>
            public override void FlashPossiblyInsideSubgroup(Color color)
            {
                Select sel = item_select;
                if (sel != null)
                {
                    if ((sel as SelectOnFace)?.face != null)
                    {
                        Material material = MaterialCaches.tint.Get(color);
                        Material silhouette = MaterialCaches.outline.Get(color);
                        ToolBase.OverlayFace(((SelectOnFace)sel).face, material, silhouette,
                                             transform: ggeom.matrix);
                    }
                    else if (sel is SelectAlongEdge)
                    {
                        var ae = (SelectAlongEdge)sel;
                        Vector3d p1 = ggeom.matrix.MultiplyPoint(ae.p1);
                        Vector3d p2 = ggeom.matrix.MultiplyPoint(ae.p2);
                        ToolBase.OverlayEdge(p1, p2,
                            GetMaterial(color), 0.005f);
                    }
                }
            }

            /// <summary>
            /// Alpha 0.45 is below GetMaterial's 0.99 cutoff, so this always comes from the
            /// transparent cache.
            /// </summary>
            public static Material GetMaterialForGroupSelection(Color color)
            {
                return GetMaterial(color.CustomizeAlpha(0.45f));
            }

            /// <summary>
            /// The face overlay is created with the first group. A group whose bounds cannot be
            /// read right now is skipped but still leaves the overlay created.
            /// </summary>
            public override void FlashSelection(ref InstancedSelection instanced)
            {
                if (instanced.oi_grpfaces == null)
                {
                    var sel = SceneLoader.Get<Selection>();
                    Material material = GetMaterialForGroupSelection(instanced.color);
                    instanced.oi_grpfaces = ToolBase.OverlayInstanced(sel.instancedFacesPrefab, material);
                }
                NotAlignedBounds nabounds;
                if (TryGetNABounds(out nabounds))
                    ToolBase.OverlayBox(instanced.oi_grpfaces, nabounds);
            }

            /// <summary>
            /// Among the types here only SelectGroup reports IsSubgroup, which makes the cast
            /// valid. Two picks inside the same top group match even when their inner items differ.
            /// </summary>
            public override bool SameAs(Select other)
            {
                return (other != null && other.IsSubgroup()
                        && topggeom == ((SelectGroup)other).topggeom);
            }

            /// <summary>
            /// Takes the inner item's code and ORs in _SN_IN_GROUP. For edges the rotation is
            /// recomputed from the transformed endpoints; other items keep the rotation they set.
            /// Example: a face item returns 4|64 = 68, which selects snatchIconGroupPrefabs[4].
            /// </summary>
            public override int GetSnatchIcon(ref Quaternion rotation)
            {
                int result;
                if (item_select != null)
                {
                    result = item_select.GetSnatchIcon(ref rotation);
                    if (item_select is SelectAlongEdge)
                    {
                        var sae = (SelectAlongEdge)item_select;
                        Vector3d p1 = ggeom.matrix.MultiplyPoint(sae.p1);
                        Vector3d p2 = ggeom.matrix.MultiplyPoint(sae.p2);
                        rotation = Quaternion.LookRotation((Vector3)(p2 - p1));
                    }
                }
                else
                {
                    result = SN_VOID;
                }
                return result | _SN_IN_GROUP;
            }

            /// <summary>
            /// Yields geometry only when the caller accepts other groups and an item exists. It
            /// then asks the item with other_groups_ok set.
            /// </summary>
            public override List<AbstractGeometry> GetAbstractGeometries(bool other_groups_ok)
            {
                if (!other_groups_ok || item_select == null)
                    return null;
                return item_select.GetAbstractGeometries(other_groups_ok: true);
            }

            /// <summary>
            /// A group_id of 0 counts as no id and is not written.
            /// </summary>
            public override void PushUpdate(List<int> id_list, List<Vector3d> v)
            {
                if (topggeom != null && topggeom.gdef.group_id != 0)
                    id_list.Add(topggeom.gdef.group_id);
            }
        }

        // ------------------------------------------------------------

        public class SelectVoid : Select
        {
            /// <summary>
            /// Free point in space. Adjust moves it to any target, so AdjustAtDistance succeeds
            /// whenever the subspace supplies a point.
            /// </summary>
            public Vector3d position;

            public override Vector3d GetPoint() { return position; }

            public override string _GetText(string prefix = "") { return ""; }

            public override AffineSubspace GetSubspace()
            {
                return WholeSpace.singleton;
            }

            public override void Adjust(Vector3d target)
            {
                position = target;
            }
        }

        // selection-related temporary markings
        public List<InputPoint> input_points = new List<InputPoint>();

        /// <summary>
        /// Static and assigned in Setup. The geometry property and the lazy edge-geometry lookup
        /// read it, so both need Setup to have run.
        /// </summary>
        private static Model model;
        private static bool _ready = false;

        /// <summary>
        /// Snapshot of currently_selected.Version, taken in Setup and at the end of SetSelection.
        /// </summary>
        public object version_selection_in_sketchup;

        /// <summary>
        /// correction_model_scale = 1 / model localScale.y. The ctrl variant also multiplies by the
        /// snap scale setting and divides by 0.05. Example: localScale.y 0.5 gives 2, and a snap
        /// scale of 0.1 then gives 4.
        /// </summary>
        double correction_model_scale;      // the size of the model apparent on screen is inversely
        double correction_model_scale_ctrl; // proportional to this scale factor

        public Geometry geometry { get { return model.geometry; } }
        /// <summary>
        /// Created in Setup and null before it.
        /// </summary>
        public VersionedList<Select> currently_selected { get; private set; }

        // Mainly used to speed up the ";currently_selected.Contains(ggeom)" check.
        int _cache_last_selected_index;

        /// <summary>
        /// Reset to its default by UpdateComplete after every model update.
        /// </summary>
        public BkgndThread.Compute<Bounds?> current_group_bounds { get; set; }

        /// <summary>
        /// The model must be stored before ChangedTopLevelScale so the scale factors exist before
        /// the finder distances are reset. IsReady turns true only at the end.
        /// </summary>
        public void Setup()
        {
            model = SceneLoader.Get<Model>();
            currently_selected = new VersionedList<Select>();
            version_selection_in_sketchup = currently_selected.Version;

            ChangedTopLevelScale(model);

            _ready = true;
        }

        public static bool IsReady()
        {
            return _ready;
        }

        /// <summary>
        /// Colors with alpha at or above 0.99 use the opaque cache; anything lower, such as 0.3,
        /// uses the transparent cache.
        /// </summary>
        public static Material GetMaterial(Color col)
        {
            if (col.a >= 0.99f)
                return MaterialCaches.regular.Get(col);
            else
                return MaterialCaches.transparent.Get(col);
        }

        public static Material GetSilhouetteMaterial(Color col)
        {
            return MaterialCaches.outline.Get(col);
        }

        public static Material GetMaterialReplay(Color col)
        {
            return MaterialCaches.replay.Get(col);
        }

        public static Material GetThickLineMaterial(Color col)
        {
            return MaterialCaches.thickline.Get(col);
        }

        public static Material GetThickDashedLineMaterial(Color col)
        {
            return MaterialCaches.thickdashedline.Get(col);
        }

        public static Material GetSelectedEdgeMaterial(Color col)
        {
            return MaterialCaches.selected_edge.Get(col);
        }

        public static Material GetSelectedFaceMaterial(Color col)
        {
            return MaterialCaches.selected_face.Get(col);
        }

        public static Material GetSelectedFaceRemoteMaterial(Color col)
        {
            return MaterialCaches.selected_face_remote.Get(col);
        }

        public static Material GetUnlitMaterial(Color col)
        {
            return MaterialCaches.unlit.Get(col);
        }

        public static Material GetToolTransferTempMaterial(Color col)
        {
            return MaterialCaches.tool_transfer.Get(col);
        }

        public static Material GetGroupFlashMaterial(Color col)
        {
            return MaterialCaches.group_flash.Get(col);
        }

        /// <summary>
        /// Pick radii in model units. Given the ctrl formula, the vertex radius works out to the
        /// snap scale times the correction. The edge radius is two thirds of that and the face
        /// radius four ninths, so DistanceFaceMin is the smallest of the three.
        /// </summary>
        public double DistanceVertexMin()
        {
            return ScaleDistanceCtrl(0.05);
        }

        public double DistanceEdgeMin()
        {
            return ScaleDistanceCtrl(1.0 /30);
        }

        public double DistanceFaceMin()
        {
            return ScaleDistanceCtrl(1.0 /45);
        }

        public double ScaleDistanceCtrl(double factor)
        {
            return factor * correction_model_scale_ctrl;
        }

        public double ScaleDistance(double distance)
        {
            return (distance * correction_model_scale);
        }

        /// <summary>
        /// Inverses of the scale helpers, done in float. They divide by the factor that
        /// ChangedTopLevelScale last computed.
        /// </summary>
        public float InverseScaleDistanceCtrl(float model_distance)
        {
            return (model_distance / (float)correction_model_scale_ctrl);
        }

        public float InverseScaleDistance(float model_distance)
        {
            return (model_distance / (float)correction_model_scale);
        }

        /// <summary>
        /// Needs calling again whenever the model's scale or the snap-scale setting changes. Both
        /// factors are written before ClosestFinder.ResetDistances, so the finder reads the new
        /// values.
        /// </summary>
        public void ChangedTopLevelScale(Model model)
        {
            double new_correction_model_scale = 1.0 / model.transform.localScale.y;
            double new_ctrl = new_correction_model_scale * SettingsOptions.GetSnapScale()
                / 0.05;

            correction_model_scale = new_correction_model_scale;
            correction_model_scale_ctrl = new_ctrl;

            ClosestFinder.ResetDistances(this);
        }

        /// <summary>
        /// True only for picks of the same runtime type whose points are closer than the face
        /// radius. A null on either side gives false.
        /// </summary>
        public bool SelectNear(Select a, Select b)
        {
            if (a == null || b == null || a.GetType() != b.GetType())
                return false;
            return Vector3d.Distance(a.GetPoint(), b.GetPoint()) < DistanceFaceMin();
        }

        /// <summary>
        /// Creates a vertex with no attached geometry, so FindEdges returns empty and
        /// FlashHiddenEdges draws nothing.
        /// </summary>
        public SelectVertex SelectArtificialVertex(Vector3d position)
        {
            return new SelectVertex {
                position   = position,
            };
        }

        /// <summary>
        /// Merges overlapping points before inserting. An existing entry that the new one contains
        /// is merged into the new one and removed, without advancing the index. If the new point is
        /// contained by an existing one, that entry absorbs it and nothing is inserted. Otherwise
        /// the entry is kept.
        /// </summary>
        public void AddInputPoint(InputPoint ip)
        {
            for (int i = 0; i < input_points.Count; )
            {
                var other_ip = input_points[i];
                if (other_ip.ContainsInputPoint(ip))
                {
                    /* 'ip', which will be added, is "older" than a previously added 'other_ip', but
                     *  it contains more precise data or something.  So what we do is actually propagate
                     *  the changes to 'other_ip' (which probably has been long dead and removed, so
                     *  don't contain up-to-date informations anyway), and then we remove 'other_ip'
                     *  from the list.  Later ips might still have to merge with 'ip', which has now
                     *  contained this longer-dead info.
                     */
                    ip.MergeWithOlder(other_ip);
                    input_points.RemoveAt(i);
                }
                else if (ip.ContainsInputPoint(other_ip))
                {
                    other_ip.MergeWithNewer(ip);
                    return;
                }
                else
                {
                    i++;
                }
            }
            // The list never exceeds MAX_INPUTPOINTS, so removing index 3 drops the oldest entry.
            // Example: with four unrelated points, the last one goes and the new point is placed
            // first.
            if (input_points.Count >= MAX_INPUTPOINTS)
                input_points.RemoveAt(MAX_INPUTPOINTS - 1);
            input_points.Insert(0, ip);
        }

        /// <summary>
        /// Tries the last matched index first, then scans. The cached index may be stale after
        /// removals, but it is bounds-checked and re-verified with SameAs. The comparison calls
        /// SameAs on the stored item with check as the argument.
        /// </summary>
        int GetSelectedIndex(Select check)
        {
            int index = _cache_last_selected_index;
            if (index < currently_selected.Count)
                if (currently_selected[index].SameAs(check))
                    return index;

            for (int i = 0; i < currently_selected.Count; i++)
                if (currently_selected[i].SameAs(check))
                {
                    _cache_last_selected_index = i;
                    return i;
                }
            return -1;
        }

        public bool IsSelected(Select check)
        {
            // Void picks never count as selected.
            if (check is SelectVoid)
                return false;
            return GetSelectedIndex(check) >= 0;
        }

        /// <summary>
        /// True if any selected item covers the point. Only edges and faces override ContainsPoint,
        /// so other kinds never match.
        /// </summary>
        public bool IsSelected(Vector3d point)
        {
            foreach (var item in currently_selected)
                if (item.ContainsPoint(point))
                    return true;
            return false;
        }

        /// <summary>
        /// Removes only the first matching entry.
        /// </summary>
        public bool RemoveSelection(Select sel)
        {
            int index = GetSelectedIndex(sel);
            if (index >= 0)
            {
                currently_selected.RemoveAt(index);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Edges, faces and subgroups are added here; other kinds are not. They are appended only
        /// when no SameAs match is already selected. Returns true
        /// only if the list grew.
        /// </summary>
        public bool EnsureSelection(Select sel)
        {
            if (sel is SelectAlongEdge || sel is SelectOnFace || sel.IsSubgroup())
            {
                if (GetSelectedIndex(sel) < 0)
                {
                    currently_selected.Add(sel);
                    return true;
                }
            }
            return false;
        }

        public bool IsTogetherWithSelection(Select sel)
        {
            return IsSelected(sel) || IsSelected(sel.GetPoint());
        }

        /// <summary>
        /// Lazy: always yields sel first. When sel is selected or lies on a selected item, it then
        /// yields every other selected item that is not SameAs sel.
        /// </summary>
        public IEnumerable<Select> TogetherWithSelection(Select sel)
        {
            yield return sel;

            if (IsTogetherWithSelection(sel))
                foreach (var sel1 in currently_selected)
                    if (!sel1.SameAs(sel))
                        yield return sel1;
        }

        public bool HasSelection()
        {
            return currently_selected.Count > 0;
        }

        /// <summary>
        /// Returns a copy of the current selection, or a one-element array holding sel when nothing
        /// is selected.
        /// </summary>
        public Select[] SelectionOrSingle(Select sel)
        {
            /* Return the currently selected list if there is any, and otherwise
             * return a singleton list of the given sel.
             */
            if (HasSelection())
                return currently_selected.ToArray();
            else
                return new Select[] { sel };
        }

        /// <summary>
        /// Notifies the entity dialog in all cases. Clears the selection unless only orientation or
        /// animation changed, and always resets the group bounds, the finder, laser and
        /// nearby-vertex caches, the redo selection and the input points. Group frames and text
        /// notes are rebuilt only on full updates.
        /// </summary>
        public void UpdateComplete(bool orient_anim_only)
        {
            // If updating orientation/animation, we keep the selection
            EntityInfoDlg.ScheduleUpdate();
            if (currently_selected != null && !orient_anim_only)
                ClearSelection();
            current_group_bounds = default(BkgndThread.Compute<Bounds?>);

            NewClosestFinder.ClearCache();
            LaserFinder.ClearCache();
            NearbyVertices.ClearCache();

            T_Select.RedoSelection.Reset();

            if (input_points != null)
                ClearInputPoints();

            SceneLoader.Get<ToolSelectionUI>().ModelWasUpdated(orient_anim_only);
            if (!orient_anim_only)
            {
                SceneLoader.Get<StaticGroupFrames>().UpdateGroupFrames();
                SceneLoader.Get<TextNotes>().UpdateTextNotes();
            }
        }

        public void ClearInputPoints()
        {
            input_points.Clear();
        }

        /// <summary>
        /// Position defaults to the face center. fgeom stays null, so this pick reports no abstract
        /// geometry.
        /// </summary>
        public SelectOnFace TurnToSelection(FaceDefinition face, Vector3d? position = null)
        {
            return new SelectOnFace
            {
                face       = face,
                plane      = face.plane,
                position   = position ?? face.Center(),
            };
        }

        public SelectOnFace TurnToSelection(FaceGeometry fgeom, Vector3d? position = null)
        {
            var result = TurnToSelection(fgeom.fdef, position);
            result.fgeom = fgeom;
            return result;
        }

        /// <summary>
        /// exact_fraction stays false, so the pick slides along the edge line. With the default
        /// fraction of 0.5 it still reads and shows as a midpoint until adjusted.
        /// </summary>
        public SelectAlongEdge TurnToSelection(Vector3d edge_start, Vector3d edge_end, double fraction = 0.5)
        {
            return new SelectAlongEdge
            {
                p1       = edge_start,
                p2       = edge_end,
                fraction = fraction,
            };
        }

        /// <summary>
        /// Returns null when the group has no rendered geometry yet. When the group lies inside the
        /// active one, it walks up parents, remembering each non-active group, until it reaches the
        /// active group. Example: active A contains B, which contains C; selecting C gives topggeom
        /// = B. A missing parent logs a warning and leaves topggeom null.
        /// </summary>
        SelectGroup _TurnToSelection(Geometry.ReadAccess read_access, GroupGeometry group, Select item_select = null)
        {
            GroupGeometry lastg = null;
            if (!group.HasGotRenderedGeometries)
            {
                return null;
            }
            if (group.is_active_rec)
            {
                GroupGeometry g = group;
                while (!g.is_active_self)
                {
                    lastg = g;
                    g = g.parent;
                    if (g == null)
                    {
                        Debug.LogWarning("_TurnToSelection: parent == null");
                        lastg = null;
                        break;
                    }
                }
            }
            return new SelectGroup { item_select = item_select, ggeom = group, topggeom = lastg };
        }

        /// <summary>
        /// Non-blocking: returns null when read access is unavailable right now, or when the group
        /// is not rendered.
        /// </summary>
        public SelectGroup TryTurnToSelection(GroupGeometry group, Select item_select=null)
        {
            using (var read_access = geometry.TryReadAccess())
            {
                if (read_access == null)
                    return null;
                return _TurnToSelection(read_access, group, item_select);
            }
        }

        /// <summary>
        /// These append without a duplicate check, unlike EnsureSelection.
        /// </summary>
        public void AddToSelection(FaceDefinition face)
        {
            currently_selected.Add(TurnToSelection(face));
        }

        public void AddToSelection(Vector3d v1, Vector3d v2)
        {
            currently_selected.Add(TurnToSelection(v1, v2));
        }

        /// <summary>
        /// Blocks for read access and skips groups that have no rendered geometry yet.
        /// </summary>
        public void AddToSelection(GroupGeometry group)
        {
            using (var read_access = geometry.WaitReadAccess())
            {
                var s = _TurnToSelection(read_access, group);
                if (s != null)
                    currently_selected.Add(s);
            }
        }

        /// <summary>
        /// Adds the edge only if the BVH finds a matching model edge. The query is updated by ref,
        /// so the stored endpoints are the model's own values.
        /// </summary>
        public void AddToSelectionAlmost(Vector3d v1, Vector3d v2, Geometry.BVHAccess bvh_access)
        {
            SymEdge query = new SymEdge(v1, v2);
            if (bvh_access.TryFindExactEdge(ref query))
                AddToSelection(query.v1, query.v2);
        }

        public void ClearSelection()
        {
            currently_selected.Clear();
        }

        /// <summary>
        /// Under one BVH access, clears the selection and adds faces whose ids are listed. It then
        /// adds child groups of the current group whose group_id is listed, and finally edges read
        /// from edge_list as consecutive endpoint pairs. The stored version is then updated to the
        /// resulting list.
        /// </summary>
        public void SetSelection(int[] id_list, Vector3d[] edge_list)
        {
            using (var flattened_bvh_access = geometry.WaitBVHAccess())
            {
                ClearSelection();

                if (id_list.Length > 0)
                {
                    var id_hashset = new HashSet<int>(id_list);
                    foreach (var face in flattened_bvh_access.read_access.FindCurrentFacesWithIds(id_hashset))
                        AddToSelection(face);
                    foreach (var group in flattened_bvh_access.read_access.CurrentGroup().children)
                        if (id_hashset.Contains(group.gdef.group_id))
                            AddToSelection(group);
                }

                for (int i = 0; i < edge_list.Length; i += 2)
                    AddToSelectionAlmost(edge_list[i], edge_list[i + 1], flattened_bvh_access);

                version_selection_in_sketchup = currently_selected.Version;
            }
        }
    }
}
