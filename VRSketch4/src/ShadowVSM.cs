using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace VRSketch4 {

/// <summary>
/// The model's variance shadow map (a component under VSM_VRSketch). It keeps the parameters of
/// the latest rebuild and renders no map.
/// </summary>
public class ShadowVSM : MonoBehaviour
{
    const int CASCADES = 4;

    /// <summary>
    /// Where the shadow volume sits (model-local position, light rotation, scale) and the command
    /// buffer drawing the casters' depth.
    /// </summary>
    public struct ShadowParameters
    {
        public Vector3 position;
        public Quaternion rotation;
        public float scale;
        public CommandBuffer depthCommandBuffer;
    }

    ShadowParameters? current;

    public void DestroyInternals()
    {
        current = null;
    }

    public bool UpdateShadowsFull(ShadowParameters parameters)
    {
        current = parameters;
        return true;
    }

    /// <summary>
    /// One step per cascade; the new parameters apply once all cascades are done.
    /// </summary>
    public IEnumerator UpdateShadowsIncrementalCascade(ShadowParameters parameters)
    {
        for (int cascade = 0; cascade < CASCADES; cascade++)
            yield return null;
        current = parameters;
    }
}
}
