/*
 * Wraps a Unity Slider with a marker at a default value, label colours that follow the slider's
 * interactable state, and a hover bubble whose text comes from getShortText. Start hides the
 * bubble, lays out the subcomponents, then subscribes to the slider so that each change is
 * re-raised on this component's own onValueChanged. While the bubble is showing, each change also
 * refreshes its text. Pointer enter shows the bubble, and pointer exit hides it. Because of
 * ExecuteInEditMode and OnDrawGizmos, the layout also refreshes in the editor.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace VRSketch4.Dialog
{
    [ExecuteInEditMode]
    public class SliderWithText : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {

        public float defaultValue;
        public Slider slider;
        public Image fillImage;
        public Text labelText, plusText, minusText;
        public Color textColor, disabledColor;
        public RectTransform defaultRtr;
        public GameObject bulleGameObject;
        public Text bulleText;
        /// <summary>
        /// When this is null, or the slider is not interactable, the bubble is never shown.
        /// </summary>
        public Func<string> getShortText { get; set; }

        public float value { get { return slider.value; } set { slider.value = value; } }
        /// <summary>
        /// Listeners here receive values only after Start has hooked OnValueChanged to the inner
        /// slider.
        /// </summary>
        public Slider.SliderEvent onValueChanged { get; } = new Slider.SliderEvent();

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor; both colours are
        /// the same dark grey, and the disabled one is at 60% alpha.
        /// </summary>
        void Reset()
        {
            textColor = new Color(50f / 255, 50f / 255, 50f / 255);
            disabledColor = new Color(50f / 255, 50f / 255, 50f / 255, 0.6f);
        }

        void OnDrawGizmos()
        {
            UpdateSubcomponents();
        }

        public void UpdateSubcomponents()
        {
            // Maps defaultValue to a 0..1 fraction of the slider range, for example min 0, max 10,
            // default 2.5 gives 0.25. An empty or inverted range puts the marker in the middle at
            // 0.5.
            float defApos = slider.maxValue > slider.minValue
                ? (defaultValue - slider.minValue) / (slider.maxValue - slider.minValue)
                : 0.5f;
            // Equal x anchors with y from 0 to 1 pin the marker at that fraction and stretch it to
            // the full height.
            defaultRtr.anchorMin = new Vector2(defApos, 0);
            defaultRtr.anchorMax = new Vector2(defApos, 1);

            bool enabled = slider.interactable;

            Color targetTextColor = enabled ? textColor : disabledColor;
            if (labelText != null)
                labelText.color = targetTextColor;
            if (plusText != null)
                plusText.color = targetTextColor;
            if (minusText != null)
                minusText.color = targetTextColor;

            // The fill is hidden entirely, not recoloured, when the slider is disabled.
            fillImage.enabled = enabled;
        }

        void Start()
        {
            bulleGameObject.SetActive(false);

            UpdateSubcomponents();
            slider.onValueChanged.AddListener(OnValueChanged);
        }

        void OnValueChanged(float value)
        {
            onValueChanged.Invoke(value);
            // The bubble text is refreshed only while the bubble is visible, so changes made
            // without hovering do not show it.
            if (bulleGameObject.activeSelf)
                UpdateShortText();
        }

        void ResetShortText()
        {
            bulleGameObject.SetActive(false);
        }

        void UpdateShortText()
        {
            if (slider.interactable && getShortText != null)
            {
                bulleText.text = getShortText();
                bulleGameObject.SetActive(true);
            }
            else
            {
                ResetShortText();
            }
        }

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
        {
            UpdateShortText();
        }

        void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
        {
            ResetShortText();
        }

    }
}
