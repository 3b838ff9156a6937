/*
 * Shows a snap-radius marker at a point, sized from the radius.
 */
using UnityEngine;

namespace VRSketch4
{
    public class O_SnapDistance : O_PointerWithScale
    {
        const float MESH_BASE_SCALE = 2f;     /* size of the model mesh */

        public static void OverlaySnapDistance(OverlayList overlays, Vector3d center, double radius)
        {
            var sel = SceneLoader.Get<Selection>();
            // A radius of 0.25 gives a uniform local scale of 0.5.
            float scale = (float)radius * MESH_BASE_SCALE;

            var ovr = overlays.NextOverlay<O_SnapDistance>(sel.snapDistancePrefab);
            ovr.transform.localPosition = (Vector3)center;
            ovr.transform.localScale = Vector3.one * scale;
        }
    }
}
