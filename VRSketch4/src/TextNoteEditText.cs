/*
 * Layout self-controller that sizes its RectTransform on each axis to the content's preferred
 * size, at least minimumSize, plus margins. ChangeText replaces empty text with a single space.
 */
using UnityEngine;
using UnityEngine.UI;


namespace VRSketch4
{
    public class TextNoteEditText : MonoBehaviour, ILayoutSelfController
    {
        public Vector2 minimumSize;
        public Vector2 margins;

        public void ChangeText(string text)
        {
            // A null or empty text is replaced by a space, so the Text component never holds an
            // empty string.
            if (string.IsNullOrEmpty(text))
                text = " ";
            GetComponent<Text>().text = text;
        }

        void HandleSelfFittingAlongAxis(int axis)
        {
            var rt = (RectTransform)transform;
            var newsize = rt.sizeDelta;

            // For example, a preferred width of 120, a minimum of 200 and a margin of 20 give a
            // width of 220; the other axis keeps its current size.
            newsize[axis] = margins[axis] + Mathf.Max(LayoutUtility.GetPreferredSize(rt, axis), minimumSize[axis]);

            rt.sizeDelta = newsize;
        }

        void ILayoutController.SetLayoutHorizontal()
        {
            HandleSelfFittingAlongAxis(0);
        }
        void ILayoutController.SetLayoutVertical()
        {
            HandleSelfFittingAlongAxis(1);
        }
    }
}
