using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// On the viewport (the mask) of a vertical scroll view: a list whose items are built only
    /// while they show in it. Each item is a band [top, bottom] of the content, measured downwards
    /// from the content's origin (its top edge); the content is made tall enough for all bands.
    /// </summary>
    public class MaskVerticalLazyList : MonoBehaviour
    {
        public delegate GameObject Builder(RectTransform parent, float item_top, float item_bottom);

        class Item
        {
            public float top, bottom;
            public Builder builder;
            public GameObject go;
        }

        readonly List<Item> items = new List<Item>();

        RectTransform Viewport => (RectTransform)transform;
        RectTransform Content => GetComponentInParent<ScrollRect>().content;

        public void ClearItemsList()
        {
            foreach (var item in items)
                if (item.go)
                    item.go.DestroyGameObject();
            items.Clear();
        }

        /// <summary>
        /// Returns the item's index. The item is built later, when it shows.
        /// </summary>
        public int AddItem(float top, float bottom, Builder builder)
        {
            items.Add(new Item { top = top, bottom = bottom, builder = builder });
            return items.Count - 1;
        }

        public void RebuildItem(int index)
        {
            if (index < 0 || index >= items.Count)
                return;
            var item = items[index];
            if (item.go)
                item.go.DestroyGameObject();
            item.go = null;
            Realize();
        }

        public bool TryGetGameObject(int index, out GameObject go)
        {
            go = index >= 0 && index < items.Count && items[index].go ? items[index].go : null;
            return go != null;
        }

        public IEnumerable<(int, GameObject)> EnumCurrentlyRealizedGameObjects()
        {
            for (int i = 0; i < items.Count; i++)
                if (items[i].go)
                    yield return (i, items[i].go);
        }

        /// <summary>
        /// Scrolls the least needed for the item to show whole (its top first, if it can't).
        /// </summary>
        public void ScrollToBringItemIntoView(int index)
        {
            if (index < 0 || index >= items.Count)
                return;
            FitContentHeight();
            var item = items[index];
            var content = Content;
            Rect view = Viewport.rect;
            float origin = ContentOrigin(content);
            float shift = 0f;
            if (origin - item.bottom < view.yMin)
                shift = view.yMin - (origin - item.bottom);
            if (origin - item.top + shift > view.yMax)
                shift = view.yMax - (origin - item.top);
            if (shift != 0f)
            {
                content.localPosition += new Vector3(0f, shift, 0f);
                var scroll = GetComponentInParent<ScrollRect>();
                if (scroll.verticalScrollbar != null)
                    scroll.verticalScrollbar.SetValueWithoutNotify(scroll.verticalNormalizedPosition);
            }
            Realize();
        }

        /// <summary>
        /// Where the content's origin is, along y, in the viewport.
        /// </summary>
        float ContentOrigin(RectTransform content)
        {
            return Viewport.InverseTransformPoint(content.position).y;
        }

        void FitContentHeight()
        {
            float height = 0f;
            foreach (var item in items)
                height = Mathf.Max(height, item.bottom);
            var content = Content;
            if (Mathf.Abs(content.rect.height - height) > 0.001f)
                content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        /// <summary>
        /// Builds the items that show and removes those that don't any more.
        /// </summary>
        void Realize()
        {
            var content = Content;
            Rect view = Viewport.rect;
            float origin = ContentOrigin(content);
            // Building an item may add or rebuild items, so no foreach here.
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                bool shows = origin - item.bottom < view.yMax && origin - item.top > view.yMin;
                if (shows && !item.go)
                    item.go = item.builder(content, item.top, item.bottom);
                else if (!shows && item.go)
                {
                    item.go.DestroyGameObject();
                    item.go = null;
                }
            }
        }

        void LateUpdate()
        {
            FitContentHeight();
            Realize();
        }
    }
}
