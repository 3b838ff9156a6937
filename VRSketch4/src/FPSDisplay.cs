using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// Measures the frame rate: every half second of real time, current_fps becomes the number of
    /// frames shown per second over that span, as text for the rendering settings page.
    /// </summary>
    public class FPSDisplay : MonoBehaviour
    {
        const float PERIOD = 0.5f;

        public static string current_fps = "";

        float period_start;
        int period_frames;

        void Start()
        {
            period_start = Time.realtimeSinceStartup;
        }

        void Update()
        {
            period_frames++;
            float elapsed = Time.realtimeSinceStartup - period_start;
            if (elapsed >= PERIOD)
            {
                current_fps = string.Format("{0:F0} FPS", period_frames / elapsed);
                period_start += elapsed;
                period_frames = 0;
            }
        }
    }
}
