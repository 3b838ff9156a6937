// Stand-in for the Unity engine (UnityEngine.UI layout: ILayout* interfaces, LayoutUtility, LayoutRebuilder): run at once, not at canvas update.
using System;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }

    public static class LayoutUtility
    {
        public static float GetPreferredSize(RectTransform rect, int axis) { return axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect); }

        public static float GetPreferredWidth(RectTransform rect)
        {
            return Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0), GetLayoutProperty(rect, e => e.preferredWidth, 0));
        }

        public static float GetPreferredHeight(RectTransform rect)
        {
            return Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0), GetLayoutProperty(rect, e => e.preferredHeight, 0));
        }

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
        {
            return GetLayoutProperty(rect, property, defaultValue, out _);
        }

        // Among the enabled ILayoutElements, the highest priority wins, then the largest value; negative values are ignored.
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
        {
            source = null;
            if (rect == null)
                return 0;
            float result = defaultValue;
            int maxPriority = int.MinValue;
            foreach (var c in rect.GetComponents<Component>())
            {
                var e = c as ILayoutElement;
                var b = c as Behaviour;
                if (e == null || (b != null && !b.isActiveAndEnabled))
                    continue;
                int priority = e.layoutPriority;
                if (priority < maxPriority)
                    continue;
                float value = property(e);
                if (value < 0)
                    continue;
                if (priority > maxPriority)
                {
                    result = value;
                    maxPriority = priority;
                    source = e;
                }
                else if (value > result)
                {
                    result = value;
                    source = e;
                }
            }
            return result;
        }
    }

    public static class LayoutRebuilder
    {
        static bool s_Rebuilding;

        // Runs the layout controllers of this object now (Unity defers this to the canvas update).
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect != null)
                Rebuild(rect, false);
        }

        /// <summary>
        /// Only the components of this object run here. Unity walks up to the topmost parent
        /// ILayoutGroup and rebuilds that whole subtree.
        /// </summary>
        static void Rebuild(RectTransform rect, bool children)
        {
            if (s_Rebuilding || !rect.gameObject.activeInHierarchy)
                return;
            s_Rebuilding = true;
            try
            {
                Pass(rect, children, c => (c as ILayoutElement)?.CalculateLayoutInputHorizontal());
                // Components run in component order here. Unity's control pass runs
                // ILayoutSelfController components before the other controllers.
                Pass(rect, children, c => (c as ILayoutController)?.SetLayoutHorizontal());
                Pass(rect, children, c => (c as ILayoutElement)?.CalculateLayoutInputVertical());
                Pass(rect, children, c => (c as ILayoutController)?.SetLayoutVertical());
            }
            finally
            {
                s_Rebuilding = false;
            }
        }

        static void Pass(Transform t, bool children, Action<Component> action)
        {
            if (!t.gameObject.activeInHierarchy)
                return;
            foreach (var c in t.GetComponents<Component>())
            {
                var b = c as Behaviour;
                if (b == null || b.isActiveAndEnabled)
                    action(c);
            }
            if (children)
                for (int i = 0; i < t.childCount; i++)
                    Pass(t.GetChild(i), true, action);
        }
    }
}
