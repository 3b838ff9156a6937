// Stand-in for the Unity player (the host): the input script's controller lines, handed to the SteamVR device stand-in.
using System;
using System.Globalization;
using UnityEngine;
using Valve.VR;

namespace Player
{
    public static partial class Program
    {
        const string CONTROLLER_USAGE = "usage: left|right pose X Y Z [RX RY RZ], press|release ACTION, trigger VALUE, touchpad X Y, thumbstick X Y";

        // `left|right ...`: the pose, a boolean action, the trigger pressure, the touchpad or the thumbstick position.
        static string ControllerLine(string[] w)
        {
            var hand = w[0] == "left" ? SteamVR_Input_Sources.LeftHand : SteamVR_Input_Sources.RightHand;
            var f = new float[w.Length];
            bool Nums(int count)
            {
                if (w.Length != 2 + count)
                    return false;
                for (int i = 2; i < w.Length; i++)
                    if (!float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out f[i]))
                        return false;
                return true;
            }
            if (w.Length < 2)
                return CONTROLLER_USAGE;
            try
            {
                switch (w[1])
                {
                    case "pose":
                        if (!Nums(3) && !Nums(6))
                            return "usage: left|right pose X Y Z [RX RY RZ]";
                        ScriptDevice.GetPose(hand, out _, out Quaternion rotation);
                        if (w.Length == 8)
                            rotation = Quaternion.Euler(f[5], f[6], f[7]);
                        ScriptDevice.SetPose(hand, new Vector3(f[2], f[3], f[4]), rotation);
                        return null;
                    case "press":
                    case "release":
                        if (w.Length != 3)
                            return "usage: left|right press|release ACTION";
                        ScriptDevice.SetBoolean(w[2], hand, w[1] == "press");
                        return null;
                    case "trigger":
                        if (!Nums(1))
                            return "usage: left|right trigger VALUE";
                        ScriptDevice.SetSingle("TriggerPressure", hand, f[2]);
                        return null;
                    case "touchpad":
                    case "thumbstick":
                        if (!Nums(2))
                            return "usage: left|right " + w[1] + " X Y";
                        ScriptDevice.SetVector2(w[1] == "touchpad" ? "TrackpadPosition" : "ThumbstickPosition", hand, new Vector2(f[2], f[3]));
                        return null;
                    default:
                        return CONTROLLER_USAGE;
                }
            }
            catch (ArgumentException e)
            {
                return e.Message;
            }
        }
    }
}
