// Stand-in for the Oculus headset SDK (OVRPlugin, OVRManager, OVRSpatialAnchor): there is no Oculus headset.
using UnityEngine;

public static class OVRPlugin
{
    public enum SystemHeadset
    {
        None = 0,
        Oculus_Quest = 8,
        Oculus_Quest_2 = 9,
    }

    public static SystemHeadset GetSystemHeadsetType() => SystemHeadset.None;
}

public class OVRManager : MonoBehaviour
{
}

/// <summary>Without a headset no anchor is ever created nor localized.</summary>
public class OVRSpatialAnchor : MonoBehaviour
{
    public bool Created => false;
    public bool Localized => false;
}
