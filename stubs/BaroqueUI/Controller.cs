// Stand-in for the BaroqueUI library (Baroque, Controller): written from its callers, reads the SteamVR actions of Valve.VR/src.
using System;
using System.Linq;
using UnityEngine;
using Valve.VR;

namespace BaroqueUI
{
    public delegate void ControllersUpdateEvent(Controller[] controllers);

    public enum EControllerButton
    {
        Stylus,
    }

    public static class Baroque
    {
        static Controller[] controllers;

        /* Both hands, left (index 0) then right (index 1), tracked or not. */
        public static Controller[] GetControllers()
        {
            if (controllers == null || controllers.Any(c => !c))
                controllers = UnityEngine.Object.FindObjectsOfType<Controller>().OrderBy(c => c.index).ToArray();
            return controllers;
        }

        internal static void ControllersChanged()
        {
            controllers = null;
        }

        /* The head is the main camera (moved by the script's head lines), a child of the camera rig. */
        public static Transform GetHeadTransform()
        {
            return Camera.main?.transform;
        }

        public static Transform GetCameraRigTransform()
        {
            return GetHeadTransform()?.parent;
        }

        public static Camera[] GetAllCameras()
        {
            return Camera.allCameras;
        }

        /* The view fades to 'color' over 'duration' seconds; nothing is drawn here. */
        public static void FadeToColor(Color color, float duration)
        {
        }
    }

    /* One per hand, a child of the camera rig. Its state is read once per frame (on the first use in the frame,
     * and in Update) from the SteamVR actions that SteamVR_Actions (Valve.VR/src) declares (Main, GrabGrip,
     * TrackpadTouch...), and its transform follows the hand's pose. */
    public class Controller : MonoBehaviour
    {
        public enum Model
        {
            HTCVive,
            OculusTouch,
            Knuckles,
            PicoNeo3,
            VRInk,
            Other,
        }

        /* Builds custom hint objects on the controller, instead of the text hints. */
        public delegate void CreateCustomHint(Controller controller);

        public int index;   // 0 = left, 1 = right
        public Model controllerModel = Model.HTCVive;
        public Transform hotspot;   // the pointing tip

        int synced_frame = int.MinValue;
        bool _triggerPressed, _gripPressed, _menuPressed, _touchpadPressed, _touchpadTouched, _stylusPressed;
        Vector2 _touchpadPosition;
        Vector3 _velocity, _angularVelocity;
        bool _tracking;

        SteamVR_Input_Sources source => index == 0 ? SteamVR_Input_Sources.LeftHand : SteamVR_Input_Sources.RightHand;

        /* No debug button on these controllers. */
        public static bool debugPressed => false;

        public Vector3 position => Sync().transform.position;
        public Quaternion rotation => Sync().transform.rotation;
        public Vector3 forward => Sync().transform.forward;
        public Vector3 velocity => Sync()._velocity;
        public Vector3 angularVelocity => Sync()._angularVelocity;
        public bool triggerPressed => Sync()._triggerPressed;
        public bool gripPressed => Sync()._gripPressed;
        public bool menuPressed => Sync()._menuPressed;
        public bool touchpadPressed => Sync()._touchpadPressed;
        public bool touchpadTouched => Sync()._touchpadTouched;
        /* The touchpad position while it is touched, else the thumbstick's. */
        public Vector2 touchpadPosition => Sync()._touchpadPosition;
        public bool isTrackingWithSomeConfidence => Sync()._tracking;
        public bool isReady => isActiveAndEnabled && isTrackingWithSomeConfidence;

        public bool GetButton(EControllerButton button)
        {
            switch (button)
            {
                case EControllerButton.Stylus: return Sync()._stylusPressed;
                default: return false;
            }
        }

        public void HapticPulse(int durationMicroSec = 500)
        {
            float seconds = durationMicroSec / 1000000f;
            SteamVR_Input.GetAction<SteamVR_Action_Vibration>("Haptic").Execute(0f, seconds, 1f / seconds, 1f, source);
        }

        /* Text hints next to the trigger, grip, joystick, touchpad and menu button, or custom ones; nothing is shown here. */
        public void SetControllerHints(string trigger, string grip, string joystick, string touchpad, string menu,
                                       CreateCustomHint create_custom_hint)
        {
        }

        /* Shows the scroll wheel on the touchpad; nothing is shown here. */
        public void SetScrollWheel(bool enabled)
        {
        }

        /* One T per controller in 'array' (made or grown on demand), returned by reference. */
        public ref T GetAdditionalData<T>(ref T[] array) where T : new()
        {
            if (array == null || array.Length <= index)
                Array.Resize(ref array, Math.Max(2, index + 1));
            if (array[index] == null)
                array[index] = new T();
            return ref array[index];
        }

        void Awake()
        {
            SteamVR_Input.Initialize();
            Baroque.ControllersChanged();
        }

        void OnDestroy()
        {
            Baroque.ControllersChanged();
        }

        void Update()
        {
            Sync();
        }

        static bool Pressed(string action, SteamVR_Input_Sources src)
        {
            return SteamVR_Input.GetAction<SteamVR_Action_Boolean>(action).GetState(src);
        }

        static Vector2 Axis(string action, SteamVR_Input_Sources src)
        {
            return SteamVR_Input.GetAction<SteamVR_Action_Vector2>(action).GetAxis(src);
        }

        Controller Sync()
        {
            if (synced_frame == Time.frameCount)
                return this;
            synced_frame = Time.frameCount;
            var src = source;
            _triggerPressed = Pressed("Main", src);
            if (SteamVR_Input.GetAction<SteamVR_Action_Boolean>("Main").GetStateDown(src))
                PopupDialogCanvas.last_pressing_ctrl = this;
            _stylusPressed = Pressed("Main2", src);
            _touchpadPressed = Pressed("ToolSelection", src);
            _gripPressed = Pressed("GrabGrip", src);
            _menuPressed = Pressed("Menu", src);
            _touchpadTouched = Pressed("TrackpadTouch", src);
            _touchpadPosition = Axis(_touchpadTouched ? "TrackpadPosition" : "ThumbstickPosition", src);

            var pose = SteamVR_Input.GetAction<SteamVR_Action_Pose>("Pose");
            _tracking = pose.GetPoseIsValid(src);
            transform.localPosition = pose.GetLocalPosition(src);
            transform.localRotation = pose.GetLocalRotation(src);
            var rig = transform.parent;
            _velocity = rig != null ? rig.TransformVector(pose.GetVelocity(src)) : pose.GetVelocity(src);
            _angularVelocity = rig != null ? rig.TransformDirection(pose.GetAngularVelocity(src)) : pose.GetAngularVelocity(src);
            return this;
        }
    }
}
