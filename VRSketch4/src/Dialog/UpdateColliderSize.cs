/*
 * Keeps a BoxCollider sized to this RectTransform whenever its dimensions change. It can also set
 * another rect's height to a linear function of this one's height.
 */
using UnityEngine;

namespace VRSketch4.Dialog
{
    public class UpdateColliderSize : MonoBehaviour
    {
        public RectTransform fixVerticalSize;
        public float multiplyFactor;
        public float addFactor;
        public bool tight;

        public static void AddOrUpdateCollider(Transform transform, bool tight=false)
        {
            // The transform must be a RectTransform; otherwise rtr is null and reading rect fails.
            RectTransform rtr = transform as RectTransform;
            Rect rect = rtr.rect;
            // The margins are 0.06 and 0.15 world units converted into local units, so they stay
            // the same physical size under any canvas scale. For example, a scale of 0.001 turns
            // 0.06 into 60.
            float extraOneSide = transform.InverseTransformVector(transform.up * 0.06f).magnitude;
            float extraOneSideForward = transform.InverseTransformVector(transform.forward * 0.15f).magnitude;

            BoxCollider bc = transform.GetComponent<BoxCollider>();
            if (bc == null)
            {
                bc = transform.gameObject.AddComponent<BoxCollider>();
                // A new collider is made solid, while an existing one keeps its own settings.
                bc.isTrigger = false;
            }

            Vector3 size, center;
            if (!tight)
            {
                size = new Vector3(rect.width + extraOneSide, rect.height + extraOneSide, extraOneSideForward + extraOneSide);
                center = new Vector3(rect.center.x, rect.center.y, 0);
            }
            else
            {
                // Tight mode uses fixed local margins. The height grows by 140 and the centre
                // rises by 70, so all the extra room lies above the rect.
                const float EXTRA_MARGINS_TOP = 140, EXTRA_MARGINS_SIDES = 350;
                size = new Vector3(rect.width, rect.height + EXTRA_MARGINS_TOP,
                    EXTRA_MARGINS_SIDES);
                center = new Vector3(rect.center.x, rect.center.y + EXTRA_MARGINS_TOP / 2, 0);
            }
            bc.size = size;
            bc.center = center;
        }

        void OnRectTransformDimensionsChange()
        {
            AddOrUpdateCollider(transform, tight);
            if (fixVerticalSize != null)
            {
                float height = (transform as RectTransform).rect.height;
                // For example, a height of 200 with factor 0.5 and add 10 gives 110.
                height *= multiplyFactor;
                height += addFactor;
                fixVerticalSize.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            }
        }
    }
}
