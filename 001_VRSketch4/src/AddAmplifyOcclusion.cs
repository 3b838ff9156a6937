using BaroqueUI;
using UnityEngine;
using VRSketch4.Dialog;

namespace VRSketch4
{
    /// <summary>
    /// The screen-space ambient occlusion effect on the VR cameras. Setup puts one on every
    /// camera; each follows the rendering settings: on in high quality with a nonzero ambient
    /// occlusion percentage, at that intensity. A renderer: it keeps its parameters and draws
    /// nothing.
    /// </summary>
    public class AddAmplifyOcclusion : MonoBehaviour
    {
        public float intensity { get; private set; }
        public bool effect_enabled { get; private set; }

        public static void Setup()
        {
            foreach (var cam in Baroque.GetAllCameras())
                if (cam.GetComponent<AddAmplifyOcclusion>() == null)
                    cam.gameObject.AddComponent<AddAmplifyOcclusion>();
        }

        void Update()
        {
            intensity = SettingsRendering.AmbientOcclusionPercentageSetting / 100f;
            effect_enabled = SettingsRendering.HighQualitySetting && intensity > 0;
        }
    }
}
