/*
 * Scales the object so that a unit-sized mesh matches the rect's width and, unless dontChangeY is
 * set, its height; z scale is untouched.
 */
using UnityEngine;

namespace VRSketch4.Dialog
{
    public class UpdateCubeSize : MonoBehaviour
    {
        public bool dontChangeY;

        void OnRectTransformDimensionsChange()
        {
            RectTransform rtr = transform as RectTransform;
            Vector3 scale = rtr.localScale;
            scale.x = rtr.rect.width;
            if (!dontChangeY)
                scale.y = rtr.rect.height;
            rtr.localScale = scale;
        }
    }
}
