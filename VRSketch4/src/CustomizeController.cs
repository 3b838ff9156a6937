using BaroqueUI;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// Customizes the controllers: each gets a highlight on its touchpad telling what the
    /// touchpad does now (ToolBase.IsCurrentlyTracking): the menu icon, the menu icon with
    /// left/right arrows, "cancel", nothing, or a colour (the note tool's current colour), and a
    /// faded look while the controllers' update is suspended. The highlight is
    /// changed only when that state changes; ResetTouchpadHighlights makes the next frame set it
    /// again. A renderer: it switches objects and materials.
    /// </summary>
    public class CustomizeController : MonoBehaviour
    {
        /// <summary>Values below COLOR_FLAG are states; a value with COLOR_FLAG set is a colour
        /// in its low 24 bits (red in bits 0-7, green 8-15, blue 16-23).</summary>
        public enum ETouchpadHighlight
        {
            Plain = 0,
            MenuIcon = 1,
            MenuIconLeftRight = 2,
            Cancel = 3,
            AlmostHiddenController = 4,
        }

        const int COLOR_FLAG = 1 << 24;

        public GameObject touchpadHighlightPrefab;      // a child of the controller, on its touchpad
        public Material menuIconMaterial, menuIconLeftRightMaterial, cancelMaterial, almostHiddenMaterial, colorMaterial;

        class Custom
        {
            internal GameObject highlight;
            internal MeshRenderer renderer;
            internal bool applied;
            internal ETouchpadHighlight current;
        }

        Custom[] customs;
        MaterialCache color_cache;
        bool customizing;

        /// <summary>Puts the touchpad highlight on the controllers (again if they were replaced).</summary>
        public void StartCustomizing()
        {
            customizing = true;
            foreach (var ctrl in Baroque.GetControllers())
                Customize(ctrl);
            ResetTouchpadHighlights();
        }

        public void ResetTouchpadHighlights()
        {
            if (customs == null)
                return;
            foreach (var c in customs)
                if (c != null)
                    c.applied = false;
        }

        Custom Customize(Controller ctrl)
        {
            var c = ctrl.GetAdditionalData(ref customs);
            if (c.highlight == null)
            {
                c.highlight = Instantiate(touchpadHighlightPrefab, ctrl.transform, false);
                c.renderer = c.highlight.GetComponentInChildren<MeshRenderer>();
                c.applied = false;
            }
            return c;
        }

        void Update()
        {
            if (!customizing)
                return;
            foreach (var ctrl in Baroque.GetControllers())
            {
                var c = Customize(ctrl);
                var state = ToolBase.IsCurrentlyTracking(ctrl);
                if (c.applied && state == c.current)
                    continue;
                c.current = state;
                c.applied = true;
                Apply(c, state);
            }
        }

        void Apply(Custom c, ETouchpadHighlight state)
        {
            Material mat;
            int value = (int)state;
            if ((value & COLOR_FLAG) != 0)
            {
                if (color_cache == null)
                    color_cache = new MaterialCache(colorMaterial);
                mat = color_cache.Get(new Color32((byte)value, (byte)(value >> 8), (byte)(value >> 16), 255));
            }
            else
            {
                switch (state)
                {
                    case ETouchpadHighlight.MenuIcon: mat = menuIconMaterial; break;
                    case ETouchpadHighlight.MenuIconLeftRight: mat = menuIconLeftRightMaterial; break;
                    case ETouchpadHighlight.Cancel: mat = cancelMaterial; break;
                    case ETouchpadHighlight.AlmostHiddenController: mat = almostHiddenMaterial; break;
                    default: mat = null; break;
                }
            }
            c.highlight.SetActive(mat != null);
            if (mat != null)
                c.renderer.sharedMaterial = mat;
        }
    }
}
