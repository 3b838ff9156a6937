/*
 * Holds inspector references to a scrollbar and its value text.
 */
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4.Dialog
{
    public class TextScaleDialog : MonoBehaviour
    {
        public ScrollbarWithClick scrollBar;
        public Text valueText;
    }
}
