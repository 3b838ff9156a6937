using BaroqueUI;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// The screen-space ambient occlusion effect on the VR cameras; Setup puts one on every
    /// camera. A renderer: it draws nothing here.
    /// </summary>
    public class AddAmplifyOcclusion : MonoBehaviour
    {
        public static void Setup()
        {
            foreach (var cam in Baroque.GetAllCameras())
                if (cam.GetComponent<AddAmplifyOcclusion>() == null)
                    cam.gameObject.AddComponent<AddAmplifyOcclusion>();
        }
    }
}
