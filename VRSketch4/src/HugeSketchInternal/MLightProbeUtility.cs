using UnityEngine;
using UnityEngine.Rendering;

namespace HugeSketchInternal
{
    /// <summary>
    /// Light-probe lighting for the huge sketch's high-quality shader. There are no baked probes
    /// here: the probe is the flat ambient colour of the scene.
    /// </summary>
    public static class MLightProbeUtility
    {
        public static SphericalHarmonicsL2 GetSphericalHarmonicsL2(Vector3 position, float factor)
        {
            var sh = new SphericalHarmonicsL2();
            Color ambient = RenderSettings.ambientLight;
            sh[0, 0] = ambient.r * factor;
            sh[1, 0] = ambient.g * factor;
            sh[2, 0] = ambient.b * factor;
            return sh;
        }

        /// <summary>
        /// Sets the unity_SHAr/Ag/Ab constants (linear and constant terms) the shader reads.
        /// </summary>
        public static void SetSHCoefficients(SphericalHarmonicsL2 sh, MaterialPropertyBlock mpb)
        {
            string[] names = { "unity_SHAr", "unity_SHAg", "unity_SHAb" };
            for (int rgb = 0; rgb < 3; rgb++)
                mpb.SetVector(names[rgb], new Vector4(sh[rgb, 3], sh[rgb, 1], sh[rgb, 2], sh[rgb, 0] - sh[rgb, 6]));
        }
    }
}
