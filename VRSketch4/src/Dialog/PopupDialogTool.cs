using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// The tool of a controller working in a popup dialog: while its trigger is held on an open
    /// dialog, the dialog has it and no other tool acts (nor do the dialogs turn see-through). It
    /// also scrolls a dialog's list from afar: a controller whose ray stays on a scroll view is
    /// tracked, and its joystick or touchpad scrolls that list.
    /// </summary>
    public class PopupDialogTool : ToolBase
    {
        class Tracker
        {
            public Controller ctrl;
            public ScrollRect scroll;
            public int frame;
        }

        static readonly List<Tracker> trackers = new List<Tracker>();
        /// <summary>
        /// Viewport heights scrolled per second with the joystick fully up or down.
        /// </summary>
        const float SCROLL_SPEED = 1.5f;

        protected override bool HandleHover(Controller controller)
        {
            if (!controller.triggerPressed)
                return false;
            foreach (var dialog in PopupDialogsContainer.OpenDialogs())
                foreach (var canvas in dialog.GetComponentsInChildren<PopupDialogCanvas>())
                    if (LocalTool.CtrlIsOver(controller, canvas))
                        return true;
            return false;
        }

        /// <summary>
        /// Called every frame while the ray of 'ctrl' is on 'scroll_go' in 'canvas'. Tracking starts
        /// on the first such frame and ends when a frame is missed.
        /// </summary>
        public static void HandleScrollingFromAfar(Controller ctrl, PopupDialogCanvas canvas, GameObject scroll_go)
        {
            var scroll = scroll_go.GetComponentInParent<ScrollRect>();
            if (scroll == null || scroll.content == null || scroll.GetComponentInParent<PopupDialogCanvas>() != canvas)
                return;
            var tracker = trackers.Find(t => t.ctrl == ctrl);
            int frame = Time.frameCount;
            if (tracker == null || tracker.scroll != scroll || tracker.frame < frame - 1)
            {
                trackers.RemoveAll(t => t.ctrl == ctrl);
                trackers.Add(new Tracker { ctrl = ctrl, scroll = scroll, frame = frame });
                return;
            }
            if (tracker.frame == frame)
                return;
            tracker.frame = frame;

            var view = scroll.viewport != null ? scroll.viewport : (RectTransform)scroll.transform;
            float view_h = view.rect.height, content_h = scroll.content.rect.height;
            float y = ctrl.touchpadPosition.y;
            if (content_h <= view_h || Mathf.Abs(y) < 0.2f)
                return;
            float step = y * SCROLL_SPEED * view_h / (content_h - view_h) * Time.unscaledDeltaTime;
            scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + step);
        }

        /// <summary>
        /// Ends every tracking, e.g. before a dialog hands the controller to a tool.
        /// </summary>
        public static void StopAllTrackers()
        {
            foreach (var t in trackers)
                if (t.scroll)
                    t.scroll.StopMovement();
            trackers.Clear();
        }
    }
}
