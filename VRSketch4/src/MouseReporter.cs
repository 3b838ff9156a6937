using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// Shows where the mouse of the desktop user points in the model, as reported by the Plug
    /// ("mouse" command): a marker at the first point, model coordinates, turned to look along
    /// the ray from the second point (the desktop camera) when there is one. It keeps the same
    /// size in the world whatever the model's scale.
    /// </summary>
    public class MouseReporter : MonoBehaviour
    {
        public GameObject mousePointerPrefab;

        GameObject marker;

        public void MouseActive(Vector3d[] points)
        {
            if (points == null || points.Length == 0)
            {
                MouseInactive();
                return;
            }
            var model = SceneLoader.Get<Model>().transform;
            if (marker == null)
                marker = Instantiate(mousePointerPrefab, model);
            marker.SetActive(true);

            var tr = marker.transform;
            tr.localPosition = (Vector3)points[0];
            if (points.Length > 1 && points[0] != points[1])
                tr.localRotation = Quaternion.LookRotation((Vector3)(points[0] - points[1]));
            else
                tr.localRotation = Quaternion.identity;
            tr.localScale = mousePointerPrefab.transform.localScale / model.lossyScale.y;
        }

        public void MouseInactive()
        {
            if (marker != null)
                marker.SetActive(false);
        }
    }
}
