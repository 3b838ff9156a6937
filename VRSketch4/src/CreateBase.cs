using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// The model-loading flag, and the base shown under a model that is loading into the
    /// warehouse: a slab on the model's footprint, built as a child of the new large sketch (in
    /// model coordinates, and gone with it if the model is replaced before it is loaded), and
    /// removed once the model is loaded.
    /// </summary>
    public class CreateBase : MonoBehaviour
    {
        public GameObject basePrefab;
        public float baseThickness = 0.02f;

        bool loading_model;
        GameObject[] loading_objects;
        GameObject base_object;

        public bool IsLoadingModel() => loading_model;

        /// <summary>
        /// large_sketches: the new model's large sketch objects when it is fitted into the
        /// warehouse, or null when it opens at a given scale (then there is no base).
        /// </summary>
        public void StartLoadingModel(GameObject[] large_sketches)
        {
            RemoveBase();
            loading_model = true;
            loading_objects = large_sketches;
        }

        /// <summary>
        /// The model's box, in model coordinates: origin is the bottom centre, size the extent.
        /// </summary>
        public void GotOriginalScale(Vector3 origin, Vector3 size)
        {
            if (!loading_model || loading_objects == null || loading_objects.Length == 0 || loading_objects[0] == null)
                return;
            if (base_object == null)
                base_object = Instantiate(basePrefab, loading_objects[0].transform);
            // baseThickness is in world units, whatever the model's scale.
            var tr = base_object.transform;
            float thickness = baseThickness / tr.parent.lossyScale.y;
            tr.localRotation = Quaternion.identity;
            tr.localPosition = origin + new Vector3(0, -thickness * 0.5f, 0);
            tr.localScale = new Vector3(size.x, thickness, size.z);
        }

        public void DoneLoadingModel()
        {
            loading_model = false;
            loading_objects = null;
            RemoveBase();
        }

        void RemoveBase()
        {
            if (base_object != null)
                base_object.DestroyGameObject();
            base_object = null;
        }
    }
}
