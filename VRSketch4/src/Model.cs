/*
 * Holds the state of the sketched model as a Unity component and moves it in the VR scene. It
 * keeps the transforms that map between referential coordinates and model space, combining what
 * callers pass in with a native transform taken from the current group. It also drives sun,
 * shadow, fog and ground-hole settings from the model's bounds and scale. It builds new empty
 * models and places them, and it stores or restores the viewer's position per model in the
 * registry. Every relocation goes through the TeleportingBase subclasses, which queue on one
 * shared timeline: each runs a fade-out, the subclass's own move, a tableau update, a shadow
 * update and a fade-in.
 */
using BaroqueUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VRSketch4.Dialog;
using VRSketchCloud;
using VRSketchTutorial;


namespace VRSketch4
{
    public class Model : MonoBehaviour
    {
        /// <summary>
        /// Reciprocal of the fit scale from ComputeTopLevelScale. It stays 1 when the model already
        /// fits. WarehouseShouldBeVisible divides the current scale by it to get a relative zoom.
        /// </summary>
        float toplevel_scale = 1;
        Vector3 toplevel_position;
        /// <summary>
        /// Maps referential (axes) coordinates to model coordinates. SetAxesTransform keeps this
        /// and its inverse in step with each other.
        /// </summary>
        Matrix4x4d axes_transform = Matrix4x4d.identity;
        Matrix4x4d inv_axes_transform = Matrix4x4d.identity;
        Quaternion initial_fixed_sun_rotation = Quaternion.identity;
        Quaternion current_fixed_sun_rotation = Quaternion.identity;

        public Matrix4x4d edit_transform { get; private set; } = Matrix4x4d.identity;
        public Matrix4x4 edit_transform_f { get; private set; } = Matrix4x4.identity;
        public Matrix4x4 edit_transform_f_inv { get; private set; } = Matrix4x4.identity;
        /// <summary>
        /// The last raw values given to SetAxesTransform and SetEditTransform. They are kept so
        /// that UpdateAxesAndEditTransform can combine them again with a new native transform.
        /// </summary>
        Matrix4x4d nonnative_axes_transform = Matrix4x4d.identity;
        Matrix4x4d nonnative_edit_transform = Matrix4x4d.identity;
        /// <summary>
        /// True when no ancestor without a native transform exists, or when that ancestor is the
        /// root group. The native transform then replaces the caller's axes instead of being
        /// composed with them.
        /// </summary>
        bool nonnative_axes_are_toplevel;
        /// <summary>
        /// Native transform of the current group, or null when that group has none. It is
        /// multiplied onto both the edit and the axes transforms.
        /// </summary>
        Matrix4x4d? nativeonly_edit_transform = null;

        public HugeSketch largeSketchPrefab;

        public Geometry geometry { get; private set; }
        public Materials materials { get; private set; }
        public GameObject referentialObject { get; private set; }
        public bool tutorial { get; private set; }
        /// <summary>
        /// Six vectors: axes[0..2] are the referential X, Y, Z mapped into model space, and
        /// axes[3..5] are the cross products of the other two, i.e. the normals of the YZ, ZX and
        /// XY planes.
        /// </summary>
        public Vector3d[] axes { get; private set; }
        public Transform sun_light_transform { get; private set; }

        // Undo support
        public string[] undo_history { get; private set; }
        /// <summary>
        /// Always kept within 0 to undo_history.Length by SetUndoHistory.
        /// </summary>
        public int undone_operations { get; private set; }

        // Paste support
        public bool can_paste { get; set; }

        // Scenes and layers support
        public List<Scene> all_scenes { get; private set; }
        public Layer[] all_layers { get; set; }
        public bool cloud_layers { get; set; }

        // External components support
        public List<ExternalComponent> all_external_components { get; private set; }

        // for the original size of the model
        public float initial_scale { get; private set; }

        /// <summary>
        /// When set, TeleportingAllowed and MoveRotateAllowed report false whatever allowed_actions
        /// holds.
        /// </summary>
        public bool fixed_model_position { get; set; }

        /// <summary>
        /// Indexed by the AA_ constants below and sized _AA_COUNT. It stays null until Start runs.
        /// </summary>
        public bool[] allowed_actions { get; private set; }

        /// <summary>
        /// Limits, in world units, of the box the model's world bounds must stay inside while the
        /// warehouse is shown. See WarehouseDisappearsIfHighlyOutOfBounds.
        /// </summary>
        const float MAX_XZ_IN_WAREHOUSE = 3f;
        const float MAX_Y_IN_WAREHOUSE = 3f;
        const float MIN_Y_IN_WAREHOUSE = -1.5f;

        /* Allowed actions indices */
        public const int AA_TELEPORTING = 0;
        public const int AA_MOVE_ROTATE = 1;
        public const int AA_EDITING = 2;
        //spare index 3
        //spare index 4
        //spare index 5
        public const int AA_HIDE_REST_OF_MODEL = 6;
        public const int AA_HIDE_EDGES = 7;
        //spare index 8
        //spare index 9
        //spare index 10
        public const int AA_SAVING = 11;
        //spare index 12
        public const int AA_READONLY = 13;
        /// <summary>
        /// Number of slots in allowed_actions, counting the spare indices.
        /// </summary>
        public const int _AA_COUNT = 14;

        /* enable frames around groups */
        public bool frameAroundGroups { get; set; }

        public O_Pointer tutorialTool { get; set; }

        public string filename { get; set; }
        public string model_guid { get; set; }

        /// <summary>
        /// Captures the sun's starting rotation in Awake, so the value exists before Start, and
        /// before anything else, reads current_fixed_sun_rotation.
        /// </summary>
        void Awake()
        {
            sun_light_transform = SceneLoader.FindObjectByName("Static Lighting/Directional Light").transform;
            initial_fixed_sun_rotation = sun_light_transform.rotation;
            current_fixed_sun_rotation = initial_fixed_sun_rotation;
        }

        /// <summary>
        /// Allocates allowed_actions here, so SetConfig("allowed_actions") may only run after
        /// Start. The referential gizmo starts hidden.
        /// </summary>
        void Start()
        {
            materials = SceneLoader.Get<Materials>();
            referentialObject = SceneLoader.FindObjectByName("Model/Referential");
            allowed_actions = new bool[_AA_COUNT];
            referentialObject.SetActive(false);
            SettingsRendering.SetupSunDirection(current_fixed_sun_rotation);
            SetShadowProjectionMode();
            ChangeHoleInGround();
        }

        public bool TeleportingAllowed { get => allowed_actions[AA_TELEPORTING] && !fixed_model_position; }
        public bool MoveRotateAllowed { get => allowed_actions[AA_MOVE_ROTATE] && !fixed_model_position; }


        /// <summary>
        /// Applies a named setting. For "allowed_actions", slot i is on only when values has an
        /// element i and that element is positive, so values {1, 0, 2} turns on slots 0 and 2 and
        /// turns off every slot from 3 up. Cloud sessions always get teleporting, move/rotate and
        /// editing, whatever the values say. "snap_scale" is accepted and ignored. Any other name
        /// only logs its values, e.g. "1, 2.5".
        /// </summary>
        public void SetConfig(string setting, double[] values, string[] values_str = null, O_Pointer allowSingleTool = null, bool from_cloud = false)
        {
            switch (setting)
            {
                case "allowed_actions":
                    for (int i = 0; i < allowed_actions.Length; i++)
                        allowed_actions[i] = (values.Length > i && values[i] > 0);
                    if (from_cloud)
                    {
                        allowed_actions[AA_TELEPORTING] = true;
                        allowed_actions[AA_MOVE_ROTATE] = true;
                        allowed_actions[AA_EDITING] = true;
                    }
                    tutorialTool = allowSingleTool;
                    SceneLoader.Get<ToolSelectionUI>().UpdateAllowedActions(values_str);
                    SettingsRendering.UpdateOptions();
                    return;
                case "snap_scale":
                    return;
                case "length_format":
                    // Tools are told that the scale/position has changed, so that length displays
                    // redraw in the new format.
                    length_format = (LengthFormat)values[0];
                    ToolBase.ChangedTopLevelScalePositionRotation();
                    return;
            }

            string s = "";
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0)
                    s += ", ";
                s += values[i].ToString();
            }
            Debug.LogWarning("Unknown setting '" + setting + "' would be set to " + s);
        }

        /// <summary>
        /// Stores the caller's axes and then builds the effective transform. When the current group
        /// has a native transform, that transform is appended. Each column of the upper 3x3 is then
        /// rescaled to unit length: a column of length 2 is multiplied by 0.5, and a near-zero
        /// column (under 1e-8) is left as it is, so axes keep direction but lose scale. The inverse
        /// is recomputed, and so are the six axes and the on-screen referential gizmo.
        /// </summary>
        public void SetAxesTransform(Matrix4x4d axes_transform)
        {
            nonnative_axes_transform = axes_transform;
            if (nativeonly_edit_transform != null)
            {
                if (nonnative_axes_are_toplevel)
                    axes_transform = Matrix4x4d.identity;
                axes_transform = axes_transform * nativeonly_edit_transform.Value;

                double InverseOrOne(double x) => Math.Abs(x) < 1e-8 ? 1 : 1 / x;
                Vector3d axes_scale = new Vector3d(
                    InverseOrOne((new Vector3d(axes_transform.m00, axes_transform.m10, axes_transform.m20)).magnitude),
                    InverseOrOne((new Vector3d(axes_transform.m01, axes_transform.m11, axes_transform.m21)).magnitude),
                    InverseOrOne((new Vector3d(axes_transform.m02, axes_transform.m12, axes_transform.m22)).magnitude));
                axes_transform = axes_transform * Matrix4x4d.GetTranslationScalingMatrix(Vector3d.zero, axes_scale);
            }
            this.axes_transform = axes_transform;
            inv_axes_transform = Matrix4x4d.Inverse(axes_transform);

            axes = new Vector3d[6];
            axes[0] = ReferentialToVector(new Vector3d(1, 0, 0));
            axes[1] = ReferentialToVector(new Vector3d(0, 1, 0));
            axes[2] = ReferentialToVector(new Vector3d(0, 0, 1));
            // Cross products of the mapped axes give the plane normals used with axes[0..2].
            axes[3] = Vector3d.Cross(axes[1], axes[2]);
            axes[4] = Vector3d.Cross(axes[2], axes[0]);
            axes[5] = Vector3d.Cross(axes[0], axes[1]);

            // Child 0 of the referential is pointed along axes[0], child 1 along axes[2] and child
            // 2 along axes[1]. A degenerate axis falls back to the unit vector of the same index,
            // so LookRotation never gets a zero vector.
            referentialObject.transform.localPosition = axes_transform.ExtractPosition();
            for (int i = 0; i < 3; i++)
            {
                Transform t = referentialObject.transform.GetChild(i);
                int off = (i == 0) ? 0 : (3 - i);
                Vector3 v = (Vector3)axes[off];
                if (v.sqrMagnitude < 1e-15f)
                    v[off] = 1;
                t.localRotation = Quaternion.LookRotation(v);
            }
        }

        /// <summary>
        /// Re-reads the current group's native transform and reapplies the stored non-native
        /// transforms. When the geometry cannot be read right now, the whole call is retried on the
        /// next one-shot event. Nothing is recomputed when the native transform has not changed.
        /// The edit transform is set before the axes transform.
        /// </summary>
        public void UpdateAxesAndEditTransform()
        {
            using (Geometry.ReadAccess access = geometry.TryReadAccess())
            {
                if (access == null)
                {
                    SceneLoader.OneShotEvent(UpdateAxesAndEditTransform);
                    return;
                }
                GroupGeometry current_group = access.CurrentGroup();
                if (current_group.gdef.cdef.native_transform == null)
                {
                    if (nativeonly_edit_transform == null)
                        return;
                    nativeonly_edit_transform = null;
                }
                else
                {
                    GroupGeometry gg = current_group;
                    // Walks up to the nearest ancestor without a native transform. That ancestor's
                    // position decides whether the native transform replaces the axes or is
                    // composed with them.
                    while (gg?.gdef.cdef.native_transform != null)
                        gg = gg.parent;
                    nonnative_axes_are_toplevel = gg == null || gg.parent == null;

                    var native = current_group.gdef.cdef.native_transform.transform;
                    if (nativeonly_edit_transform == native)
                        return;
                    nativeonly_edit_transform = native;
                }
            }
            SetEditTransform(nonnative_edit_transform);
            SetAxesTransform(nonnative_axes_transform);
        }

        /// <summary>
        /// Replaces empty entries of the caller's array in place with a placeholder label, then
        /// clamps the undone count, e.g. -2 becomes 0 and 9 becomes 5 for a history of 5.
        /// </summary>
        public void SetUndoHistory(string[] history, int undone_ops)
        {
            for (int i = 0; i < history.Length; i++)
                if (history[i] == "")
                    history[i] = "Non-VR operation";
            undo_history = history;

            if (undone_ops < 0)
                undone_ops = 0;
            if (undone_ops > history.Length)
                undone_ops = history.Length;
            undone_operations = undone_ops;
        }

        /// <summary>
        /// Hands the update to the geometry's background thread. Groups outside the update are
        /// marked Hidden when the "hide rest of model" option is on, and Alternate otherwise.
        /// </summary>
        public void StartUpdate(int[] id_list, double[] path_group_id, SourceMaterial[] materials)
        {
            GroupGeometry.Visibility v = GroupGeometry.Visibility.Alternate;
            if (SettingsRendering.GetOptionHideRestOfModel())
                v = GroupGeometry.Visibility.Hidden;
            geometry.bkgnd_thread.RStartUpdate(id_list, path_group_id, v, materials);
        }

        public Vector3d ReferentialToPosition(Vector3d refpos)
        {
            return axes_transform.MultiplyPoint(refpos);
        }

        public Vector3d ReferentialToVector(Vector3d refvec)
        {
            return axes_transform.MultiplyVector(refvec);
        }

        public Matrix4x4d GetAxesTransform()
        {
            return axes_transform;
        }

        /// <summary>
        /// Returns the three rows of the 3x3 part of axes_transform, not its columns.
        /// </summary>
        public void GetAxesTransformVec(out Vector3d tx, out Vector3d ty, out Vector3d tz)
        {
            tx = new Vector3d(axes_transform.m00, axes_transform.m01, axes_transform.m02);
            ty = new Vector3d(axes_transform.m10, axes_transform.m11, axes_transform.m12);
            tz = new Vector3d(axes_transform.m20, axes_transform.m21, axes_transform.m22);
        }

        public Vector3d PositionToReferential(Vector3d pos)
        {
            return inv_axes_transform.MultiplyPoint(pos);
        }

        public Vector3d VectorToReferential(Vector3d vec)
        {
            return inv_axes_transform.MultiplyVector(vec);
        }

        /// <summary>
        /// Same as GetAxesTransformVec but for the inverse transform, again by rows.
        /// </summary>
        public void GetInvAxesTransformVec(out Vector3d ix, out Vector3d iy, out Vector3d iz)
        {
            ix = new Vector3d(inv_axes_transform.m00, inv_axes_transform.m01, inv_axes_transform.m02);
            iy = new Vector3d(inv_axes_transform.m10, inv_axes_transform.m11, inv_axes_transform.m12);
            iz = new Vector3d(inv_axes_transform.m20, inv_axes_transform.m21, inv_axes_transform.m22);
        }

        /// <summary>
        /// Keeps the caller's matrix and stores the product with the native transform, if there is
        /// one. Single-precision copies and their inverse are stored for render-side use.
        /// </summary>
        public void SetEditTransform(Matrix4x4d mat)
        {
            nonnative_edit_transform = mat;
            if (nativeonly_edit_transform != null)
                mat = mat * nativeonly_edit_transform.Value;
            edit_transform = mat;
            edit_transform_f = (Matrix4x4)mat;
            edit_transform_f_inv = edit_transform_f.inverse;
        }

        /// <summary>
        /// Reads the sun direction from shadow_info via QCommand.Vec3d and points the light against
        /// it. A shadow time is applied only when element 3 is 0 and element 4 is positive. Fog
        /// type 3 becomes linear fog, with colour and distances scaled by 0.0254, the
        /// metres-per-inch factor. Any other fog type clears it. When neither block was present,
        /// only SetShadowInfo runs.
        /// </summary>
        public void SetShadowAndFogInfoFromNetwork(double[] shadow_info, double[] fog_info)
        {
            Vector3 sun_direction = (Vector3)QCommand.Vec3d(shadow_info);
            SettingsRendering.SetupSunDirection(Quaternion.LookRotation(-sun_direction));

            bool got_shadow_info = shadow_info.Length > 4 && shadow_info[3] == 0 && shadow_info[4] > 0;
            if (got_shadow_info)
                SettingsRendering.SetupShadowTime(shadow_info[4]);

            bool got_fog_info = fog_info != null && fog_info.Length >= 1;
            if (got_fog_info)
            {
                if (fog_info[0] == 3)
                    linear_fog_info = new FogInfo
                    {
                        color = QCommand.ColRGB((uint)fog_info[1]),
                        start_distance = (float)(fog_info[2] * 0.0254),
                        stop_distance = (float)(fog_info[3] * 0.0254),
                    };
                else
                    linear_fog_info = null;
            }
            if (got_shadow_info || got_fog_info)
                SettingsRendering.UpdateOptions();
            else
                SetShadowInfo();
        }

        /// <summary>
        /// A null direction restores the rotation captured in Awake. The light is updated at once
        /// only in the warehouse, because that is the only tableau that uses this fixed rotation.
        /// </summary>
        public void SetCurrentFixedSunDirection(Quaternion? sun_direction)
        {
            current_fixed_sun_rotation = sun_direction ?? initial_fixed_sun_rotation;
            if (TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse)
                SetShadowInfo();
        }

        /// <summary>
        /// Picks the sun rotation: outside with "sun turns with model" it follows the model's
        /// rotation, in the warehouse it is the fixed rotation, outside otherwise it is the clamped
        /// option, and any other tableau uses a constant. Sketch shaders get the direction in model
        /// space, because the inverse model rotation is applied first. Distant shadow maps are then
        /// recomputed if needed.
        /// </summary>
        public void SetShadowInfo()
        {
            Quaternion r;

            if (TableauChanger.currentTableau == TableauChanger.Tableau.Outside
                && SettingsRendering.GetOptionSunTurnsWithModel())
            {
                r = transform.rotation * SettingsRendering.GetOptionSunDirectionClampedToHorizon();
            }
            else
            {
                switch (TableauChanger.currentTableau)
                {
                    case TableauChanger.Tableau.Warehouse: r = current_fixed_sun_rotation; break;
                    case TableauChanger.Tableau.Outside: r = SettingsRendering.GetOptionSunDirectionClampedToHorizon(); break;
                    default: r = Quaternion.Euler(35, 285, 0); break;
                }
            }
            sun_light_transform.rotation = r;
            SetLocalLightDirectionProperty(Quaternion.Inverse(transform.rotation) * r);

            SceneLoader.Get<VSM_VRSketch>().RecomputeIncrementalIfFar();
        }

        /// <summary>
        /// The option is a percentage, clamped after division, so 150 gives alpha 1. Shadows are
        /// recomputed incrementally whenever a sketch reports it is fetching an angle. Text notes
        /// update on a later event.
        /// </summary>
        public void SetPseudoOpaqueAlpha()
        {
            float alpha = Mathf.Clamp01(SettingsRendering.GetOptionPseudoOpaqueAlpha() / 100);
            foreach (var large_sketch in geometry.large_sketches)
            {
                large_sketch.SetPseudoOpaqueAlpha(alpha, out bool getting_angle);
                if (getting_angle)
                    SceneLoader.Get<VSM_VRSketch>().RecomputeIncremental();
            }
            SceneLoader.OneShotEvent(SceneLoader.Get<TextNotes>().UpdatePseudoOpaqueAlpha);
        }

        /// <summary>
        /// Does nothing before the first model is set up, because geometry is still null then.
        /// </summary>
        void SetLocalLightDirectionProperty(Quaternion rotation)
        {
            if (geometry == null) return;
            var direct = rotation * Vector3.forward;
            foreach (var large_sketch in geometry.large_sketches)
                large_sketch.SetLightDirection(direct);
        }

        /// <summary>
        /// Deferred through a one-shot event. Close-fit shadow projection is used only in the
        /// built-in warehouse, and stable-fit everywhere else.
        /// </summary>
        public static void SetShadowProjectionMode()
        {
            SceneLoader.OneShotEvent(() => QualitySettings.shadowProjection =
                TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse && !CustomWarehouse.HasGotCustomWarehouse
                    ? ShadowProjection.CloseFit
                    : ShadowProjection.StableFit);
        }

        /// <summary>
        /// Fog distances are given in model units and are multiplied by the model's Y scale, so fog
        /// keeps its place on the model as it is zoomed. Density is raised to the 6th power, e.g.
        /// 0.5 gives 0.015625, and is divided by the scale, giving 0.03125 at scale 0.5.
        /// </summary>
        public void UpdateFogDistance()
        {
            var f = SettingsRendering.GetOptionFog();
            if (f != null)
            {
                float s = transform.localScale.y;
                RenderSettings.fogStartDistance = f.start_distance * s;
                RenderSettings.fogEndDistance = f.stop_distance * s;
                RenderSettings.fogDensity = Mathf.Pow(f.density, 6) / s;
            }
        }

        public LengthFormat length_format { get; private set; }

        public enum LengthFormat
        {
            Decimal,
            Architectural,
            Engineering,
            Fractional,
        }

        public class FogInfo
        {
            public Color color;
            public float start_distance;
            public float stop_distance;
            public float density;
        }

        public FogInfo linear_fog_info { get; private set; }

        /// <summary>
        /// A zero density means linear fog and anything else means exponential-squared. The skybox
        /// takes the fog colour while fog is on and loses it when fog is off.
        /// </summary>
        public void SetFogInfo()
        {
            var f = SettingsRendering.GetOptionFog();
            if (f != null)
            {
                if (f.density == 0)
                {
                    RenderSettings.fogMode = FogMode.Linear;
                }
                else
                {
                    RenderSettings.fogMode = FogMode.ExponentialSquared;
                }

                UpdateFogDistance();
                RenderSettings.fogColor = f.color;
                RenderSettings.fog = true;
                SkyboxPicker.SetUniformColor(RenderSettings.fogColor);
            }
            else
            {
                RenderSettings.fog = false;
                SkyboxPicker.SetUniformColor(null);
            }
        }

        /// <summary>
        /// Geometry may still be null before the first SetupEmptyModel, so only the fog update is
        /// then certain to run.
        /// </summary>
        public void ChangedModelScale()
        {
            if (geometry != null)
                geometry.ChangedModelScale();
            UpdateFogDistance();
        }

        /// <summary>
        /// Only in the warehouse, and only when the model reaches at least 3 mm below the floor, is
        /// a hole cut around its footprint. The margin grows with depth: depth 0.5 gives margin
        /// 0.5^0.35 ≈ 0.785. The vector packs offsets and reciprocal sizes so that hole.x + hole.z
        /// * x is 0 at the hole's min x and 1 at its max x, and the same holds for y/w on z. An
        /// all-zero vector means no hole.
        /// </summary>
        public void ChangeHoleInGround()
        {
            Vector4 hole = Vector4.zero;
            if (TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse)
            {
                Bounds b = GetWorldBoundsIncludingY0();
                Vector3 size = b.max - b.min;
                if (b.min.y <= -0.003f && size.x >= 0.001f && size.z >= 0.001f)
                {
                    float depth = Mathf.Abs(b.min.y);
                    float margin = Mathf.Pow(depth, 0.35f);
                    Vector3 hole_size = new Vector3(size.x + 2 * margin, 1, size.z + 2 * margin);
                    Vector3 hole_min = new Vector3(b.min.x - margin, -0.001f, b.min.z - margin);
                    hole.z = 1 / hole_size.x;
                    hole.w = 1 / hole_size.z;
                    hole.x = -hole.z * hole_min.x;
                    hole.y = -hole.w * hole_min.z;
                }
            }
            Shader.SetGlobalVector("CustomHoleInFloor", hole);
        }

        /// <summary>
        /// Resets a transform's local position, scale and rotation so that it adopts its parent's
        /// frame exactly.
        /// </summary>
        public static void SetNoTransform(Transform transform)
        {
            transform.localPosition = Vector3.zero;
            transform.localScale = Vector3.one;
            transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// New objects hang under the model's own transform unless another parent is given.
        /// </summary>
        public GameObject NewGameObjStructure(string name, Transform parent = null)
        {
            var go = new GameObject(name);
            if (parent == null)
                parent = transform;
            go.transform.SetParent(parent);
            SetNoTransform(go.transform);
            return go;
        }

        /// <summary>
        /// Combines the local bounds of each large sketch, transformed by that sketch's
        /// local-to-world matrix, and asks the builder for bounds that also reach world Y = 0.
        /// Sketches with no bounds are skipped, as is everything when geometry is null.
        /// </summary>
        public Bounds GetWorldBoundsIncludingY0()
        {
            var builder = default(BoundsBuilder);
            if (geometry != null)
            {
                foreach (var large_sketch in geometry.large_sketches)
                {
                    if (large_sketch.TryGetLocalBounds(out Bounds local_bounds))
                        builder.Add(new NotAlignedBounds(local_bounds, large_sketch.transform.localToWorldMatrix));
                }
            }
            return builder.GetBoundsIncludingY(0);
        }

        /// <summary>
        /// Inverted bounds, such as those of an empty model, are replaced by a default box. Then
        /// any extent under 0.1 is widened to 0.1 around its centre, e.g. x from 2 to 2.02 becomes
        /// 1.96 to 2.06.
        /// </summary>
        static void MakeBoundingBoxValid(ref Vector3d min, ref Vector3d max)
        {
            if (max.x < min.x || max.y < min.y || max.z < min.z)
            {
                min = new Vector3d(-0.5, 0, -0.5);
                max = new Vector3d(0.5, 0.5, 0.5);
            }
            if (max.x - min.x < 0.1)
            {
                double c = (min.x + max.x) * 0.5;
                min.x = c - 0.05;
                max.x = c + 0.05;
            }
            if (max.y - min.y < 0.1)
            {
                double c = (min.y + max.y) * 0.5;
                min.y = c - 0.05;
                max.y = c + 0.05;
            }
            if (max.z - min.z < 0.1)
            {
                double c = (min.z + max.z) * 0.5;
                min.z = c - 0.05;
                max.z = c + 0.05;
            }
        }

        /// <summary>
        /// Resets everything for a new model, in this order: the old background thread is shut
        /// down, the caller's min_max is fixed up in place, per-model data is cleared, and one new
        /// large sketch and a new Geometry are built. Shadows, alpha and ambient are then applied.
        /// The old sketches are destroyed and the model placed on a later one-shot event, so for
        /// one frame both sketch sets exist. A zero initial_scale means "fit to bounds" and a
        /// non-zero one means "place at that scale".
        /// </summary>
        public void SetupEmptyModel(Vector3d[] min_max, float initial_scale = 0, bool tutorial = false)
        {

            if (frameAroundGroups)
            {
                frameAroundGroups = false;
                SceneLoader.Get<StaticGroupFrames>().UpdateGroupFrames();
            }
            SceneLoader.Get<ToolSelectionUI>().StartupDeactivate();
            if (geometry != null)
                geometry.bkgnd_thread.RShutdown();
            T_SectionPlane.EraseSectionPlaneNoImmediateUpdate();
            MakeBoundingBoxValid(ref min_max[0], ref min_max[1]);
            this.tutorial = tutorial;
            this.initial_scale = initial_scale;
            // The old sketch objects are collected before geometry is replaced, since afterwards
            // they can no longer be reached.
            var remove = geometry != null ? GetLargeSketchGameObjects() : null;
            filename = null;
            model_guid = null;
            SceneLoader.Get<Materials>().ClearMaterials();
            CloudNote.ClearAllNotes();

            all_scenes = new List<Scene>();
            // A new model always starts with a single visible "Layer0", which Layer.Display shows
            // as "Untagged".
            all_layers = new Layer[] { new Layer() { name = "Layer0", self_visible = true, default_visible = true } };
            all_external_components = new List<ExternalComponent>();
            SettingsComponents.ClearComponentExtras();
            SettingsRendering.ClearShadowTime();
            SceneLoader.Get<TextNotes>().ClearTextNotes();
            can_paste = false;
            cloud_layers = false;

            if (initial_scale == 0)
                ComputeTopLevelScale(min_max[0], min_max[1], out _, out _);

            var lslist = new HugeSketch[1];
            for (int i = 0; i < 1; i++)
            {
                lslist[i] = Instantiate(largeSketchPrefab, transform);
                var ls = lslist[i];
                // Shadows are updated after each new sketch's first pre-cull, i.e. once it has
                // been rendered.
                ls.actionAfterFirstPreCull += SceneLoader.Get<VSM_VRSketch>().UpdateShadows;
            }

            geometry = new Geometry(this, lslist);
            SetShadowInfo();
            SetPseudoOpaqueAlpha();
            SceneLoader.Get<Materials>().UpdateAmbientColor();
            SceneLoader.Get<CreateBase>().StartLoadingModel(initial_scale == 0 ? GetLargeSketchGameObjects() : null);
            SceneLoader.OneShotEvent(() => RemovePreviousHugeSketchAndSetInitialPos(remove, min_max));
        }

        GameObject[] GetLargeSketchGameObjects()
        {
            var remove = new GameObject[geometry.large_sketches.Length];
            for (int i = 0; i < remove.Length; i++)
                remove[i] = geometry.large_sketches[i].gameObject;
            return remove;
        }

        /// <summary>
        /// Fits the box into a 1.6-unit target, with height counted three times, so it fits in
        /// 1.6/3. For example a 4×2×4 box gives 2.5, 3.75 and 2.5, so scale 3.75, toplevel_scale ≈
        /// 0.267, and post_adjust.y = 1 − 0.6·1 = 0.4. A 1×0.5×1 box gives 0.9375, which is below
        /// the 1.3125 threshold, so scale stays 1 and there is no adjustment. Extents under 0.01
        /// are raised to 0.01, so the scale is never zero.
        /// </summary>
        void ComputeTopLevelScale(Vector3d min, Vector3d max, out Vector3d origin, out Vector3 post_adjust)
        {
            if (min.x > max.x)
                min = max = Vector3d.zero;
            origin = (min + max) / 2;
            
            Vector3 s = Vector3.Max(Vector3.one * 0.01f, (Vector3)(max - min));
            float scale_x = s.x / 1.6f, scale_y = s.y / 1.6f * 3, scale_z = s.z / 1.6f;
            float scale = Mathf.Max(scale_x, scale_y, scale_z);

            if (scale < 1.3124999f)
            {
                scale = 1;
                post_adjust = Vector3.zero;
            }
            else
            {
                //if too tall, bring the model down, at least on axis Y.
                float f1 = scale_y/scale;
                post_adjust = new Vector3(0, 1 - 0.6f * f1, 0);
            }

            toplevel_scale = 1 / scale;
        }

        /// <summary>
        /// Places the model at its fit scale. The transform is reset first so that TransformVector
        /// applies only the new scale. The origin is moved to the box's bottom-centre and sent to
        /// world zero before post_adjust is added, so the model rests on the floor. Tutorial models
        /// under 5 units across skip the fit and get a fixed 4×3 footprint.
        /// </summary>
        void SetOriginalScale(Vector3d min, Vector3d max)
        {
            MakeBoundingBoxValid(ref min, ref max);
            ComputeTopLevelScale(min, max, out Vector3d origin, out Vector3 post_adjust);
            if (tutorial && Vector3d.Distance(min, max) < 5)
            {
                toplevel_scale = 1;
                origin = Vector3d.zero;
                min = new Vector3d(-2, 0, -1.5);
                max = new Vector3d(2, 0, 1.5);
                post_adjust = Vector3.zero;
            }
            origin.y = min.y;
            transform.localScale = Vector3.one * toplevel_scale;
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            toplevel_position = -transform.TransformVector((Vector3)origin) + post_adjust;
            transform.position = toplevel_position;
            SceneLoader.Get<CreateBase>().GotOriginalScale((Vector3)origin, (Vector3)(max - min));
        }

        /// <summary>
        /// Runs one event after SetupEmptyModel. A non-null remove means there were previous
        /// sketches to destroy. With initial_scale 0 the model is fitted and the warehouse shown,
        /// unless the warehouse is always hidden. Otherwise an optional third min_max entry gives
        /// the destination position for a placement at that scale.
        /// </summary>
        void RemovePreviousHugeSketchAndSetInitialPos(GameObject[] remove, Vector3d[] min_max)
        {
            if (remove != null)
                foreach (var go in remove)
                    go.DestroyGameObject();

            T_SectionPlane.UpdateCutPlaneEffect(redraw_model: true);
            
            if (initial_scale == 0)
            {
                SetOriginalScale(min_max[0], min_max[1]);
                if (!SkyboxPicker.AlwaysHideWarehouse)
                    TableauChanger.UpdateTableau(TableauChanger.Tableau.Warehouse);
            }
            else
            {
                Vector3 post_adjust = (min_max.Length > 2) ? (Vector3)min_max[2] : Vector3.zero;
                Model.TeleportingRegular.SetModelPositionForTeleportingTo(this, post_adjust, initial_scale, 
                    look_angle_degrees: 0, destination_position_is_global_model_position: false);
            }
        }


        //remember the model scale and position, so that the user can re-enter the model at the same place

        class SavedPositionsInModel
        {
            /// <summary>
            /// Recent locations are kept as one registry string. Entries are separated by "!!", and
            /// each entry is key, then "!", then fields separated by "!". The key is the model GUID
            /// followed by the filename with every '!' turned into '?', so the key itself never
            /// holds the separator.
            /// </summary>
            const int MAX_LENGTH = 20;

            /// <summary>
            /// A lazy sequence. Remove, Add and Trim only stack further queries, which run on
            /// Count() and in Save, all over the split registry string from the constructor.
            /// </summary>
            IEnumerable<string> rl_array;

            public SavedPositionsInModel()
            {
                string rl = MessageBox.ReadRegistry("unity_recent_locations", "");
                rl_array = rl.Split(new string[] { "!!" }, StringSplitOptions.None).Where(s => s != "");
            }

            /// <summary>
            /// Returns the last entry that starts with this model's key and has fields, or null
            /// when there is no GUID or no match.
            /// </summary>
            public string Locate(Model model)
            {
                if (string.IsNullOrEmpty(model.model_guid))
                    return null;
                string search_key = model.model_guid +
                    (model.filename ?? "").Replace('!', '?');

                var res = rl_array.LastOrDefault(line => line.StartsWith(search_key) && line.Contains('!'));
                return res;
            }

            /// <summary>
            /// Drops every entry that starts with the bare GUID, whatever filename follows it.
            /// Returns whether anything was dropped, so the caller can skip a needless Save.
            /// </summary>
            public bool Remove(Model model)
            {
                if (string.IsNullOrEmpty(model.model_guid))
                    return false;
                string search_key = model.model_guid;
                int old_len = rl_array.Count();
                rl_array = rl_array.Where(line => !line.StartsWith(search_key));
                return rl_array.Count() != old_len;
            }

            public bool Add(Model model, string value)
            {
                if (string.IsNullOrEmpty(model.model_guid))
                    return false;
                string k = model.model_guid + (model.filename ?? "").Replace('!', '?');
                rl_array = rl_array.Append(k + "!" + value);
                return true;
            }

            /// <summary>
            /// Keeps only the newest 20 entries, e.g. 23 entries lose the first 3.
            /// </summary>
            public void Trim()
            {
                var l = rl_array.Count() - MAX_LENGTH;
                if (l > 0)
                    rl_array = rl_array.Skip(l);
            }

            public void Save()
            {
                string rl = string.Join("!!", rl_array);
                MessageBox.WriteRegistry("unity_recent_locations", rl);
            }
        }

        /// <summary>
        /// Outside the warehouse the position, the Y rotation and the Y scale of the model are
        /// stored as five fields after the key, replacing any older entry for this GUID. In any
        /// other tableau the entry is simply removed. Nothing is stored without geometry or a GUID.
        /// </summary>
        public void SavePositionInExistingModel()
        {
            if (geometry == null) return;
            if (string.IsNullOrEmpty(model_guid)) return;

            var spim = new SavedPositionsInModel();
            if (TableauChanger.currentTableau != TableauChanger.Tableau.Outside)
            {
                if (spim.Remove(this))
                    spim.Save();
            }
            else
            {
                Vector3 p = transform.position;
                Vector3 q = transform.rotation.eulerAngles;
                float s = transform.localScale[1];
                float[] x = new float[] { p.x, p.y, p.z, q.y, s };
                string n = string.Join("!", x);

                spim.Remove(this);
                if (spim.Add(this, n))
                {
                    spim.Trim();
                    spim.Save();
                }
            }
        }

        /// <summary>
        /// Looks up the saved entry now, but applies it on a later one-shot event. It gives up if
        /// the model has changed by then, or if the teleport counter is −1. While no teleport has
        /// run yet (counter 0), the check is queued again for the next event. Fields that fail to
        /// parse become 0. The entry is used only when there are at least five fields and the scale
        /// lies in a sane range.
        /// </summary>
        public void RestorePositionInNewModel()
        {
            if (!SettingsOptions.GetRememberLocationOption()) return;
            Geometry current_geometry = geometry;
            if (current_geometry == null) return;
            string found_line = new SavedPositionsInModel().Locate(this);
            if (string.IsNullOrEmpty(found_line)) return;

            SceneLoader.OneShotEvent(() =>
            {
                if (geometry != current_geometry)
                    return;
                if (TeleportingBase.got_any_teleports_since_last_clear == -1)
                    return;  // user really wanted to see the warehouse
                if (TeleportingBase.got_any_teleports_since_last_clear == 0)
                {
                    SceneLoader.OneShotEvent(RestorePositionInNewModel);
                    return;
                }
                var col = new List<float>();
                // Skip(1) drops the key, which holds no '!', leaving x, y, z, yaw and scale in
                // that order.
                foreach (string n in found_line.Split('!').Skip(1))
                {
                    float.TryParse(n, out var value);
                    col.Add(value);
                }
                if (col.Count >= 5 && col[4] >= 1e-5 && col[4] <= 99999.99999)
                {
                    var tp_regular = new TeleportingRegular()
                    {
                        destination_position = new Vector3(col[0], col[1], col[2]),
                        look_angle_degrees = col[3],
                        destination_scale = col[4],
                        destination_position_is_global_model_position = true,
                    };
                    tp_regular.Start();
                }
            });
        }


        /// <summary>
        /// Teleports to a location array read through GetValueOrDefault. Elements 0–2 are the
        /// position, and the second vector from QCommand.Vec3dList is the view direction. Element 6
        /// ignores head height, 7 disables fade-out, 8 is the scale, where 0 means keep unit scale,
        /// 9 marks a 360° turn, and a negative element 10 cancels the move. With no move, any layer
        /// change is still pushed on a later event.
        /// </summary>
        public void TeleportCommand(double[] v_location, int[] hidden_layers = null)
        {
            bool change_visible_layers = ChangeLayerVisibilityForScene(hidden_layers);

            if (v_location == null || v_location.Length < 3 || ArrayExtension.GetValueOrDefault(v_location, 10) < 0)
            {
                if (change_visible_layers)
                    SceneLoader.OneShotEvent(SceneLoader.Get<NetworkConn>().ChangeVisibleLayers);
            }
            else
            {
                float? look_angle_degrees = null;
                bool disable_fadeout = false;
                var Vp = QCommand.Vec3dList(v_location);
                Vector3 destination_position = (Vector3)Vp[0];
                float destination_scale = (float)ArrayExtension.GetValueOrDefault(v_location, 8);
                // Scale 0 marks a plain teleport, the only case that is nudged apart from other
                // players.
                if (destination_scale == 0)
                {
                    OffsetTeleportPositionToAvoidOverlaps(ref destination_position);
                }
                if (Vp.Length > 1)
                {
                    Vector3 direction = (Vector3)Vp[1];
                    bool ignore_head_position = ArrayExtension.GetValueOrDefault(v_location, 6) > 0;
                    disable_fadeout = ArrayExtension.GetValueOrDefault(v_location, 7) > 0;

                    bool turned_360 = ArrayExtension.GetValueOrDefault(v_location, 9) > 0;

                    // The model is yawed by the head's yaw minus the target yaw, e.g. 90° − 30° =
                    // 60°, so the target direction ends up in front of the user.
                    if (SettingsScenes.GetOptionRotateWorld() 
                        || turned_360)
                    {
                        Transform head = Baroque.GetHeadTransform();
                        Vector3 head_direction = head.forward;
                        float head_angle = Quaternion.LookRotation(head_direction).eulerAngles.y;
                        float telep_angle = Quaternion.LookRotation(direction).eulerAngles.y;
                        look_angle_degrees = head_angle - telep_angle;
                    }

                    // Subtracting head height places the eye, not the floor, at the given Y.
                    if (!ignore_head_position)
                        destination_position.y -= Baroque.GetHeadTransform().position.y;
                }

                var tp_regular = new TeleportingRegular()
                {
                    destination_position = destination_position,
                    destination_scale = destination_scale,
                    look_angle_degrees = look_angle_degrees,
                    change_visible_layers = change_visible_layers,
                };
                // Fade-out stays at 0.5 s unless element 7 asked to skip it, in which case the
                // base default of 0.12 s remains.
                if (!disable_fadeout)
                    tp_regular.fadeout_time = 0.5f;
                tp_regular.Start();
            }
        }

        /// <summary>
        /// Non-negative entries, up to the first negative one, are indices of layers to hide.
        /// Negative entries are negated folder entity ids to hide. For example {2, -7} hides layer
        /// 2 and folder 7 and shows every other layer and folder. A visibility is flipped only when
        /// it differs from the target, and the return value reports whether any flipped.
        /// </summary>
        bool ChangeLayerVisibilityForScene(int[] hidden_layers)
        {
            if (hidden_layers == null || all_layers == null)
                return false;
            // Despite its name, a true entry here means the layer is to be hidden.
            var layer_visible = new bool[all_layers.Length];
            foreach (int i in hidden_layers)
            {
                if (i < 0) break;
                if (i < layer_visible.Length)
                    layer_visible[i] = true;
            }
            var folder_visible = new HashSet<int>();
            foreach (int i in hidden_layers)
                if (i < 0)
                    folder_visible.Add(-i);
            bool changed = false;
            for (int i = 0; i < layer_visible.Length; i++)
                if (layer_visible[i] == all_layers[i].self_visible)
                {
                    all_layers[i].self_visible = !layer_visible[i];
                    changed = true;
                }
            foreach (var folder in SettingsLayers.EnumLayerFolders())
                if (folder_visible.Contains(folder.entity_id) == folder.self_visible)
                {
                    folder.self_visible = !folder.self_visible;
                    changed = true;
                }
            return changed;
        }

        /// <summary>
        /// Applies only in multiplayer and only when the shared number may collide. The point is
        /// then moved 0.42 units in a direction chosen by that number.
        /// </summary>
        void OffsetTeleportPositionToAvoidOverlaps(ref Vector3 tcenter)
        {
            if (SceneLoader.Get<NetworkConn>().IsConnectedMultiplayer(out IMultiPlayerNetworking cn))
            {
                double rand = cn.GetMultiPlayer().ComputeNumberMaybeUniqueAmongPlayers(out bool must_retry);
                if (must_retry)
                {
                    float angle = (float)Math.IEEERemainder(rand, 2 * Math.PI);
                    tcenter.x += 0.42f * Mathf.Sin(angle);
                    tcenter.z += 0.42f * Mathf.Cos(angle);
                }
            }
        }

        public class Scene
        {
            public string name;
            public double[] v_location;
            public int[] hidden_layers;
        }

        /* Scenes and layers implementation */

        public abstract class LayerOrFolder
        {
            public string name;
            public bool self_visible, default_visible;
            public LFolder folder;

            /// <summary>
            /// A layer or folder counts as visible only when it and every enclosing folder are
            /// self-visible.
            /// </summary>
            public bool RecVisible => self_visible && (folder == null || folder.RecVisible);
        }

        public class Layer : LayerOrFolder
        {
            public static string Display(string name) => name == "Layer0" ? "Untagged" : name;

            public string DisplayName => Display(name);
        }

        public class LFolder : LayerOrFolder
        {
            public bool expanded;
            public int entity_id;
        }

        public class ExternalComponent
        {
            public int id;
            public string name;
            public Bounds bounds;
            public Vector3d insertion_point;
        }


        public abstract class TeleportingBase
        {
            /// <summary>
            /// Static state shared by all teleports. current_teleporting_end is when the last
            /// queued teleport will finish. current_teleporting_set is a token that each coroutine
            /// captures when it is started.
            /// </summary>
            static object current_teleporting_set;
            static BaroqueUI.Timed.Time current_teleporting_end = BaroqueUI.Timed.Time.Zero;
            internal float fadeout_time = 0.12f;
            /* util for deciding whether to discard the first pose from history if it comes from the previous model */
            public static int got_any_teleports_since_last_clear;
            /// <summary>
            /// Saved pose for TeleportingBack. It is replaced, cleared or kept by each teleport,
            /// following EnableTeleportingBack.
            /// </summary>
            public static TeleportingBack location_before_most_recent_teleport = null;

            protected abstract void ChangeLocation(Model model);
            protected abstract bool RallyAuto(ref Vector3? known_target_position);
            protected virtual TableauChanger.Tableau NewTableau(Model model)
            {
                return model.WarehouseShouldBeVisible() ? TableauChanger.Tableau.Warehouse : TableauChanger.Tableau.Outside;
            }
            protected virtual TelepBack EnableTeleportingBack() => TelepBack.TurnOff;
            protected virtual bool Confirm() => true;

            protected enum TelepBack { TurnOff, TurnOn, KeepOldState };

            public static bool IsQueueEmpty => current_teleporting_end <= BaroqueUI.Timed.time;

            public static void ClearAllTeleports()
            {
                current_teleporting_set = null;
                got_any_teleports_since_last_clear = 0;
            }

            /// <summary>
            /// Queues this teleport after any pending one: it starts at the later of now and the
            /// queue end, and pushes the end by two fades plus 0.1 s. For example fadeout 0.5
            /// occupies 1.1 s, while a zero fadeout adds nothing, so it starts at once.
            /// </summary>
            public void Start()
            {
                BaroqueUI.Timed.Time start_time = BaroqueUI.Timed.Time.Max(current_teleporting_end, BaroqueUI.Timed.time);
                current_teleporting_end = start_time;
                if (fadeout_time > 0)
                    current_teleporting_end += 2 * fadeout_time + 0.10f;
                if (current_teleporting_set == null)
                    current_teleporting_set = new object();
                got_any_teleports_since_last_clear = 1;
                SceneLoader.Get<SceneLoader>().StartCoroutine(CoroTeleport(current_teleporting_set, start_time));
            }

            /// <summary>
            /// Waits for its slot, then checks Confirm and handles auto-rally. It fades to black
            /// and waits, and records or clears the teleport-back pose, but only when Outside. Then
            /// it moves via ChangeLocation, picks the tableau, which is forced to Outside when
            /// placed at a fixed scale or when the warehouse is always hidden, refreshes sun, tools
            /// and shadows, and fades back in.
            /// </summary>
            IEnumerator CoroTeleport(object current_set, BaroqueUI.Timed.Time start_time)
            {
                if (current_set != current_teleporting_set)
                    yield break;
                if (start_time > BaroqueUI.Timed.time)
                    yield return new WaitForSeconds(start_time - BaroqueUI.Timed.time);

                if (!Confirm())      //used by TeleportingOutOfWarehouse
                    yield break;

                bool auto_rally_at_the_end = false;
                if (SettingsCollaborators.AutoRally)
                {
                    Vector3? known_target_position = null;
                    if (RallyAuto(ref known_target_position))
                    {
                        // With a known destination, others rally there before the move. Otherwise
                        // they rally to this user after the move.
                        if (known_target_position != null)
                            SettingsCollaborators.RallyToMe(known_target_position);
                        else
                            auto_rally_at_the_end = true;
                    }
                }

                var model = SceneLoader.Get<Model>();
                if (fadeout_time > 0)
                {
                    Baroque.FadeToColor(Color.black, fadeout_time);
                    yield return new WaitForSeconds(fadeout_time + 0.01f);
                }

                TelepBack op = TelepBack.TurnOff;
                if (TableauChanger.currentTableau == TableauChanger.Tableau.Outside)
                    op = EnableTeleportingBack();
                switch (op)
                {
                    case TelepBack.TurnOn:
                        location_before_most_recent_teleport = new TeleportingBack()
                        {
                            saved_position = model.transform.localPosition,
                            saved_rotation = model.transform.localRotation,
                            saved_scale = model.transform.localScale,
                        };
                        break;
                    case TelepBack.TurnOff:
                        location_before_most_recent_teleport = null;
                        break;
                    case TelepBack.KeepOldState:
                        break;
                }

                ChangeLocation(model);
                TableauChanger.UpdateTableau((model.initial_scale != 0 || SkyboxPicker.AlwaysHideWarehouse)
                    ? TableauChanger.Tableau.Outside
                    : NewTableau(model));
                model.SetShadowInfo();
                ToolBase.ChangedTopLevelScalePositionRotation();
                SceneLoader.Get<VSM_VRSketch>().RecomputeIncremental();
                SceneLoader.Get<CustomizeController>().ResetTouchpadHighlights();
                if (auto_rally_at_the_end)
                    SettingsCollaborators.RallyToMe();
                if (fadeout_time > 0)
                    Baroque.FadeToColor(Color.clear, fadeout_time + 0.08f);
            }
        }

        /// <summary>
        /// Teleports that record a teleport-back pose by default. KeepOldStateTeleportingBack
        /// leaves any existing pose untouched.
        /// </summary>
        public abstract class TeleportingRegularOrStep : TeleportingBase
        {
            protected TelepBack teleporting_back = TelepBack.TurnOn;

            protected override TelepBack EnableTeleportingBack() => teleporting_back;

            public void KeepOldStateTeleportingBack()
            {
                teleporting_back = TelepBack.KeepOldState;
            }
        }


        public class TeleportingRegular : TeleportingRegularOrStep
        {
            internal Vector3 destination_position;
            internal float destination_scale;
            internal float? look_angle_degrees;
            internal bool change_visible_layers;
            internal bool destination_position_is_global_model_position;

            /// <summary>
            /// Always asks for auto-rally. A target point is given only for an unrotated move at
            /// scale 0 or 1, where the destination coordinates mean the same for others.
            /// </summary>
            protected override bool RallyAuto(ref Vector3? known_target_position)
            {
                if (look_angle_degrees == null && (destination_scale == 0 || destination_scale == 1))
                    known_target_position = destination_position;
                return true;
            }

            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.Tableau.Outside;
            }

            /// <summary>
            /// Maps the destination from model space to world space and returns the shift that puts
            /// it directly under the head at floor level. For example, head (1, 1.7, 0) and point
            /// (3, 0, 2) give (−2, 0, −2).
            /// </summary>
            public static Vector3 ComputeCameraPositionDelta(Vector3 destination_position)
            {
                var head = Baroque.GetHeadTransform();
                Vector3 pt = SceneLoader.Get<Model>().transform.TransformPoint(destination_position);
                Vector3 cameraDelta = head.position;
                cameraDelta.y = 0;
                return cameraDelta - pt;
            }

            /// <summary>
            /// Scale and rotation are set before the position, because ComputeCameraPositionDelta
            /// transforms the destination with the new scale and rotation. A scale of 0 is treated
            /// as 1. When the model is outside the warehouse, component instances are reoriented
            /// toward a point 1.6 units above the destination.
            /// </summary>
            public static void SetModelPositionForTeleportingTo(
                Model model, Vector3 destination_position,
                float destination_scale = 1, float? look_angle_degrees = null,
                bool destination_position_is_global_model_position = false)
            {
                model.transform.localScale =
                    destination_scale == 0 ? Vector3.one : Vector3.one * destination_scale;
                if (look_angle_degrees != null)
                    model.transform.localRotation =
                        Quaternion.Euler(0, look_angle_degrees.Value, 0);
                if (destination_position_is_global_model_position)
                    model.transform.position = destination_position;
                else
                    model.transform.position += ComputeCameraPositionDelta(destination_position);
                if (model.geometry != null && !model.WarehouseShouldBeVisible())
                {
                    var p = destination_position + new Vector3(0, 1.6f, 0);
                    model.geometry.bkgnd_thread.RReorientComponentInstances(p);
                }

                if (model.tutorial)
                    TutorialStand.HideTutorialStand();
            }

            protected override void ChangeLocation(Model model)
            {
                SetModelPositionForTeleportingTo(model, destination_position, destination_scale, look_angle_degrees,
                    destination_position_is_global_model_position);
                if (change_visible_layers)
                    SceneLoader.Get<NetworkConn>().ChangeVisibleLayers();
            }
        }

        public class TeleportingStep : TeleportingRegularOrStep
        {
            internal Vector3 model_offset;

            /// <summary>
            /// A step never triggers auto-rally.
            /// </summary>
            protected override bool RallyAuto(ref Vector3? known_target_position) => false;

            protected override void ChangeLocation(Model model)
            {
                model.transform.position += model_offset;
            }

            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.Tableau.Outside;
            }
        }

        public class TeleportingBack : TeleportingBase
        {
            internal Vector3 saved_position;
            internal Vector3 saved_scale;
            internal Quaternion saved_rotation;

            /// <summary>
            /// Going back clears the saved pose, so repeating it does not loop.
            /// </summary>
            protected override TelepBack EnableTeleportingBack() => TelepBack.TurnOff;

            protected override bool RallyAuto(ref Vector3? known_target_position) => true;

            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.Tableau.Outside;
            }

            protected override void ChangeLocation(Model model)
            {
                model.transform.localPosition = saved_position;
                model.transform.localRotation = saved_rotation;
                model.transform.localScale = saved_scale;
                if (model.geometry != null && !model.WarehouseShouldBeVisible())
                {
                    var p = saved_position + new Vector3(0, 1.6f, 0);
                    model.geometry.bkgnd_thread.RReorientComponentInstances(p);
                }
            }
        }

        class TeleportingWarehouseAppearsOrDisappears : TeleportingBase
        {
            internal Quaternion? target_model_rotation;
            internal Vector3? fix_point;

            protected override bool RallyAuto(ref Vector3? known_target_position) => false;

            /// <summary>
            /// Hides TeleportingBase.Start rather than overriding it, so the scaler/rotater is
            /// disabled only when Start is called through this type. ChangeLocation turns it back
            /// on.
            /// </summary>
            public void Start()
            {
                base.Start();
                if (target_model_rotation != null && fix_point != null)
                    SceneLoader.Get<ScalerRotater>().gameObject.SetActive(false);
            }

            /// <summary>
            /// Rotates the model to the target rotation about fix_point, which keeps its world
            /// position. Its local coordinates are taken before the rotation, and the model is then
            /// shifted by however far that point moved.
            /// </summary>
            protected override void ChangeLocation(Model model)
            {
                if (target_model_rotation != null && fix_point != null)
                {
                    Vector3 local_fix = model.transform.InverseTransformPoint(fix_point.Value);
                    model.transform.rotation = target_model_rotation.Value;
                    Vector3 new_global_fixpoint = model.transform.TransformPoint(local_fix);
                    model.transform.position += (fix_point.Value - new_global_fixpoint);
                    SceneLoader.Get<ScalerRotater>().gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// The local toplevel_scale is the current zoom relative to the fit scale. Beyond 3× the
        /// warehouse is never shown. An upright model must sit above y_min (default −0.003). A
        /// tilted one is tested by the lowest point of its world bounds.
        /// </summary>
        bool WarehouseShouldBeVisible(float? y_min = null)
        {
            float toplevel_scale = transform.localScale.y / this.toplevel_scale;
            if (toplevel_scale > MAX_Y_IN_WAREHOUSE)
                return false;
            if (transform.up.y > 0.9f)
                return transform.position.y > (y_min ?? -0.003f);
            else
            {
                Bounds b = GetWorldBoundsIncludingY0();
                return b.min.y > -0.003f;
            }
        }

        /// <summary>
        /// Leaves the warehouse, with a 0.5 s fade, once the model's world bounds leave the box x,
        /// z in ±3 and y in −1.5 to 3.
        /// </summary>
        public void WarehouseDisappearsIfHighlyOutOfBounds()
        {
            if (TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse)
            {
                Bounds b = GetWorldBoundsIncludingY0();
                Vector3 min = b.min, max = b.max;
                if (min.x < -MAX_XZ_IN_WAREHOUSE || max.x > MAX_XZ_IN_WAREHOUSE ||
                        min.y < MIN_Y_IN_WAREHOUSE || max.y > MAX_Y_IN_WAREHOUSE ||
                        min.z < -MAX_XZ_IN_WAREHOUSE ||
                        max.z > MAX_XZ_IN_WAREHOUSE)
                {
                    /* It's not warehouse when outside of grabbing region */
                    var tp = new TeleportingOutOfWarehouse() { fadeout_time = 0.5f};
                    tp.Start();
                }
            }
        }

        /// <summary>
        /// Does nothing while any teleport is queued or when not in the warehouse.
        /// </summary>
        public void TeleportOutOfWarehouseNow()
        {
            if (!TeleportingBase.IsQueueEmpty || TableauChanger.currentTableau != TableauChanger.Tableau.Warehouse)
                return;
            var tp = new TeleportingOutOfWarehouse();
            tp.Start();
        }

        /// <summary>
        /// Returns false and only notifies tools when nothing needs to change. That happens in the
        /// warehouse if the model still qualifies, with allow_in_ground lowering the floor to −1.5,
        /// and outside if appearing was not asked for or the model does not qualify. A target
        /// rotation always starts the teleport, and the tableau is then chosen by the default
        /// NewTableau.
        /// </summary>
        public bool WarehouseAppearsOrDisappears( 
            Quaternion? target_model_rotation = null, Vector3? fix_point = null, bool appears = true, bool allow_in_ground = false)
        {
            const float y_min = -1.5f;

            bool nochange = false;
            if (target_model_rotation == null)
            {
                switch (TableauChanger.currentTableau)
                {
                    case TableauChanger.Tableau.Warehouse:
                        if (WarehouseShouldBeVisible(allow_in_ground ? (float?)y_min : null))
                            nochange = true;
                        break;
                    case TableauChanger.Tableau.Outside:
                        if (!appears || !WarehouseShouldBeVisible())
                            nochange = true;
                        break;
                }
            }
            if (nochange)
            {
                ToolBase.ChangedTopLevelScalePositionRotation();
                return false;
            }
            new TeleportingWarehouseAppearsOrDisappears()
            {
                target_model_rotation = target_model_rotation,
                fix_point = fix_point,
            }.Start();
            return true;
        }

        public class TeleportingBackToWarehouse : TeleportingBase
        {
            internal bool telep_back = true;
            internal bool change_visible_layers;

            protected override TelepBack EnableTeleportingBack() => (telep_back ? TelepBack.TurnOn : TelepBack.TurnOff);

            protected override bool RallyAuto(ref Vector3? known_target_position) => true;

            /// <summary>
            /// Resets the model to identity so that the world bounds equal the model's own bounds,
            /// then fits it as a newly loaded model would be. The tableau follows the default
            /// NewTableau.
            /// </summary>
            protected override void ChangeLocation(Model model)
            {
                model.transform.localScale = Vector3.one;
                model.transform.position = Vector3.zero;
                model.transform.rotation = Quaternion.identity;
                Bounds b = model.GetWorldBoundsIncludingY0();
                model.SetOriginalScale((Vector3d)b.min, (Vector3d)b.max);

                if (change_visible_layers)
                    SceneLoader.Get<NetworkConn>().ChangeVisibleLayers();
            }
        }


        public class TeleportingTurnInPlace : TeleportingBase
        {
            internal float? angle_degrees;
            internal Vector3 global_position;

            /// <summary>
            /// In the warehouse the turn is about world origin with no fade. Outside it is about
            /// the controller, with the sign flipped, which is what TurnModel(float) does with the
            /// head.
            /// </summary>
            public TeleportingTurnInPlace(Controller ctrl, float angle_degrees)
            {
                if (TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse)
                {
                    global_position = Vector3.zero;
                    fadeout_time = 0;
                }
                else
                {
                    global_position = ctrl.position;
                    angle_degrees = -angle_degrees;
                }
                this.angle_degrees = angle_degrees;
            }

            /// <summary>
            /// No angle is given here, so ChangeLocation sets an absolute yaw of 0 about fix_point.
            /// </summary>
            public TeleportingTurnInPlace(Vector3 fix_point)
            {
                global_position = fix_point;
            }

            /// <summary>
            /// Keeps any teleport-back pose and, through NewTableau, keeps the current tableau.
            /// </summary>
            protected override TelepBack EnableTeleportingBack() => TelepBack.KeepOldState;

            protected override bool RallyAuto(ref Vector3? known_target_position) => false;

            protected override void ChangeLocation(Model model)
            {
                if (angle_degrees != null)
                    TurnModel(model, global_position, angle_degrees.Value, false);
                else
                    TurnModel(model, global_position, 0, true);
            }

            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.currentTableau;
            }

            //absolute_angle puts the turn world aligned, while false adds to the current rotation
            static void TurnModel(Model model, Vector3 global_fixpoint, float angle_degrees, bool absolute_angle = false)
            {
                Vector3 local_fix = model.transform.InverseTransformPoint(global_fixpoint);
                float new_angle_y = absolute_angle ? 
                    angle_degrees : angle_degrees + model.transform.localRotation.eulerAngles.y;
                Quaternion rot = Quaternion.Euler(0, new_angle_y, 0);
                model.transform.localRotation = rot;
                Vector3 new_global_fixpoint = model.transform.InverseTransformPoint(global_fixpoint);
                model.transform.position += model.transform.TransformVector(new_global_fixpoint - local_fix);
            }

            /// <summary>
            /// Turns at once, outside the teleport queue and without fade: about the origin in the
            /// warehouse, or about the head with the delta negated outside.
            /// </summary>
            public static void TurnModel(float turn_delta)
            {
                Vector3 global_fixpoint;
                var model = SceneLoader.Get<Model>();
                if (TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse)
                {
                    global_fixpoint = Vector3.zero;
                }
                else
                {
                    global_fixpoint = Baroque.GetHeadTransform().position;
                    turn_delta = -turn_delta;
                }
                TurnModel(model, global_fixpoint, turn_delta, false);
            }
        }

        /// <summary>
        /// Moves nothing, but still runs the shared steps: fades, sun update, tool notification and
        /// shadow recompute. It keeps the tableau and any teleport-back pose.
        /// </summary>
        public class TeleportingContinuousMovementDone : TeleportingBase
        {
            protected override TelepBack EnableTeleportingBack() => TelepBack.KeepOldState;

            protected override bool RallyAuto(ref Vector3? known_target_position) => false;

            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.currentTableau;
            }

            protected override void ChangeLocation(Model model)
            {
                //does not teleport
            }
        }

        public class TeleportingOutOfWarehouse : TeleportingBase
        {
            protected override TelepBack EnableTeleportingBack()
            {
                return TelepBack.KeepOldState;
            }

            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.Tableau.Outside;
            }

            protected override void ChangeLocation(Model model)
            {
                //does not teleport
            }

            /// <summary>
            /// Checked when this teleport's turn comes. If the warehouse has already been left, it
            /// is dropped.
            /// </summary>
            protected override bool Confirm()
            {
                return TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse;
            }

            protected override bool RallyAuto(ref Vector3? known_target_position) => false;
        }
    }
}
