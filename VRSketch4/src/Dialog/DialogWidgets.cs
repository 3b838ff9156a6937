using System;
using BaroqueUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// A plain area of a dialog (a row, a knob...) that reports the pointer entering, leaving and
    /// pressing it to the actions set on it.
    /// </summary>
    public class GraphicWithClick : MaskableGraphic, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler
    {
        public Action onPointerEnter, onPointerExit, onPointerDown;

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
        {
            if (PopupDialog.AcceptsInput(this))
                onPointerEnter?.Invoke();
        }

        void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
        {
            onPointerExit?.Invoke();
        }

        void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
        {
            if (PopupDialog.AcceptsInput(this))
                onPointerDown?.Invoke();
        }
    }


    /// <summary>
    /// A scrollbar that also tells when the pointer is released on it.
    /// </summary>
    public class ScrollbarWithClick : Scrollbar
    {
        public event Action onPointerUp;

        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);
            if (IsInteractable())
                onPointerUp?.Invoke();
        }
    }


    /// <summary>
    /// An input field that also tells when it is clicked.
    /// </summary>
    public class InputFieldWithClick : InputField
    {
        public Action onClick;

        public override void OnPointerClick(PointerEventData eventData)
        {
            base.OnPointerClick(eventData);
            if (IsInteractable())
                onClick?.Invoke();
        }
    }


    /// <summary>
    /// The tooltip of a dialog element: while the pointer is on it, the hint shows under it, in a
    /// "Hint" text of its dialog's canvas (made on first use).
    /// </summary>
    public class HintInPopupDialog : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string hint;
        Text shown;

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
        {
            var canvas = GetComponentInParent<PopupDialogCanvas>();
            if (canvas == null || string.IsNullOrEmpty(hint))
                return;
            var tr = canvas.transform.Find("Hint");
            if (tr == null)
            {
                var go = new GameObject("Hint", typeof(RectTransform));
                tr = go.transform;
                tr.SetParent(canvas.transform, false);
                var text = go.AddComponent<Text>();
                ((RectTransform)tr).sizeDelta = new Vector2(400f, 120f);
                text.alignment = TextAnchor.UpperCenter;
            }
            shown = tr.GetComponent<Text>();
            shown.text = hint;
            tr.position = transform.position;
            tr.localPosition += new Vector3(0f, -70f, -1f);
            tr.SetAsLastSibling();
            tr.gameObject.SetActive(true);
        }

        void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
        {
            Hide();
        }

        void OnDisable()
        {
            Hide();
        }

        void Hide()
        {
            if (shown && shown.text == hint)
                shown.gameObject.SetActive(false);
            shown = null;
        }
    }
}
