/*
 * Resizes parentRtr to this rect's size plus fixed extras whenever this rect changes.
 */
using UnityEngine;

namespace VRSketch4.Dialog
{
    [ExecuteInEditMode]
    public class UpdateParentSize : MonoBehaviour
    {
        public RectTransform parentRtr;
        public float extraWidth, extraHeight;

        void OnRectTransformDimensionsChange()
        {
            Rect rect = (transform as RectTransform).rect;
            rect.width += extraWidth;
            rect.height += extraHeight;

            Rect parentRect = parentRtr.rect;
            // Differences of 0.25 or less in both dimensions are ignored, so tiny float
            // differences do not trigger a resize.
            if (Mathf.Abs(rect.width - parentRect.width) > 0.25f ||
                Mathf.Abs(rect.height - parentRect.height) > 0.25f)
            {
                parentRtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rect.width);
                parentRtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rect.height);
            }
        }
    }
}
