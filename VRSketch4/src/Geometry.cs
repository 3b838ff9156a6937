/*
 * Holds the sketch's scene data: component definitions that own faces, edges, texts and child
 * groups placed by matrices, plus a Geometry object that indexes them, tracks the group being
 * edited and guards access with two reader-writer locks. Geometry creates component definitions on
 * demand by id, keeps the top-level group as the root, and hands out ReadAccess or BVHAccess
 * objects whose Dispose releases the read locks taken when they were handed out, so each
 * successful acquisition must be disposed exactly once. Bounds of component definitions are
 * computed recursively through subgroups and cached until cleared. A native transform rewrites a
 * definition's contents in place and compensates every group placing it, so placed instances stay
 * where they were. Rendering settings and model scale are pushed out to the large_sketches array.
 */
using System.Collections.Generic;
using System.Collections;
using System;
using UnityEngine;
using BVH;
using System.Threading;
using System.Linq;
using VRSketch4.Dialog;

namespace VRSketch4
{
    public class TextDefinition
    {
        /// <summary>
        /// Stored as a byte, so the values are 0 to 3 in the declared order.
        /// </summary>
        public enum Style : byte
        {
            NoLeader, NoArrow, Dot, Arrow
        }

        public int entity_id;
        public string text;
        public Vector3d v1, v2;
        public Style style;
        public bool has_sound;

        /// <summary>
        /// Both anchor points go through the matrix as points, so translation applies to them as
        /// well as rotation and scale; the text and style are left as they are.
        /// </summary>
        public void TransformText(in Matrix4x4d transform)
        {
            v1 = transform.MultiplyPoint(v1);
            v2 = transform.MultiplyPoint(v2);
        }
    }

    /// <summary>
    /// Places one component definition (cdef) inside a parent through original_matrix, together
    /// with per-placement flags, material, layer, animation and dynamic-component attributes.
    /// </summary>
    public class GroupDefinition
    {
        public int group_id;
        public bool _seen_flag;
        public bool locked;
        public bool no_casts_shadows;
        public bool no_receives_shadows;
        public Matrix4x4d original_matrix;
        public int group_layer = -1;
        public SourceMaterial material;
        public ComponentDefinition cdef;
        public Animation animation;
        /// <summary>
        /// Flat array of alternating keys and values: even indexes hold keys, odd indexes the value
        /// for the key before it. The dictionary below caches the unstarred pairs and is dropped by
        /// SetAllDynCompAttrs.
        /// </summary>
        string[] dyn_comp_attrs;
        Dictionary<string, string> dyn_comp_attrs_dict;

        public class Animation
        {
            public enum EVariable
            {
                X, Z, Y, RotX, RotZ, RotY,
            };

            /// <summary>
            /// Names the first of the three Rot entries, which come after X, Z and Y in the enum's
            /// declared order.
            /// </summary>
            public const EVariable RotFirst = EVariable.RotX;
            public EVariable variable;
            public double current;
            public double minimum, maximum;
            public float speed;
            public float ease_in = 0;
            public float ease_out = 100;
            public float[] sequence;
        }

        public GroupDefinition() { }

        /// <summary>
        /// Shallow copy: cdef, material, animation, the attribute array and its cached dictionary
        /// are shared with org rather than duplicated, so changing one of those objects affects
        /// both groups.
        /// </summary>
        public GroupDefinition(GroupDefinition org)
        {
            group_id = org.group_id;
            original_matrix = org.original_matrix;
            material = org.material;
            cdef = org.cdef;
            animation = org.animation;
            dyn_comp_attrs = org.dyn_comp_attrs;
            dyn_comp_attrs_dict = org.dyn_comp_attrs_dict;
            group_layer = org.group_layer;
            locked = org.locked;
            no_casts_shadows = org.no_casts_shadows;
            no_receives_shadows = org.no_receives_shadows;
            contains_natively_opened_group = org.contains_natively_opened_group;
        }

        /// <summary>
        /// Angle is in radians, as Math.Sin and Math.Cos take. The middle vector (0,1,0) leaves the
        /// Y axis fixed, so this turns about Y; the rotation is multiplied on the right, so it acts
        /// in the group's local space before original_matrix. Zero returns original_matrix
        /// unchanged.
        /// </summary>
        public Matrix4x4d RotateMatrixBy(float angle)
        {
            if (angle == 0.0f)
                return original_matrix;
            double s = Math.Sin(angle);
            double c = Math.Cos(angle);
            Matrix4x4d m_rot_y = Matrix4x4d.GetMatrixFrom3x3(
                new Vector3d(c, 0, -s),
                new Vector3d(0, 1, 0),
                new Vector3d(s, 0, c));
            return original_matrix * m_rot_y;
        }

        /// <summary>
        /// Nulling the cache makes TryGetDynCompAttributes rebuild it from the new array on its
        /// next call.
        /// </summary>
        public void SetAllDynCompAttrs(string[] attrs)
        {
            dyn_comp_attrs_dict = null;
            dyn_comp_attrs = attrs;
        }

        /// <summary>
        /// Builds the dictionary lazily once and reuses it. Example: ["a","1","*b","2"] yields
        /// {a:"1"}. Returns false only when no attribute array was ever set and nothing is cached.
        /// </summary>
        public bool TryGetDynCompAttributes(
                out Dictionary<string, string> dict)     // unstarred attributes
        {
            dict = dyn_comp_attrs_dict;
            if (dyn_comp_attrs != null && dict == null)
            {
                dict = new Dictionary<string, string>();
                // Starting at 1 and stepping by two reads each key at i-1 with its value at i; an
                // odd-length array leaves its last key unread. A repeated key keeps the later
                // value.
                for (int i = 1; i < dyn_comp_attrs.Length; i += 2)
                {
                    string key = dyn_comp_attrs[i - 1];
                    if (!key.StartsWith("*"))
                        dict[key] = dyn_comp_attrs[i];
                }
                dyn_comp_attrs_dict = dict;
            }
            return dict != null;
        }

        /// <summary>
        /// One line of a starred attribute box: its key, its value, and how far it is indented
        /// beyond the base item level.
        /// </summary>
        public struct DynBoxItem
        {
            public int extra_ident;
            public string key;
            public string value;
        }

        /// <summary>
        /// Groups the starred attributes into boxes: each "**name" key starts a box named without
        /// the stars, and the "***" keys that follow it directly become its items, yielded in array
        /// order.
        /// </summary>
        public IEnumerable<KeyValuePair<string, List<DynBoxItem>>>
                                            EnumStarredDynComp()
        {
            if (dyn_comp_attrs != null)
            {
                int i = 1;
                while (i < dyn_comp_attrs.Length)
                {
                    string key = dyn_comp_attrs[i - 1];
                    string value = dyn_comp_attrs[i];
                    i += 2;

                    // Only keys with exactly two leading stars open a box; unstarred and
                    // single-star keys, and "***" keys that do not follow a header, are stepped
                    // over.
                    if (key.StartsWith("**") && !key.StartsWith("***"))
                    {
                        key = key.Substring(2);
                        var lst = new List<DynBoxItem>();
                        // A non-blank header value becomes the first item, with an empty key and
                        // indent 0.
                        if (!string.IsNullOrWhiteSpace(value))
                            lst.Add(new DynBoxItem { key = "", value = value });

                        while (i < dyn_comp_attrs.Length)
                        {
                            string sub_key = dyn_comp_attrs[i - 1];
                            string sub_value = dyn_comp_attrs[i];
                            // The first key without three leading stars ends this box; i is not
                            // advanced, so the outer loop reads that pair next.
                            if (!sub_key.StartsWith("***"))
                                break;
                            i += 2;
                            // Counts every leading star: "***a" gives indent 0 and key "a",
                            // "*****b" gives indent 2 and key "b".
                            int stars = 3;
                            while (stars < sub_key.Length && sub_key[stars] == '*')
                                stars++;
                            int extra_ident = stars - 3;
                            sub_key = sub_key.Substring(stars);
                            if (sub_value == null)
                                sub_value = "";

                            // When an item is indented deeper than the previous one and that
                            // previous value is empty, the previous value becomes null. DynBoxItem
                            // is a struct and Last() yields a copy, so the item is popped, changed
                            // and added back instead of edited in place.
                            if (lst.Count > 0
                                && extra_ident > lst.Last().extra_ident
                                && lst.Last().value == "")
                            {
                                var prev = lst.Pop();
                                prev.value = null;
                                lst.Add(prev);
                            }
                            
                            lst.Add(new DynBoxItem
                            {
                                extra_ident = extra_ident,
                                key = sub_key,
                                value = sub_value
                            });
                        }
                        // A box with no header value and no items still yields one item with an
                        // empty key and null value, so every yielded list has at least one entry.
                        if (lst.Count == 0)
                            lst.Add(new DynBoxItem { key = "", value = null });

                        yield return new KeyValuePair<string, List<DynBoxItem>>(
                                                      key, lst);
                    }
                }
            }
        }

        public bool contains_natively_opened_group;

        /// <summary>
        /// Prepends transform to the placement. When the placement equals the inverse, the product
        /// would be identity, so identity is stored exactly instead of a rounded product.
        /// </summary>
        public void TransformGroup(in Matrix4x4d transform, in Matrix4x4d inverse)
        {
            if (inverse == original_matrix)
                original_matrix = Matrix4x4d.identity;
            else
                original_matrix = transform * original_matrix;
        }

        /// <summary>
        /// Appends inverse to the placement; when the placement equals transform the product is
        /// identity, which is stored exactly.
        /// </summary>
        public void InverseTransformGroup(in Matrix4x4d transform, in Matrix4x4d inverse)
        {
            if (transform == original_matrix)
                original_matrix = Matrix4x4d.identity;
            else
                original_matrix *= inverse;
        }
    }

    /// <summary>
    /// Shared contents that any number of groups can place: face/edge and text definitions, child
    /// groups keyed by int, cached bounds, and the GroupGeometry objects currently showing it.
    /// </summary>
    public class ComponentDefinition
    {
        public readonly Dictionary<int, GroupDefinition> subgroups =
                        new Dictionary<int, GroupDefinition>();

        public int? cdef_id;
        public bool is_component_instance;
        public bool is_image;
        public bool always_facing_camera;

        public List<FaceEdgeDefinition> face_edge_definitions;
        internal object face_edge_definitions_version;
        public List<TextDefinition> text_definitions;

        public string cdef_name;

        public ComponentDefinitionReadyFlag _build_flag;

        /// <summary>
        /// Each GroupGeometry here has UpdateMatrix called after a native transform of this
        /// definition.
        /// </summary>
        public HashSet<GroupGeometry> rendered_groups = new HashSet<GroupGeometry>();

        // The cached bounds of the component definition.  The real `Bounds b`
        // local bounds needed are:
        //
        //      b.Encapsulate(each child_cdef.ComputeBounds(), child_transform)
        //      b.Encapsulate(each FaceEdgeDefinition) (points only)
        //
        // Note that the global local bounds (_bounds) take account of the child
        // sub-cdefs in the subgroups; the internal local bounds (_this_level_bounds)
        // only contains points from the FaceEdgeDefinition.
        public Bounds? _bounds, _this_level_bounds;

        public NativeTransform native_transform { get; private set; }

        /// <summary>
        /// Nulling a cache makes ComputeBounds or TryComputeThisLevelBounds recompute it from the
        /// current contents on their next call.
        /// </summary>
        public void ClearGlobalBounds()
        {
            _bounds = null;
        }

        public void ClearThisLevelBounds()
        {
            _this_level_bounds = null;
        }

        /// <summary>
        /// Length of the external bounds' diagonal, or 0 when none was set: min (0,0,0) and max
        /// (3,4,0) give 5.
        /// </summary>
        public float BoundsSizeEstimate()
        {
            float size = 0;
            if (external_cdef_bounds.HasValue)
                size = external_cdef_bounds.Value.size.magnitude;
            return size;
        }

        public Bounds? external_cdef_bounds;
        /// <summary>
        /// Index 0 is taken as the minimum corner and index 1 as the maximum, both narrowed to
        /// float; a null array leaves any earlier estimate in place.
        /// </summary>
        public void SetExternalCDefBounds(Vector3d[] bounds_estimate)
        {
            if (bounds_estimate != null)
            {
                Bounds pbounds = new Bounds();
                pbounds.SetMinMax(
                    (Vector3)bounds_estimate[0],
                    (Vector3)bounds_estimate[1]);
                external_cdef_bounds = pbounds;
            }
        }

        /// <summary>
        /// When `transform_open` is given, it is applied natively to this component
        /// definition and accumulated in `native_transform`.  When it is not given,
        /// a previously accumulated native transform is undone.
        /// </summary>
        internal void Th_NativeTransformCDef(
                        GroupGeometry owner_ggeom,
                        Matrix4x4d? transform_open = null)
        {
            Matrix4x4d transf, invtransf;

            // Applying: the new transform goes in front of the accumulated one and its inverse
            // behind the accumulated inverse, so if the stored pair is (T, T⁻¹), a call with U
            // stores (U·T, T⁻¹·U⁻¹), still inverses of each other.
            if (transform_open != null)
            {
                transf = transform_open.Value;
                invtransf = Matrix4x4d.Inverse(transf);

                if (native_transform == null)
                    native_transform = new NativeTransform();
                native_transform.owner = owner_ggeom;
                native_transform.Update(transf * native_transform.transform,
                                        native_transform.inverse * invtransf);
            }
            else
            {
                // Undoing applies the accumulated inverse, with the stored transform as its
                // inverse, then drops native_transform; with nothing accumulated the call returns
                // before changing anything.
                if (native_transform == null)
                    return;
                transf = native_transform.inverse;
                invtransf = native_transform.transform;
                native_transform = null;
            }

            // Apply 'transf' to self.face_edge_definitions,
            // and then call this recursively on all subgroups' cdefs.
            // All this recursively.

            bool neg_det = transf.NegativeDet();

            // neg_det, true when the transform mirrors (negative determinant), is handed to every
            // face and edge along with both matrices.
            if (face_edge_definitions != null)
            {
                foreach (var fed in face_edge_definitions)
                    fed.TransformFaceEdge(in transf, in invtransf, neg_det);
            }

            if (text_definitions != null)
            {
                foreach (var td in text_definitions)
                    td.TransformText(in transf);
            }

            // Child placements get the transform in front, so children move together with the
            // rewritten contents.
            foreach (var kv in subgroups)
                kv.Value.TransformGroup(in transf, in invtransf);

            // Check all other cdefs and fix subgroups that are shared with
            // one of the cdefs being native-transformed:
            var g = owner_ggeom.geometry;
            // Every group, in any definition, that places this definition gets the inverse on its
            // right: for a point p and placement M, M·T⁻¹·(T·p) = M·p, so instances stay put.
            // owner_ggeom is read here in both branches, so it must be non-null.
            foreach (var ocdef in g.Th_EnumAllComponentDefinitions())
                foreach (var kv in ocdef.subgroups)
                    if (kv.Value.cdef == this)
                        kv.Value.InverseTransformGroup(in transf, in invtransf);

            // Update the GroupGeometry objects referring to the transformed cdef.
            if (rendered_groups != null)
                foreach (var child_ggeom in rendered_groups)
                    child_ggeom.UpdateMatrix();

            // Both cached bounds described the untransformed contents, so they are cleared.
            ClearGlobalBounds();
            ClearThisLevelBounds();
        }

        /// <summary>
        /// Null face-edge or text lists count as empty.
        /// </summary>
        public bool IsCompletelyEmpty()
        {
            return (face_edge_definitions == null || face_edge_definitions.Count == 0) &&
                   subgroups.Count == 0 &&
                   (text_definitions == null || text_definitions.Count == 0);
        }
    }

    public class Geometry
    {
        public readonly GeomBkgndThread bkgnd_thread;
        public readonly HugeSketch[] large_sketches;
        public readonly GroupGeometry topggeom;
        private readonly BVH.BVH bvh_tree;

        public bool textures_complete = false;
        public bool any_text_note = false;

        /// <summary>
        /// Maps each registered id to its definition; definitions created with a null id are never
        /// stored here.
        /// </summary>
        private Dictionary<int, ComponentDefinition> component_definitions;
        /// <summary>
        /// Ids of registered definitions flagged to face the camera, kept by
        /// Th_SetAlwaysFacingCamera and removed with their definition.
        /// </summary>
        private HashSet<int> component_definitions_always_facing_camera;

        private GroupGeometry _current_ggeom;

        // _updates_rwlock protects all MESH UPDATES and READING OF THE BVH TREE.
        // It is GLOBAL LOCK across all, except for adding or removing new nodes in
        // the _bvhtree_rwlock.
        internal readonly ReaderWriterLockSlim _updates_rwlock = new ReaderWriterLockSlim(
                                         LockRecursionPolicy.SupportsRecursion);

        // _bvhtree_rwlock protects the BVH tree structure and assures that potentially
        // raytraced nodes are not added or removed concurrently.
        internal readonly ReaderWriterLockSlim _bvhtree_rwlock = new ReaderWriterLockSlim(
                                         LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Created once and handed out again by every access call; holding one stands for holding
        /// the read locks its Dispose releases.
        /// </summary>
        Geometry.ReadAccess _read_access;
        Geometry.BVHAccess _bvh_access;

        /// <summary>
        /// Number of leading entries of large_sketches whose GameObject ChangedModelScale has
        /// deactivated.
        /// </summary>
        int large_sketches_hidden = 0;


        /// <summary>
        /// Definition 0 is fetched or created first so the top group has a registered cdef, then
        /// the top group becomes active and current; UpdateEdgeStyle runs last because it writes to
        /// every entry of large_sketches.
        /// </summary>
        public Geometry(Model model, HugeSketch[] large_sketches)
        {
            this.large_sketches = large_sketches;
            this.bvh_tree = new BVH.BVH();
            this.component_definitions = new Dictionary<int, ComponentDefinition>();
            this.component_definitions_always_facing_camera = new HashSet<int>();

            var gdef = new GroupDefinition {
                group_id = 0,
                cdef = Th_FindComponentDefinitionFromId(0,
                         default(ComponentDefinitionReadyFlag)),
                original_matrix = Matrix4x4d.identity,
                material = model.materials.GetDefaultMaterial()
            };
            this.topggeom = new GroupGeometry(this,
                                              gdef,
                                              Matrix4x4d.identity,
                                              model.materials.GetDefaultMaterial(),
                                              false, false);
            this.topggeom.is_active_self = true;
            this._current_ggeom = this.topggeom;

            this._read_access = new Geometry.ReadAccess { _geometry = this };
            this._bvh_access = new Geometry.BVHAccess {
                _geometry = this,
                _bvh_tree = this.bvh_tree,
                read_access = this._read_access
            };

            this.bkgnd_thread = new GeomBkgndThread(this, this.bvh_tree);

            UpdateEdgeStyle();
        }

        /// <summary>
        /// A known id returns its stored definition and ignores build_flag. An unknown non-null id
        /// creates and registers one, so later calls get the same object; a null id gives a fresh
        /// unregistered definition on every call.
        /// </summary>
        public ComponentDefinition Th_FindComponentDefinitionFromId(
            int? id, ComponentDefinitionReadyFlag build_flag)
        {
            ComponentDefinition cdef;
            if (id == null || !this.component_definitions.TryGetValue((int)id, out cdef))
            {
                cdef = new ComponentDefinition { cdef_id = id, _build_flag = build_flag };
                if (id != null)
                    this.component_definitions.Add((int)id, cdef);
            }
            return cdef;
        }

        public void Th_RemoveComponentDefinitionId(int id)
        {
            this.component_definitions.Remove(id);
            this.component_definitions_always_facing_camera.Remove(id);
        }

        /// <summary>
        /// Returns the live Values view, so adding or removing definitions while enumerating it
        /// throws; Th_ClearGeometry copies with ToList for that reason.
        /// </summary>
        public IEnumerable<ComponentDefinition> Th_EnumAllComponentDefinitions()
        {
            return this.component_definitions.Values;
        }

        /// <summary>
        /// Switches editing back to the top group first, then unregisters every definition except
        /// the top group's own, whose contents are kept.
        /// </summary>
        public void Th_ClearGeometry()
        {
            _Th_ChangeCurrentGroup(this.topggeom);
            var my_cdef = this.topggeom.gdef.cdef;
            foreach (var t in this.component_definitions.ToList())
            {
                var id = t.Key;
                var cdef = t.Value;
                if (cdef != my_cdef)
                    Th_RemoveComponentDefinitionId(id);
            }
        }

        /// <summary>
        /// A definition without an id gets the flag but is not listed, so
        /// ComponentsAlwaysFacingCamera never returns it.
        /// </summary>
        public void Th_SetAlwaysFacingCamera(ComponentDefinition cdef, bool value)
        {
            cdef.always_facing_camera = value;
            if (cdef.cdef_id != null)
            {
                if (value)
                    this.component_definitions_always_facing_camera.Add((int)cdef.cdef_id);
                else
                    this.component_definitions_always_facing_camera.Remove((int)cdef.cdef_id);
            }
        }


        /// <summary>
        /// Read-only view handed out while _updates_rwlock is held for reading; wrap it in using so
        /// the lock is released.
        /// </summary>
        public class ReadAccess : IDisposable
        {
            internal Geometry _geometry;

            public GroupGeometry CurrentGroup()
            {
                return _geometry._current_ggeom;
            }

            public ComponentDefinition CurrentCDef()
            {
                return _geometry._current_ggeom.gdef.cdef;
            }

            public IEnumerable<FaceDefinition> FindCurrentFacesWithIds(HashSet<int> ids)
            {
                var cdef = CurrentCDef();
                if (cdef.face_edge_definitions != null)
                {
                    foreach (FaceEdgeDefinition fedef in cdef.face_edge_definitions)
                        if (fedef is FaceDefinition && ids.Contains(fedef.entity_id))
                            yield return (FaceDefinition)fedef;
                }
            }

            /// <summary>
            /// Adds this definition's own points to a fresh builder, from the cache when present,
            /// otherwise by walking face_edge_definitions and caching the result. Returns false
            /// with the builder left at default only when nothing is cached and
            /// face_edge_definitions is null.
            /// </summary>
            public bool TryComputeThisLevelBounds(ComponentDefinition cdef,
                                                  out BoundsBuilder builder)
            {
                builder = default;
                if (cdef._this_level_bounds == null)
                {
                    if (cdef.face_edge_definitions == null)
                        return false;
                    foreach (var fedef in cdef.face_edge_definitions)
                        fedef.AddBounds(ref builder);
                    cdef._this_level_bounds = builder.GetBounds();
                }
                else
                    builder.Add((Bounds)cdef._this_level_bounds);
                return true;
            }

            /// <summary>
            /// Cached whole bounds are returned directly. Otherwise starts from this level's points
            /// and adds each child definition's bounds placed through its original_matrix,
            /// recursing and caching at every level.
            /// </summary>
            public Bounds ComputeBounds(ComponentDefinition cdef)
            {
                if (cdef._bounds != null)
                    return (Bounds)cdef._bounds;

                // With no face-edge list and no cache, this returns what a default builder gives
                // and caches nothing.
                if (TryComputeThisLevelBounds(cdef, out BoundsBuilder builder) == false)
                    return builder.GetBounds();

                foreach (var kv in cdef.subgroups)
                    builder.Add(new NotAlignedBounds(ComputeBounds(kv.Value.cdef),
                                    kv.Value.original_matrix, 0));

                cdef._bounds = builder.GetBounds();
                return (Bounds)cdef._bounds;
            }

            /// <summary>
            /// Uncached bounds of the definition under matrix: children contribute their cached
            /// local bounds placed by matrix·original_matrix and converted with AlignedBounds,
            /// while this level's vertices are transformed one by one.
            /// </summary>
            public Bounds GetLocalBoundsTransformed(ComponentDefinition cdef,
                                                   Matrix4x4 matrix)
            {
                var bb = new BoundsBuilder();

                foreach (var kv in cdef.subgroups)
                {
                    Bounds child_bounds = ComputeBounds(kv.Value.cdef);
                    bb.Add(new NotAlignedBounds(child_bounds,
                                                matrix * (Matrix4x4)kv.Value.original_matrix).
                           AlignedBounds());
                }

                if (cdef.face_edge_definitions != null)
                    foreach (var fedef in cdef.face_edge_definitions)
                        fedef.ForEachVertex(vertex => bb.Add(matrix.MultiplyPoint((Vector3)vertex)));

                return bb.GetBounds();
            }

            /// <summary>
            /// Ids whose definition is no longer in the dictionary are skipped.
            /// </summary>
            public IEnumerable<ComponentDefinition> ComponentsAlwaysFacingCamera()
            {
                foreach (int cdef_id in _geometry.component_definitions_always_facing_camera)
                    if (_geometry.component_definitions.TryGetValue(cdef_id, out var cdef))
                        yield return cdef;
            }

            /// <summary>
            /// Releases the read lock taken by WaitReadAccess or TryReadAccess; call once per
            /// successful acquisition.
            /// </summary>
            public void Dispose()
            {
                _geometry._updates_rwlock.ExitReadLock();
            }

            /// <summary>
            /// Walks from the current group up through parent links until null, so the top group's
            /// definition is checked too.
            /// </summary>
            public bool CurrentPathContainsCDefId(int id)
            {
                var ggeom = CurrentGroup();
                while (ggeom != null)
                {
                    if (ggeom.gdef.cdef.cdef_id == id)
                        return true;
                    ggeom = ggeom.parent;
                }
                return false;
            }
        }


        /// <summary>
        /// Held with both read locks: _bvhtree_rwlock so nodes are not added or removed during a
        /// query, and _updates_rwlock so meshes are not updated meanwhile.
        /// </summary>
        public class BVHAccess : IDisposable
        {
            internal Geometry _geometry;
            internal BVH.BVH _bvh_tree;
            public Geometry.ReadAccess read_access;

            public BVHNodeBase Locate(float distance_max, BVH.BVH.DistanceToNode locator)
            {
                return this._bvh_tree.Locate(distance_max, locator);
            }

            public void LocateSelect(BVH.BVH.SelectNode locator)
            {
                this._bvh_tree.LocateSelect(locator);
            }

            public void LocateSelect(BVH.BVH.SelectNodeInterruptible locator)
            {
                this._bvh_tree.LocateSelect(locator);
            }

            /// <summary>
            /// An empty tree gives a default Bounds: centred at the origin with zero size.
            /// </summary>
            public Bounds GetBoundsOrZero()
            {
                BBox? bbox = this._bvh_tree.GetBounds();
                return bbox == null ? new Bounds() : (Bounds)bbox;
            }

            /// <summary>
            /// Collects the face and edge definitions of active groups whose tree leaves are
            /// reached near any given point; an empty point list returns an empty list without
            /// touching the tree.
            /// </summary>
            public List<FaceEdgeDefinition> AllCurrentFacesAndEdgesNear(
                                    List<Vector3d> near_points)
            {
                var result = new List<FaceEdgeDefinition>();
                if (near_points.Count == 0)
                    return result;

                // Boxes are padded by 1E-5 on each axis, so a point matches a node when its tiny
                // box touches the node's box.
                Vector3 onept = 1E-5f * Vector3.one;
                var bbox_builder = new BBoxBuilder();
                foreach (var p in near_points)
                    bbox_builder.Add((Vector3)p);
                var bbox = bbox_builder.GetBBox(onept);

                var bbox_pts = new BBox[near_points.Count];
                for (int i = 0; i < bbox_pts.Length; i++)
                    bbox_pts[i] = new BBox((Vector3)near_points[i] - onept,
                                           (Vector3)near_points[i] + onept);

                // Returning true descends into a node, false skips it. Leaves are collected when
                // their group is active and never descended; inner nodes are first tested against
                // the box around all points, then against each point's own box.
                LocateSelect(node_base =>
                {
                    if (node_base is AbstractGeometry)
                    {
                        var abs_geom = (AbstractGeometry)node_base;
                        if (abs_geom.group_geom.is_active_self)
                            result.Add(abs_geom.GetFaceEdgeDefinition());
                        return false;
                    }
                    if (!node_base.bbox.Touches(bbox))
                        return false;

                    for (int i = 0; i < bbox_pts.Length; i++)
                        if (node_base.bbox.Touches(bbox_pts[i]))
                            return true;
                    return false;
                });
                return result;
            }

            /// <summary>
            /// Searches only around edge.v1, then accepts an edge of an active leaf whose endpoints
            /// match within Distance2 below 1E-5 in either direction. On success edge becomes the
            /// stored edge, which may run opposite to the input.
            /// </summary>
            public bool TryFindExactEdge(ref SymEdge edge)
            {
                SymEdge? result_edge;

                var tiny = Vector3d.one * 1E-5;
                var bbox = new BBox((Vector3)(edge.v1 - tiny), (Vector3)(edge.v1 + tiny));

                // ref parameters cannot be captured by a lambda, so the edge is copied first.
                var input_edge = edge;
                result_edge = null;
                LocateSelect(node_base => {
                    if (node_base is AbstractGeometry abs_geom)
                    {
                        if (!abs_geom.group_geom.is_active_self)
                            return false;

                        abs_geom.GetFaceEdgeDefinition().ForEachEdge(
                            delegate(SymEdge edge1)
                            {
                                if ((Vector3d.Distance2(edge1.v1, input_edge.v1) < 1E-5 &&
                                    Vector3d.Distance2(edge1.v2, input_edge.v2) < 1E-5) ||
                                    (Vector3d.Distance2(edge1.v1, input_edge.v2) < 1E-5 &&
                                     Vector3d.Distance2(edge1.v2, input_edge.v1) < 1E-5))
                                {
                                    result_edge = edge1;
                                }
                            }, false);

                        // Returning null stops the whole search at the first leaf holding a match;
                        // if that leaf has several matches, the last one ForEachEdge visits is
                        // kept.
                        if (result_edge != null)
                            return null;     // exit LocateSelect()

                        return false;   // do not call LocateSelect recursively
                    }

                    return node_base.bbox.Touches(bbox);
                });

                if (result_edge != null)
                {
                    edge = (SymEdge)result_edge;
                    return true;
                }
                return false;
            }

            public void Dispose()
            {
                _geometry._updates_rwlock.ExitReadLock();
                _geometry._bvhtree_rwlock.ExitReadLock();
            }
        }


        /// <summary>
        /// Blocks until no writer holds _updates_rwlock; the returned object must be disposed to
        /// release it.
        /// </summary>
        public ReadAccess WaitReadAccess()
        {
            _updates_rwlock.EnterReadLock();
            return _read_access;
        }

        /// <summary>
        /// A zero timeout returns null at once when the lock is not free.
        /// </summary>
        public ReadAccess TryReadAccess()
        {
            if (_updates_rwlock.TryEnterReadLock(0))
                return _read_access;
            return null;
        }

        /// <summary>
        /// Takes _bvhtree_rwlock before _updates_rwlock; BVHAccess.Dispose releases them in reverse
        /// order.
        /// </summary>
        public BVHAccess WaitBVHAccess()
        {
            _bvhtree_rwlock.EnterReadLock();
            _updates_rwlock.EnterReadLock();
            return _bvh_access;
        }

        /// <summary>
        /// If the second lock is busy the first is released again, so a false result leaves no lock
        /// held.
        /// </summary>
        public bool TryBVHAccess(out BVHAccess bvh_access)
        {
            if (_bvhtree_rwlock.TryEnterReadLock(0))
            {
                if (_updates_rwlock.TryEnterReadLock(0))
                {
                    bvh_access = _bvh_access;
                    return true;
                }
                _bvhtree_rwlock.ExitReadLock();
            }
            bvh_access = null;
            return false;
        }

        /// <summary>
        /// Hands out the same object without taking any lock; disposing it would call ExitReadLock
        /// on locks not held, which throws.
        /// </summary>
        public BVHAccess UnsynchronizedBVHAccess => _bvh_access;


        // ----------------------------------------------------------------------
        //                            write access

        public bool CurrentGroupIsTopLevel()
        {
            return (_current_ggeom == topggeom);
        }

        /// <summary>
        /// False for the top group and for its direct children.
        /// </summary>
        public bool CurrentGroupIsMoreThanOneLevelDeep()
        {
            return (_current_ggeom != topggeom &&
                    _current_ggeom.parent != topggeom);
        }

        public bool CurrentGroupIsComponent()
        {
            return _current_ggeom.gdef.cdef.is_component_instance;
        }


        /// <summary>
        /// The old group is cleared before the new one is set, so switching to the current group
        /// leaves it active.
        /// </summary>
        internal void _Th_ChangeCurrentGroup(GroupGeometry new_ggeom)
        {
            _current_ggeom.is_active_self = false;
            new_ggeom.is_active_self = true;
            _current_ggeom = new_ggeom;
        }

        internal GroupGeometry _Th_GetCurrentGroup()
        {
            return _current_ggeom;
        }


        // ----------------------------------------------------------------------
        // Configuring settings related to the pretty geometry, meaning modifying
        // all 'self.large_sketches'.

        public void UpdateEdgeStyle()
        {
            // Every entry of large_sketches gets the same quality flag, edge widths, ambient light
            // and depth-texture flag.
            bool flag = SettingsRendering.HighQualitySetting;
            // quality is forced to false in tutorial mode
            if (SceneLoader.Get<Model>().tutorial)
                flag = false;

            // Percentage scaled down, so 40 gives 0.4.
            float ambient_light = SettingsRendering.AmbientLightPercentageSetting / 100.0f;
            bool comp_shadows = (SettingsRendering.AmbientOcclusionPercentageSetting > 0);

            // With edges hidden the pair stays (0, 1); standalone style stores -1 minus the
            // backface option with a maximum of 2; on-face style stores the width and width plus
            // one, so width 2 gives (2, 3).
            float s = 0, max_s = 1;
            if (SettingsRendering.GetOptionShowEdges())
            {
                switch (SettingsRendering.GetOptionEdgeStyle())
                {
                    case SettingsRendering.EEdgeStyle.Standalone:
                        s = -1 - SettingsRendering.GetOptionEdgeBackfaces();
                        max_s = 2;
                        break;
                    case SettingsRendering.EEdgeStyle.OnFace:
                        s = SettingsRendering.GetOptionEdgeWidth();
                        max_s = s + 1;
                        break;
                }
            }
            foreach (var geom in large_sketches)
            {
                geom.HighQuality = flag;
                geom.EdgesWidth = (s, max_s);
                geom.SetGlobalAmbientLight(ambient_light);
                geom.WriteMCameraDepthTexture0 = comp_shadows;
            }
        }

        /// <summary>
        /// Hides leading sketches as the model shrinks: scale 0.25 gives log2 -2, 2.85 truncates to
        /// 2; scale 1 gives 0; scale 4 gives -1.15, truncated to -1 and clamped to 0. The result is
        /// clamped to the array's last index.
        /// </summary>
        public void ChangedModelScale()
        {
            float scale = SceneLoader.Get<Model>().transform.localScale.y;
            int idx = (int)(0.85f - Mathf.Log(scale, 2));
            if (idx < 0)
                idx = 0;
            else if (idx > large_sketches.Length - 1)
                idx = large_sketches.Length - 1;

            if (this.large_sketches_hidden == idx)
                return;

            // One sketch at a time from the front keeps exactly the first idx entries inactive:
            // going from 0 to 2 hides entries 0 and 1, and going back to 1 reactivates entry 1.
            while (this.large_sketches_hidden < idx)
                this.large_sketches[this.large_sketches_hidden++].gameObject.SetActive(false);
            while (this.large_sketches_hidden > idx)
                this.large_sketches[--this.large_sketches_hidden].gameObject.SetActive(true);
        }
    }
}
