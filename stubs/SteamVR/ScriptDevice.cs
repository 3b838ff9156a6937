// Stand-in for the VR controllers: the state that the input script sets, read by the SteamVR actions.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valve.VR
{
    /* Every value is kept as a Vector4 keyed by "NAME|SOURCE": a boolean is x = 0 or 1, a single is x, a
     * Vector2 is x,y; poses are "#pos" and "#rot" (tracking space, local to the camera rig). The actions see,
     * during one frame, a snapshot taken at the first read of that frame, and the previous one as "last". */
    public static class ScriptDevice
    {
        internal const string POSITION = "#pos", ROTATION = "#rot";

        static Dictionary<string, Vector4> live, now, last;
        static int frame;

        static ScriptDevice()
        {
            Reset();
        }

        /* Back to controllers at rest, in front of a standing user's head, nothing pressed. */
        public static void Reset()
        {
            live = new Dictionary<string, Vector4>();
            Put(POSITION, SteamVR_Input_Sources.LeftHand, new Vector3(-0.2f, 1.1f, 0.3f));
            Put(POSITION, SteamVR_Input_Sources.RightHand, new Vector3(0.2f, 1.1f, 0.3f));
            foreach (var source in new[] { SteamVR_Input_Sources.LeftHand, SteamVR_Input_Sources.RightHand })
                Put(ROTATION, source, new Vector4(0f, 0f, 0f, 1f));
            now = new Dictionary<string, Vector4>(live);
            last = now;
            frame = int.MinValue;
        }

        public static void SetPose(SteamVR_Input_Sources source, Vector3 position, Quaternion rotation)
        {
            Put(POSITION, source, position);
            Put(ROTATION, source, new Vector4(rotation.x, rotation.y, rotation.z, rotation.w));
        }

        public static void SetBoolean(string actionName, SteamVR_Input_Sources hand, bool value)
        {
            Check<SteamVR_Action_Boolean>(actionName);
            Put(actionName, hand, new Vector4(value ? 1f : 0f, 0f, 0f, 0f));
        }

        public static void SetSingle(string actionName, SteamVR_Input_Sources hand, float value)
        {
            Check<SteamVR_Action_Single>(actionName);
            Put(actionName, hand, new Vector4(value, 0f, 0f, 0f));
        }

        public static void SetVector2(string actionName, SteamVR_Input_Sources hand, Vector2 value)
        {
            Check<SteamVR_Action_Vector2>(actionName);
            Put(actionName, hand, value);
        }

        /* The pose last set (not yet seen by the actions if set since the frame began). */
        public static void GetPose(SteamVR_Input_Sources source, out Vector3 position, out Quaternion rotation)
        {
            live.TryGetValue(POSITION + "|" + source, out var p);
            live.TryGetValue(ROTATION + "|" + source, out var r);
            position = p;
            rotation = r.sqrMagnitude > 0 ? new Quaternion(r.x, r.y, r.z, r.w) : Quaternion.identity;
        }

        static void Check<T>(string actionName) where T : SteamVR_Action
        {
            if (SteamVR_Input.GetAction<T>(actionName) == null)
                throw new ArgumentException("no " + typeof(T).Name + " action named '" + actionName + "'");
        }

        static void Put(string name, SteamVR_Input_Sources source, Vector4 value)
        {
            live[name + "|" + source] = value;
        }

        /* For Any, the hand with the larger value (so a boolean is the OR of both hands). */
        internal static Vector4 Read(string name, SteamVR_Input_Sources source, bool previous)
        {
            if (Time.frameCount != frame)
            {
                frame = Time.frameCount;
                last = now;
                now = new Dictionary<string, Vector4>(live);
            }
            var values = previous ? last : now;
            if (source == SteamVR_Input_Sources.Any)
            {
                Vector4 l = Read(name, SteamVR_Input_Sources.LeftHand, previous);
                Vector4 r = Read(name, SteamVR_Input_Sources.RightHand, previous);
                return r.sqrMagnitude > l.sqrMagnitude ? r : l;
            }
            values.TryGetValue(name + "|" + source, out var v);
            return v;
        }

        internal static Quaternion Rotation(SteamVR_Input_Sources source, bool previous)
        {
            Vector4 v = Read(ROTATION, source, previous);
            return v.sqrMagnitude > 0 ? new Quaternion(v.x, v.y, v.z, v.w) : Quaternion.identity;
        }
    }
}
