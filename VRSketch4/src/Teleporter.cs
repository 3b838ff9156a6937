using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;
using VRSketch4.DynComp;

namespace VRSketch4
{
    /// <summary>
    /// The teleport arc: while the teleport button is held (TeleportDown, TeleportDrag each
    /// frame, then TeleportUp or CancelArc), a curve is thrown from the controller, more or less
    /// curved (gravity_setting: short, regular, long, flat), and lands on the first walkable
    /// surface it meets: the model's faces (their colliders) or the ground (the warehouse floor,
    /// or the model's ground plane outside). The model's scenes that have a location near the
    /// landing point show as icons, and the landing point snaps to the nearest one. The arc is an
    /// overlay of its own (serialized with the tools' overlays); the destination is also reported
    /// to the Plug (GetDestinationPosRot).
    /// </summary>
    public class Teleporter : MonoBehaviour
    {
        public O_Mesh arcPrefab;
        public Material arcValidMaterial, arcInvalidMaterial;
        public O_Pointer sceneIconActive, sceneIconInactive;

        /// <summary>The layers of the model's colliders, as in T_Teleport's walking.</summary>
        const int MODEL_COLLIDERS_MASK = 263168;
        const float SPEED = 8f;                       // m/s at the controller
        static readonly float[] GRAVITY = { 20f, 9.81f, 4f, 0f };   // short, regular, long, flat
        const float STEP = 0.02f;                     // s between arc points
        const int MAX_STEPS = 250;
        const float MAX_FLAT_DISTANCE = 100f;
        const float MIN_WALKABLE_NORMAL_Y = 0.7f;
        const float ICON_RANGE = 3f, ICON_SNAP = 0.5f;
        const string REGISTRY_KEY = "unity_teleport_arc";

        public struct TeleportAnim
        {
            /// <summary>Look for an animated group where the arc lands.</summary>
            public bool check_anim_ggeom;
            /// <summary>That group, if there is one; then there is no teleport destination.</summary>
            public GroupGeometry anim_ggeom;
        }

        public class TeleportIcon
        {
            public Vector3 center;          // world coordinates
            public bool selected;
            public O_Pointer icon_active, icon_inactive;
        }

        bool arc_active;
        bool destination_valid;
        Vector3 destination;                // world
        Vector3 destination_forward;        // world, horizontal
        int destination_layer = -1;
        O_Mesh arc;
        int gravity = -1;

        /// <summary>0 short, 1 regular, 2 long, 3 flat; kept in the registry.</summary>
        public int gravity_setting
        {
            get
            {
                if (gravity < 0 && (!int.TryParse(MessageBox.ReadRegistry(REGISTRY_KEY, "1"), out gravity)
                                    || gravity < 0 || gravity >= GRAVITY.Length))
                    gravity = 1;
                return gravity;
            }
            set
            {
                gravity = Mathf.Clamp(value, 0, GRAVITY.Length - 1);
                MessageBox.WriteRegistry(REGISTRY_KEY, gravity.ToString());
            }
        }

        /// <summary>The arc starts at the controller's tip, along the controller.</summary>
        public void BeamOriginAndDirection(Controller ctrl, out Vector3 origin, out Vector3 direction)
        {
            var tip = ctrl.hotspot != null ? ctrl.hotspot : ctrl.transform;
            origin = tip.position;
            direction = ctrl.forward;
        }

        public void TeleportDown()
        {
            arc_active = true;
            destination_valid = false;
        }

        public void TeleportDrag(Controller ctrl, List<TeleportIcon> icons, ref TeleportAnim anim)
        {
            arc_active = true;
            BeamOriginAndDirection(ctrl, out Vector3 origin, out Vector3 direction);
            var points = new List<Vector3> { origin };
            bool landed = ThrowArc(origin, direction.normalized, points, out RaycastHit hit, out bool on_model);

            var model = SceneLoader.Get<Model>();
            anim.anim_ggeom = null;
            destination_layer = -1;
            if (landed && on_model)
            {
                var ggeom = FindGroupAt(model, hit.point);
                if (ggeom != null)
                {
                    destination_layer = ggeom.gdef.group_layer;
                    if (anim.check_anim_ggeom)
                        anim.anim_ggeom = FindAnimatedGroup(ggeom);
                }
            }
            destination_valid = landed && anim.anim_ggeom == null && hit.normal.y >= MIN_WALKABLE_NORMAL_Y;
            destination = hit.point;
            Vector3 forward = direction;
            forward.y = 0;
            destination_forward = forward.sqrMagnitude > 1e-8f ? forward.normalized : Vector3.forward;

            if (destination_valid)
                AddSceneIcons(model, icons);
            DrawArc(model, points);
        }

        /// <summary>Ends the arc; true with the point to teleport to if it landed somewhere valid.</summary>
        public bool TeleportUp(out Vector3 global_dest_pt)
        {
            global_dest_pt = destination;
            bool result = arc_active && destination_valid;
            CancelArc();
            return result;
        }

        public void CancelArc()
        {
            arc_active = false;
            destination_valid = false;
            if (arc != null)
                arc.gameObject.SetActive(false);
        }

        public Overlay GetCurrentOverlay()
        {
            return arc != null && arc.gameObject.activeSelf ? arc : null;
        }

        /// <summary>The destination while aiming, in model coordinates, facing the aiming
        /// direction; 'center_layer' is the tag of the group landed on, or -1.</summary>
        public bool GetDestinationPosRot(out Vector3 position, out Quaternion rotation, out int center_layer)
        {
            var model = SceneLoader.Get<Model>().transform;
            position = model.InverseTransformPoint(destination);
            rotation = Quaternion.Inverse(model.rotation) * Quaternion.LookRotation(destination_forward);
            center_layer = destination_layer;
            return arc_active && destination_valid;
        }

        /// <summary>Fills 'points' with the arc; true if it hit something, 'on_model' if that is the
        /// model's geometry (else the ground).</summary>
        bool ThrowArc(Vector3 origin, Vector3 direction, List<Vector3> points, out RaycastHit hit, out bool on_model)
        {
            GeomColliders.LazilyUpdateAllVisibleMeshes();
            var ground = GroundPlane();
            float g = GRAVITY[gravity_setting];
            Vector3 velocity = direction * SPEED;
            Vector3 p = origin;
            int steps = g == 0 ? 1 : MAX_STEPS;
            for (int i = 0; i < steps; i++)
            {
                Vector3 next = g == 0 ? p + direction * MAX_FLAT_DISTANCE : p + velocity * STEP;
                velocity += Vector3.down * (g * STEP);
                Vector3 seg = next - p;
                float length = seg.magnitude;
                if (length > 1e-6f)
                {
                    var ray = new Ray(p, seg / length);
                    bool on_geometry = Physics.Raycast(ray, out hit, length, MODEL_COLLIDERS_MASK);
                    if (ground.Raycast(ray, out float enter) && enter <= length && (!on_geometry || enter < hit.distance))
                    {
                        hit = new RaycastHit { point = ray.GetPoint(enter), normal = ground.normal, distance = enter };
                        points.Add(hit.point);
                        on_model = false;
                        return true;
                    }
                    if (on_geometry)
                    {
                        points.Add(hit.point);
                        on_model = true;
                        return true;
                    }
                }
                points.Add(next);
                p = next;
            }
            hit = new RaycastHit { point = p, normal = Vector3.zero };
            on_model = false;
            return false;
        }

        /// <summary>The warehouse floor, or outside the model's ground (its plane y = 0).</summary>
        static UnityEngine.Plane GroundPlane()
        {
            if (TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse)
                return new UnityEngine.Plane(Vector3.up, Vector3.zero);
            var model = SceneLoader.Get<Model>().transform;
            return new UnityEngine.Plane(model.up, model.position);
        }

        static GroupGeometry FindGroupAt(Model model, Vector3 world_point)
        {
            if (model.geometry == null || !model.geometry.TryBVHAccess(out var bvh))
                return null;
            using (bvh)
            {
                Vector3 p = model.transform.InverseTransformPoint(world_point);
                float tolerance = 0.01f / model.transform.lossyScale.y;
                var geom = (AbstractGeometry)bvh.Locate(tolerance * tolerance, (node, current_max) =>
                {
                    var g = node as AbstractGeometry;
                    if (g == null)
                        return node.bbox.SqrDistance(p);
                    return g.IsHidden ? float.PositiveInfinity : g.SqrDistanceToPoint(p);
                });
                return geom?.group_geom;
            }
        }

        static GroupGeometry FindAnimatedGroup(GroupGeometry ggeom)
        {
            for (var g = ggeom; g != null; g = g.parent)
                if (AnimationContext.IsAnimated(g.gdef))
                    return g;
            return null;
        }

        void AddSceneIcons(Model model, List<TeleportIcon> icons)
        {
            if (model.all_scenes == null)
                return;
            TeleportIcon nearest = null;
            float nearest_distance = ICON_SNAP;
            foreach (var scene in model.all_scenes)
            {
                var v = scene.v_location;
                // Scenes with a location, seen at real size.
                if (v == null || v.Length < 3 || v.GetValueOrDefault(10) < 0 || v.GetValueOrDefault(8) > 1)
                    continue;
                Vector3 center = model.transform.TransformPoint((Vector3)QCommand.Vec3dList(v)[0]);
                float distance = Vector3.Distance(center, destination);
                if (distance > ICON_RANGE)
                    continue;
                var icon = new TeleportIcon { center = center, icon_active = sceneIconActive, icon_inactive = sceneIconInactive };
                icons.Add(icon);
                if (distance < nearest_distance)
                {
                    nearest = icon;
                    nearest_distance = distance;
                }
            }
            if (nearest != null)
            {
                nearest.selected = true;
                destination = nearest.center;
            }
        }

        void DrawArc(Model model, List<Vector3> points)
        {
            if (arc == null)
            {
                arc = Instantiate(arcPrefab, model.transform);
                arc.InitResources();
            }
            if (arc.transform.parent != model.transform)
                arc.transform.SetParent(model.transform, false);
            arc.gameObject.SetActive(true);
            var mesh = arc.NewMesh(destination_valid ? arcValidMaterial : arcInvalidMaterial);
            var local = new Vector3[points.Count];
            var indices = new int[2 * (points.Count - 1)];
            for (int i = 0; i < points.Count; i++)
                local[i] = model.transform.InverseTransformPoint(points[i]);
            for (int i = 0; i + 1 < points.Count; i++)
            {
                indices[2 * i] = i;
                indices[2 * i + 1] = i + 1;
            }
            mesh.vertices = local;
            mesh.SetIndices(indices, MeshTopology.Lines, 0);
        }

        void OnDestroy()
        {
            if (arc != null)
            {
                arc.FreeResources();
                arc.gameObject.DestroyGameObject();
            }
        }
    }
}
