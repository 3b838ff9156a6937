// Stand-in for the SteamVR plugin (Valve.VR input actions): actions read their per-source state from ScriptDevice.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Valve.VR
{
    /// <summary>
    /// Only Any and the two hands exist here; the plugin's enum also has other sources, such as the
    /// feet, head and camera.
    /// </summary>
    public enum SteamVR_Input_Sources
    {
        Any,
        LeftHand,
        RightHand,
    }

    public interface ISteamVR_Action_In
    {
    }

    public interface ISteamVR_Action_Out
    {
    }

    public abstract class SteamVR_Action
    {
        public string fullPath { get; private set; }

        /* The part after the last '/', e.g. "Main" for "/actions/default/in/Main". */
        public string GetShortName()
        {
            return fullPath.Substring(fullPath.LastIndexOf('/') + 1);
        }

        public static T Create<T>(string fullPath) where T : SteamVR_Action, new()
        {
            SteamVR_Action action = new T();
            action.fullPath = fullPath;
            return (T)action;
        }

        /* A copy shares the state of the original: both read the device by the same name. */
        public T GetCopy<T>() where T : SteamVR_Action
        {
            return (T)MemberwiseClone();
        }
    }

    public class SteamVR_Action_Boolean : SteamVR_Action, ISteamVR_Action_In
    {
        public bool GetState(SteamVR_Input_Sources source) => ScriptDevice.Read(GetShortName(), source, false).x != 0;
        public bool GetLastState(SteamVR_Input_Sources source) => ScriptDevice.Read(GetShortName(), source, true).x != 0;
        public bool GetStateDown(SteamVR_Input_Sources source) => GetState(source) && !GetLastState(source);
    }

    public class SteamVR_Action_Single : SteamVR_Action, ISteamVR_Action_In
    {
        public float GetAxis(SteamVR_Input_Sources source) => ScriptDevice.Read(GetShortName(), source, false).x;
    }

    public class SteamVR_Action_Vector2 : SteamVR_Action, ISteamVR_Action_In
    {
        public Vector2 GetAxis(SteamVR_Input_Sources source) => ScriptDevice.Read(GetShortName(), source, false);
    }

    public class SteamVR_Action_Vector3 : SteamVR_Action, ISteamVR_Action_In
    {
        public Vector3 GetAxis(SteamVR_Input_Sources source) => ScriptDevice.Read(GetShortName(), source, false);
    }

    /* Poses are in tracking space, i.e. local to the camera rig; every pose action reads the device's pose of the source. */
    public class SteamVR_Action_Pose : SteamVR_Action, ISteamVR_Action_In
    {
        /// <summary>
        /// Depends only on the source here (each hand valid, Any not), while the plugin reports
        /// whether the device's pose is tracked.
        /// </summary>
        public bool GetPoseIsValid(SteamVR_Input_Sources source) => source != SteamVR_Input_Sources.Any;
        public Vector3 GetLocalPosition(SteamVR_Input_Sources source) => ScriptDevice.Read(ScriptDevice.POSITION, source, false);
        public Quaternion GetLocalRotation(SteamVR_Input_Sources source) => ScriptDevice.Rotation(source, false);
        public Vector3 GetLastLocalPosition(SteamVR_Input_Sources source) => ScriptDevice.Read(ScriptDevice.POSITION, source, true);
        public Quaternion GetLastLocalRotation(SteamVR_Input_Sources source) => ScriptDevice.Rotation(source, true);

        /// <summary>
        /// Derived here from the two frames' snapshots: the change in position divided by
        /// Time.deltaTime, or zero when that is zero; the plugin returns the velocity tracked with
        /// the pose.
        /// </summary>
        public Vector3 GetVelocity(SteamVR_Input_Sources source)
        {
            float dt = Time.deltaTime;
            return dt > 0 ? (GetLocalPosition(source) - GetLastLocalPosition(source)) / dt : Vector3.zero;
        }

        /* Radians per second around the axis of the rotation made since the previous frame. */
        public Vector3 GetAngularVelocity(SteamVR_Input_Sources source)
        {
            // Likewise derived from the two frames' rotations, unlike the plugin's tracked value:
            // a quarter turn over 0.5 s gives π radians per second along the turn's axis.
            float dt = Time.deltaTime;
            Quaternion q = GetLocalRotation(source) * Quaternion.Inverse(GetLastLocalRotation(source));
            if (q.w < 0)
                q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            var axis = new Vector3(q.x, q.y, q.z);
            float sin_half = axis.magnitude;
            if (dt <= 0 || sin_half < 1e-7f)
                return Vector3.zero;
            float angle = 2 * Mathf.Atan2(sin_half, q.w);
            return axis * (angle / sin_half / dt);
        }
    }

    public class SteamVR_Action_Skeleton : SteamVR_Action_Pose
    {
    }

    public class SteamVR_Action_Vibration : SteamVR_Action, ISteamVR_Action_Out
    {
        /* No motor here: the pulse is printed as "haptic SOURCE DURATION FREQUENCY AMPLITUDE". */
        public void Execute(float secondsFromNow, float durationSeconds, float frequency, float amplitude,
                            SteamVR_Input_Sources inputSource)
        {
            // secondsFromNow is ignored and the line printed at once; the plugin schedules the
            // pulse that many seconds ahead.
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "haptic {0} {1} {2} {3}",
                                            inputSource, durationSeconds, frequency, amplitude));
        }
    }

    public class SteamVR_ActionSet
    {
        public string fullPath { get; private set; }
        public SteamVR_Action[] allActions { get; private set; } = new SteamVR_Action[0];

        public static T Create<T>(string fullPath) where T : SteamVR_ActionSet, new()
        {
            SteamVR_ActionSet set = new T();
            set.fullPath = fullPath;
            return (T)set;
        }

        public T GetCopy<T>() where T : SteamVR_ActionSet
        {
            return (T)MemberwiseClone();
        }

        internal void SetActions(SteamVR_Action[] actions)
        {
            allActions = actions;
        }
    }

    /* The plugin's registry of actions. Its static constructor runs the generated SteamVR_Actions.PreInitialize
     * (Valve.VR/src), found by name as the plugin does when it loads: any first use of SteamVR_Input builds every action. */
    public static class SteamVR_Input
    {
        public static SteamVR_ActionSet[] actionSets;
        public static SteamVR_Action[] actions;
        public static ISteamVR_Action_In[] actionsIn;
        public static ISteamVR_Action_Out[] actionsOut;
        public static SteamVR_Action_Boolean[] actionsBoolean;
        public static SteamVR_Action_Single[] actionsSingle;
        public static SteamVR_Action_Vector2[] actionsVector2;
        public static SteamVR_Action_Vector3[] actionsVector3;
        public static SteamVR_Action_Pose[] actionsPose;
        public static SteamVR_Action_Skeleton[] actionsSkeleton;
        public static SteamVR_Action_Vibration[] actionsVibration;
        public static ISteamVR_Action_In[] actionsNonPoseNonSkeletonIn;

        static readonly Dictionary<string, SteamVR_ActionSet> setsByPath = new Dictionary<string, SteamVR_ActionSet>();
        static readonly Dictionary<string, SteamVR_Action> actionsByShortName = new Dictionary<string, SteamVR_Action>();

        static SteamVR_Input()
        {
            Type.GetType("Valve.VR.SteamVR_Actions")?.GetMethod("PreInitialize")?.Invoke(null, null);
        }

        /* Nothing left to do once the static constructor has run. */
        public static void Initialize()
        {
        }

        public static void PreinitializeActionSetDictionaries()
        {
            setsByPath.Clear();
            foreach (var set in actionSets)
                setsByPath[set.fullPath.ToLowerInvariant()] = set;
        }

        public static void PreinitializeActionDictionaries()
        {
            actionsByShortName.Clear();
            foreach (var action in actions)
            {
                actionsByShortName[action.GetShortName()] = action;
            }
        }

        public static void PreinitializeFinishActionSets()
        {
            foreach (var set in actionSets)
                set.SetActions(Array.FindAll(actions, a => a.fullPath.StartsWith(set.fullPath + "/", StringComparison.OrdinalIgnoreCase)));
        }

        /* The action named e.g. "Main" in any set, or null. */
        public static T GetAction<T>(string shortName) where T : SteamVR_Action
        {
            return actionsByShortName.TryGetValue(shortName, out var action) ? action as T : null;
        }
    }
}
