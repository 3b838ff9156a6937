/*
 * Shows a text panel with an optional scroll-wheel callback, chosen by prioritised Usage slots.
 * The highest active slot decides what is displayed. The first SetText calls _Activate, which puts
 * a copy of extraControllerPart on each controller, shows this object and registers
 * TrackTouchpadPosition as a per-frame event. Every frame, touchpad slides and joystick tilt are
 * turned into a scroll_y amount and passed to the active slot's callback. Deactivate clears a slot
 * and falls back to the next lower active slot, or calls _Deactivate once none remain.
 */
using System;
using UnityEngine;
using BaroqueUI;


namespace VRSketch4 {
    public class TextOnController : MonoBehaviour {
        //
        // This script is normally hidden and never activated.  There are four "usages".  You need
        // to call TextOnController.SetText() that indicates it, and at the end you need to
        // call TextOnController.Deactivate().
        //
        // This script can manage one extra instance of a GameObject that is attached
        // to each controller.  It does it in general, in a unique time: any kind of text shows
        // them all.  It is normally hidden and must be enabled explicitly.
        //
        // You may set a scroll wheel function.  It is called while this script is active
        // or alternatively from TrackDefaultTouchpadPositionFor() as a fallback if no script is active.
        // If the fallback method is called and when no scroll wheel is registered, then a basic
        // default method is called.
        //

        public GameObject extraControllerPart;

        ExtraInstance[] instances;      // each of them could be null; re-created for every activation call

        Timed.Time temporary_end;       // used by the Temporary usage to delay fading out of text
        WheelPositionY[] wheel_position_y;   // record of the wheel position
        /// <summary>
        /// Per-controller frame stamp written by SetVerticalOnly.
        /// </summary>
        ExtraStatus[] extra_statuses;

        void Start() {
            // The object stays hidden until SetText triggers _Activate.
            gameObject.SetActive(false);
        }

        void _Activate() {
            //
            // re-create 'instances' every time
            //

            instances = new ExtraInstance[0];

            foreach (var ctrl in Baroque.GetControllers()) {

                GameObject go = null;
                // Models not listed keep this no-op, so the copy keeps the prefab's own local
                // transform.
                Action ctrl_dependant_init = ()=>{};

                switch (ctrl.controllerModel) {
                
                case Controller.Model.OculusTouch:
                case Controller.Model.Other:   // Vive, Chaperon
                    // The lambda captures go, which is only assigned after Instantiate below. For
                    // that reason it is invoked after instantiation, not here.
                    ctrl_dependant_init = () => {
                        // Left/right signs differ per model: here index 0 gets -1, while for
                        // PicoNeo3 index 1 does.
                        float left_right_sign = (ctrl.index == 0) ? -1 : 1;
                        Vector3 local_position = new Vector3(
                            0.0439f * left_right_sign, 0.0084f, -0.02f);
                        go.transform.localPosition = local_position;
                    };
                    break;

                case Controller.Model.PicoNeo3:
                    ctrl_dependant_init = () => {
                        float left_right_sign = (ctrl.index == 1) ? -1 : 1;
                        go.transform.localPosition = new Vector3(
                            0.0312f * left_right_sign, 0.0257f, 0.0144f);
                        go.transform.localRotation = Quaternion.Euler(
                            -93.258f, left_right_sign * 4.33f, -90);
                    };
                    break;
                }

                // With worldPositionStays false, the prefab's local transform is taken relative to
                // the controller.
                go = Instantiate(extraControllerPart, ctrl.transform, false);
                ctrl_dependant_init.Invoke();
                ctrl.GetAdditionalData<ExtraInstance>(ref instances).go = go;
            }

            gameObject.SetActive(true);

            var ts = SceneLoader.Get<ToolSelectionUI>();
            ts.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.TEXTONCTRL, TrackTouchpadPosition);
        }

        void _Deactivate() {
            //
            // stop doing things at end of frames
            //
            foreach (var ei in instances) if (ei != null && ei.go != null) ei.go.DestroyGameObject();
            instances = null;

            // Unity's bool conversion on a destroyed component is false, so this skips SetActive
            // during teardown.
            if (this)
                gameObject.SetActive(false);

            foreach (var ctrl in Baroque.GetControllers()) 
                ctrl.SetScrollWheel(false);
            scroll_wheels_active = false;

            var ts = SceneLoader.Get<ToolSelectionUI>();
            ts.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.TEXTONCTRL, null);
        }

        /// <summary>
        /// scroll_y is passed by ref so the callback can consume part of the accumulated amount.
        /// from_joystick carries the touchpad y only when the pad is not touched, and is 0
        /// otherwise.
        /// </summary>
        public delegate void ScrollWheelMoved(Controller controller, ref float scroll_y, float from_joystick);
        /// <summary>
        /// This is true only while the displayed usage has a callback, and it is what
        /// TrackDefaultTouchpadPositionFor checks.
        /// </summary>
        public static bool scroll_wheels_active { get; private set; }

        /// <summary>
        /// Index order is priority: a higher Usage value overrides lower ones, and _Count sizes the
        /// array.
        /// </summary>
        WheelUsage[] wheel_usages = new WheelUsage[(int)Usage._Count];
        /// <summary>
        /// A value of -1 means no usage is active.
        /// </summary>
        int active_usage = -1;

        public enum Usage { Tool, ToolOverride, Scale, Temporary, _Count };

        struct WheelUsage {
            internal bool active;
            internal string text;
            internal ScrollWheelMoved moved;
        }

        class ExtraInstance {
            internal GameObject go;
            internal bool with_text;

            internal void UpdateActive(Controller ctrl) {
                if (go != null)
                    go.SetActive(ctrl.isTrackingWithSomeConfidence && with_text);
            }
        }

        class WheelPositionY {
            internal float? prev_touchpad_y;
            internal float scroll_y;
        }

        class ExtraStatus {
            internal uint vertical_only;

            /// <summary>
            /// Unchecked uint subtraction makes a stamp up to two frames old count. For example,
            /// frame 100 with stamp 98 gives 2, which is true. A stamp newer than the current frame
            /// wraps to a huge value, which is false.
            /// </summary>
            internal bool IsVerticalOnly => unchecked((uint)(Time.frameCount - vertical_only) <= 2);
        }

        bool SendMovedEvent(
            Controller controller, WheelPositionY wp, ScrollWheelMoved moved_override) {
            ScrollWheelMoved moved;
            // An override from the fallback path takes precedence. Otherwise the active usage's
            // callback is used. Returning false tells the caller nothing consumed the scroll, so
            // scroll_y is zeroed.
            if (moved_override != null)
                moved = moved_override;
            else {
                if (active_usage < 0)
                    return false;
                moved = wheel_usages[active_usage].moved;
                if (moved == null)
                    return false;
            }
            float x =
                !controller.touchpadTouched ? controller.touchpadPosition.y :
                0;
            moved(controller, ref wp.scroll_y, x);
            return true;
        }

        void TrackTouchpadPosition(Controller[] active_controllers) {
            foreach (var ctrl in Baroque.GetControllers()) {
                var ei = ctrl.GetAdditionalData<ExtraInstance>(ref instances);
                ei.UpdateActive(ctrl);

                // Visibility is refreshed for every controller each frame, not only the
                // controllers passed in.
                TrackTouchpadPositionFor(ctrl);
            }
        }

        public void TrackDefaultTouchpadPositionFor(Controller controller, ScrollWheelMoved moved) {
            // The fallback runs only when the displayed usage registers no scroll wheel.
            if (!scroll_wheels_active)
                TrackTouchpadPositionFor(controller, moved);
        }

        void TrackTouchpadPositionFor(Controller controller, ScrollWheelMoved moved_override = null) {

            bool is_stopping = true;

            var wp = controller.GetAdditionalData<WheelPositionY>(ref wheel_position_y);

            //
            // touchpad position tracking: this part is for touchpad sliding inside the touchpad
            // without pressing it.  There is another part for when joystick mode is assigned
            // to the touchpad.
            //
            if (!(controller.isReady && controller.touchpadTouched) || controller.touchpadPressed) {
                // Pressing or lifting breaks the slide, so the next touch records a new baseline
                // rather than a jump.
                wp.prev_touchpad_y = null;
            }
            else {
                float y = controller.touchpadPosition.y;

                var extra = controller.GetAdditionalData<ExtraStatus>(ref extra_statuses);
                // Unless vertical-only was requested recently, x is added so that sideways slides
                // also scroll.
                if (!extra.IsVerticalOnly)
                    y += controller.touchpadPosition.x;

                var prev = wp.prev_touchpad_y;
                wp.prev_touchpad_y = y;

                // The first touched frame only stores the baseline. Later frames add the change: a
                // previous value of 0.1 and y 0.3 with x 0.1 gives a sum of 0.4, which adds 0.3 to
                // scroll_y.
                if (prev != null) {
                    wp.scroll_y += (y - prev.Value);
                    if (SendMovedEvent(controller, wp, moved_override))
                        is_stopping = false;
                }
            }
            //
            // touchpad-via-joystick part
            //
            Vector2 touch_pos = controller.touchpadPosition;
            // The joystick part runs only when the pad is untouched and the stick is off-centre,
            // with squared length at least 1e-6.
            if (!(controller.isReady && !controller.touchpadTouched) 
                || touch_pos.sqrMagnitude < 1e-6) {
            }
            else {
                float y = touch_pos.y;
                
                var extra = controller.GetAdditionalData<ExtraStatus>(ref extra_statuses);
                if (!extra.IsVerticalOnly)
                    y += touch_pos.x;

                // Full tilt scrolls 2.4 units per second. For example, y 1 at a deltaTime of 0.02
                // adds 0.048 per frame.
                wp.scroll_y += y * Time.deltaTime * 2.4f;
                if (SendMovedEvent(controller, wp, moved_override))
                    is_stopping = false;
            }

            // When no callback received input this frame, accumulated scroll is dropped so it does
            // not carry over.
            if (is_stopping)            // consider the speed to have stopped
                wp.scroll_y = 0;
        }

        public void SetVerticalOnly(Controller ctrl) {
            var extra = ctrl.GetAdditionalData<ExtraStatus>(ref extra_statuses);
            // The stamp stays in effect for only two further frames, so it must be renewed each
            // frame to keep vertical-only mode.
            extra.vertical_only = unchecked((uint)Time.frameCount);
        }

        public void SetText(Usage usage, string rich_text, ScrollWheelMoved moved=null, float temporary_delay = 5f) {
            //
            // if rich_text == null, no text is shown, but 'moved' is still recorded
            // also update with_text in the 'instances'
            //

            if (instances == null)
                _Activate();

            // A higher-priority usage takes over the display. The per-controller scroll records
            // are discarded so the old accumulation does not leak into it.
            if ((int)usage > active_usage) {
                active_usage = (int)usage;
                wheel_position_y = null;
            }

            wheel_usages[(int)usage].active = true;
            wheel_usages[(int)usage].text = rich_text;
            wheel_usages[(int)usage].moved = moved;

            // A lower-priority usage is only stored. It is displayed later, when Deactivate falls
            // back to it.
            if ((int)usage == active_usage) {

                if (rich_text != null) {
                    var text = GetComponentInChildren<UnityEngine.UI.Text>();
                    // A leading "<left!>" or "<right!>" tag is stripped and picks the alignment;
                    // otherwise the text is centred.
                    if (rich_text.StartsWith("<left!>")) {
                        text.text = rich_text.Substring("<left!>".Length);
                        text.alignment = TextAnchor.MiddleLeft;
                    }
                    else if (rich_text.StartsWith("<right!>")) {
                        text.text = rich_text.Substring("<right!>".Length);
                        text.alignment = TextAnchor.MiddleRight;
                    }
                    else {
                        text.text = rich_text;
                        text.alignment = TextAnchor.MiddleCenter;
                    }
                    GetComponent<BaroqueUI.Dialog>().ScheduleRendering();
                }

                foreach (var ctrl in Baroque.GetControllers()) {
                    var e = ctrl.GetAdditionalData<ExtraInstance>(ref instances);
                    e.with_text = rich_text != null;
                    e.UpdateActive(ctrl);
                }
                // Each controller's scroll-wheel mode follows whether a callback was given.
                foreach (var ctrl in Baroque.GetControllers())
                    ctrl.SetScrollWheel(moved != null);

                scroll_wheels_active = (moved != null);
            }

            if (usage == Usage.Temporary) {
                // Calling again extends temporary_end. The earlier Invoke then sees the time as
                // too early and reschedules. For example, delay 5 at time 0 gives end 4.75; a
                // second call at time 3 moves the end to 7.75.
                temporary_end = Timed.time + 0.95f * temporary_delay;
                Invoke("TemporaryEnd", temporary_delay);
            }
            else {
                // Any other usage set while Temporary is on top cancels the temporary text.
                if (active_usage == (int)Usage.Temporary)
                    Deactivate(Usage.Temporary);
            }
        }

        void TemporaryEnd() {
            if (Timed.time >= temporary_end)
                Deactivate(Usage.Temporary);
            else {
                // With end 7.75 checked at time 5, the check is retried 3.75 seconds later.
                Invoke("TemporaryEnd", temporary_end - Timed.time + 1);
            }
        }

        public void Deactivate(Usage usage) {
            // This does nothing if nothing has been shown since the last _Deactivate.
            if (instances == null)
                return;

            wheel_usages[(int)usage].active = false;
            wheel_usages[(int)usage].text = null;
            wheel_usages[(int)usage].moved = null;

            // Walk down to the highest usage that is still active, resetting scroll records at
            // each step.
            while (active_usage >= 0 && !wheel_usages[active_usage].active) {
                --active_usage;
                wheel_position_y = null;
            }
            if (active_usage < 0)
                _Deactivate();
            else
                SetText((Usage)active_usage, wheel_usages[active_usage].text, wheel_usages[active_usage].moved);
        }

        public bool ScrollWheelEnabled() {
            // This scans every slot, including stored lower-priority ones, since only deactivation
            // clears a callback.
            foreach (var usg in wheel_usages)
                if (usg.moved != null)
                    return true;
            return false;
        }
    }
}
