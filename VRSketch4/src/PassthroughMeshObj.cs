// Stand-in for the headset's passthrough (a device): no passthrough headset here.
using System;
using UnityEngine.Rendering;

/// <summary>
/// The headset's passthrough room mesh, drawn into the transparent pass. A renderer: without a
/// passthrough headset there is no room mesh, so nothing is drawn and the passthrough never
/// changes.
/// </summary>
public static class PassthroughMeshObj
{
    public static event Action onChangePassthrough;

    public static void DrawPassthroughMesh(CommandBuffer cmdbuf)
    {
    }
}
