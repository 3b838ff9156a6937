using BaroqueUI;
using UnityEngine;
using VRSketch4.Dialog;

namespace VRSketch4
{
    /// <summary>
    /// Moving the model with the grip buttons. A grip press first goes to the tool under that
    /// controller (LocalToolGripDown, e.g. grabbing a photo camera); otherwise, if the model may
    /// be moved, the controller grabs the model. One grabbing hand moves the model along; two
    /// hands also scale it (by the change of distance between the hands) and turn it about the
    /// vertical (by the change of their horizontal direction), around the point between the
    /// hands. With the "restrict scale or rotate" option, a two-hand grab either scales or
    /// turns, whichever it does first. When the last grip is released, the model may leave or
    /// enter the warehouse. Its GameObject is switched off while a teleport turns the model.
    /// </summary>
    public class ScalerRotater : MonoBehaviour
    {
        const float DECIDE_SCALE = 0.05f;       // |log(scale)| that decides a restricted grab
        const float DECIDE_ANGLE = 5f;          // degrees that decide a restricted grab
        const float MIN_SCALE = 1e-4f, MAX_SCALE = 1e4f;

        class Grip
        {
            internal bool was_pressed;
            internal bool grabbing;
            internal Vector3 previous_position;
        }

        enum Restricted { Undecided, Scale, Rotate }

        static ScalerRotater instance;
        Grip[] grips;
        Restricted restricted;
        bool moved;

        void Awake()
        {
            instance = this;
        }

        void OnDisable()
        {
            if (grips != null)
                foreach (var g in grips)
                    if (g != null)
                        g.grabbing = false;
            restricted = Restricted.Undecided;
            moved = false;
        }

        public static bool CurrentlyGripping()
        {
            if (instance == null || !instance.isActiveAndEnabled || instance.grips == null)
                return false;
            foreach (var g in instance.grips)
                if (g != null && g.grabbing)
                    return true;
            return false;
        }

        public static bool ModelIsStraightUp()
        {
            return SceneLoader.Get<Model>().transform.up.y > 0.999f;
        }

        /// <summary>
        /// Lays the model on its side, 90° away from the direction the user faces, or puts a
        /// tilted model back upright; the point under the controller stays in place.
        /// </summary>
        public static void TiltOrUntiltModel(Controller ctrl)
        {
            var model = SceneLoader.Get<Model>();
            Quaternion rotation = model.transform.rotation;
            Quaternion target;
            if (ModelIsStraightUp())
            {
                Vector3 facing = Baroque.GetHeadTransform().forward;
                facing.y = 0;
                if (facing.sqrMagnitude < 1e-6f)
                    facing = Vector3.forward;
                Vector3 axis = Vector3.Cross(Vector3.up, facing.normalized);
                target = Quaternion.AngleAxis(90f, axis) * rotation;
            }
            else
                target = Quaternion.FromToRotation(model.transform.up, Vector3.up) * rotation;
            model.WarehouseAppearsOrDisappears(target_model_rotation: target, fix_point: ctrl.position);
        }

        void Update()
        {
            var model = SceneLoader.Get<Model>();
            if (model.geometry == null)
                return;     // no model yet (nor tools)
            bool may_grab = model.MoveRotateAllowed && !ToolBase.ControllersUpdateWasSuspended();
            Controller first = null, second = null;
            foreach (var ctrl in Baroque.GetControllers())
            {
                var g = ctrl.GetAdditionalData(ref grips);
                bool pressed = ctrl.gripPressed && ctrl.isTrackingWithSomeConfidence;
                if (pressed && !g.was_pressed)
                {
                    var tool = ToolBase.GetToolBaseForController(ctrl);
                    if ((tool == null || !tool.LocalToolGripDown(ctrl)) && may_grab)
                    {
                        g.grabbing = true;
                        g.previous_position = ctrl.position;
                    }
                }
                g.was_pressed = pressed;
                if (!pressed || !may_grab)
                    g.grabbing = false;
                if (g.grabbing)
                {
                    if (first == null)
                        first = ctrl;
                    else if (second == null)
                        second = ctrl;
                }
            }

            if (first == null)
            {
                restricted = Restricted.Undecided;
                if (moved)
                {
                    moved = false;
                    model.WarehouseAppearsOrDisappears();
                }
                return;
            }

            var g0 = first.GetAdditionalData(ref grips);
            if (second == null)
            {
                restricted = Restricted.Undecided;
                model.transform.position += first.position - g0.previous_position;
            }
            else
            {
                // Until a restricted grab is decided, the hands' movement accumulates from where
                // they were.
                var g1 = second.GetAdditionalData(ref grips);
                if (!MoveWithTwoHands(model.transform, g0.previous_position, g1.previous_position,
                                      first.position, second.position))
                    return;
                g1.previous_position = second.position;
            }
            g0.previous_position = first.position;
            moved = true;
            ToolBase.ChangedTopLevelScalePositionRotation(more_changes_coming: true);
        }

        bool MoveWithTwoHands(Transform model, Vector3 old0, Vector3 old1, Vector3 new0, Vector3 new1)
        {
            float old_distance = Vector3.Distance(old0, old1), new_distance = Vector3.Distance(new0, new1);
            float scale = old_distance > 1e-4f ? new_distance / old_distance : 1f;
            Vector3 old_dir = old1 - old0, new_dir = new1 - new0;
            old_dir.y = 0;
            new_dir.y = 0;
            float angle = old_dir.sqrMagnitude > 1e-8f && new_dir.sqrMagnitude > 1e-8f
                              ? Vector3.SignedAngle(old_dir, new_dir, Vector3.up) : 0f;

            if (SettingsOptions.GetRestrictScaleOrRotateOption())
            {
                if (restricted == Restricted.Undecided)
                {
                    if (Mathf.Abs(Mathf.Log(scale)) > DECIDE_SCALE)
                        restricted = Restricted.Scale;
                    else if (Mathf.Abs(angle) > DECIDE_ANGLE)
                        restricted = Restricted.Rotate;
                    else
                        return false;
                }
                if (restricted == Restricted.Scale)
                    angle = 0f;
                else
                    scale = 1f;
            }

            float current = model.localScale.y;
            scale = Mathf.Clamp(current * scale, MIN_SCALE, MAX_SCALE) / current;
            Vector3 old_center = (old0 + old1) * 0.5f, new_center = (new0 + new1) * 0.5f;
            Quaternion turn = Quaternion.AngleAxis(angle, Vector3.up);
            model.position = new_center + turn * ((model.position - old_center) * scale);
            model.rotation = turn * model.rotation;
            model.localScale *= scale;
            return true;
        }
    }
}
