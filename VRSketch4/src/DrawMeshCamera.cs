/*
 * Runs registered per-camera draw callbacks just before the head camera culls, and keeps every
 * camera's clip planes set. The far plane is worked out at most once per frame from the model's
 * bounds, and the near plane is forced to 0.01 unless a camera's component opts out.
 */
using UnityEngine;
using BaroqueUI;


namespace VRSketch4 {
    /// <summary>
    /// Control the camera's near and far clip planes, stops the drawing of really
    /// far away and really close things.
    /// </summary>
    public class DrawMeshCamera : MonoBehaviour {
        public delegate void DrawMeshesForCamera(Camera camera);
        static DrawMeshesForCamera draw_meshes_for_camera = null;
        public bool dontChangeNearClipPlane;
        static int far_clip_plane_valid_frame = -1;
        static float far_clip_plane;
        private static bool ensured_already;

        /// <summary>
        /// Adds the component to the head camera once; the flag is set even when no camera is
        /// found, so there is no retry.
        /// </summary>
        public static void EnsureDrawMeshesRunning() {
            if (!ensured_already) {
                var cam = Baroque.GetHeadTransform().GetComponent<Camera>();
                if (cam != null && cam.GetComponent<DrawMeshCamera>() == null)
                    cam.gameObject.AddComponent<DrawMeshCamera>();
                ensured_already = true;
            }
        }

        public static void AddDrawMeshes(DrawMeshesForCamera draw) {
            EnsureDrawMeshesRunning();
            // Callbacks are combined into one multicast delegate and are never removed here.
            draw_meshes_for_camera += draw;
        }

        static void UpdateFarDistance() {
            // Time.frameCount lets only the first camera in a frame do the work.
            if (far_clip_plane_valid_frame == Time.frameCount) 
                return;

            var bounds = SceneLoader.Get<Model>().GetWorldBoundsIncludingY0();
            var min = bounds.min;
            var max = bounds.max;
            // Squared distance from the origin to the farthest corner of the box. Bounds of
            // (-3,0,-4) to (1,2,0) give 9+4+16 = 29, so about 5.39 × 1.5 ≈ 8.1, which is then
            // raised to the 1000 minimum.
            float sqr_diag = Mathf.Max(min.x * min.x, max.x * max.x) +
                Mathf.Max(min.y * min.y, max.y * max.y) +
                Mathf.Max(min.z * min.z, max.z * max.z);
            far_clip_plane = Mathf.Sqrt(sqr_diag) * 1.5f;
            if (far_clip_plane < 1000)
                far_clip_plane = 1000;
            far_clip_plane_valid_frame = Time.frameCount;

            // All cameras get their clip planes updated here, honouring their own flag.
            foreach (var cam in Baroque.GetAllCameras()) {
                var dmc = cam.GetComponent<DrawMeshCamera>();
                FixClipPlanes(cam, dmc != null && dmc.dontChangeNearClipPlane);
            }
        }

        static void FixClipPlanes(Camera cam, bool dont_change_near_clip_plane) {
            if (!dont_change_near_clip_plane)
                cam.nearClipPlane = 0.01f;
            cam.farClipPlane = far_clip_plane;
        }

        /// <summary>
        /// OnPreCull runs before this camera culls, so the callbacks draw for the camera before
        /// culling and the clip planes are set in time.
        /// </summary>
        void OnPreCull() {
            var cam = GetComponent<Camera>();
            if (draw_meshes_for_camera != null)
                draw_meshes_for_camera(cam);
            UpdateFarDistance();
            FixClipPlanes(cam, dontChangeNearClipPlane);
        }
    }
}
