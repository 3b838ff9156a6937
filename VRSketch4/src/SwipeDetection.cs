/*
 * Turns touchpad and joystick input into discrete left/right swipe events of -1, 0 or +1, one per
 * controller call. Each controller gets its own RecordTouchpadPosition, kept in the static
 * record_touchpad_positions array and fetched through GetAdditionalData. A finger slide is
 * measured from a horizontal origin that vertical movement drags along. A joystick tilt fires once
 * and must fall back before it can fire again.
 */
using BaroqueUI;
using UnityEngine;

namespace VRSketch4 {

    public static class SwipeDetection {
        static RecordTouchpadPosition[] record_touchpad_positions;

        public static int TrackController(Controller ctrl, float touchpad_size_before_activation = 0.5f) {
            var rtp = ctrl.GetAdditionalData<RecordTouchpadPosition>(ref record_touchpad_positions);

            // A touchpad swipe wins; the joystick result is used only when the touchpad reports 0.
            int out1 = rtp.TrackControllerTouchpad(ctrl, touchpad_size_before_activation);
            int out2 = rtp.TrackControllerJoystick(ctrl);
            return out1 == 0 ? out2 : out1;
        }

        public static void DeactivateOverlays() {
            // Dropping the array discards every controller's record, so the next call starts
            // tracking from scratch.
            record_touchpad_positions = null;
        }

        class RecordTouchpadPosition {
            Vector2? prev_pos;
            float x_org, turning_triggered;

            internal int TrackControllerTouchpad(Controller ctrl, float touchpad_size_before_activation) {
                int swipe_dir = 0;
                if (!ctrl.touchpadTouched) {
                    // Lifting the finger forgets the last sample, so the next touch sets a new
                    // origin instead of measuring a jump.
                    prev_pos = null;
                }
                else {
                    Vector2 pos = ctrl.touchpadPosition;
                    if (prev_pos != null) {
                        Vector2 delta_pos = pos - prev_pos.Value;

                        // This is positive when the step is mostly vertical. In that case the
                        // origin is pulled toward the finger, which cancels horizontal travel made
                        // while scrolling up or down. For example, delta (0.1, 0.05) gives 0.2 -
                        // 0.1 = 0.1.
                        float x_extra = 4 * Mathf.Abs(delta_pos.y) - Mathf.Abs(delta_pos.x);
                        if (x_extra > 0) {
                            if (x_org < pos.x) {
                                x_org += x_extra;
                                if (x_org > pos.x)
                                    x_org = pos.x;
                            }
                            else {
                                x_org -= x_extra;
                                if (x_org < pos.x)
                                    x_org = pos.x;
                            }
                        }
                        // With the default 0.5 threshold, origin -0.3 and finger at 0.25 differ by
                        // 0.55, which gives +1.
                        if (Mathf.Abs(x_org - pos.x) > touchpad_size_before_activation) {
                            swipe_dir = pos.x > x_org ? 1 : -1;
                            // Clearing the records here means the next sample rebuilds the origin,
                            // so one slide yields a single swipe.
                            record_touchpad_positions = null;
                        }
                    }
                    else
                        x_org = pos.x;
                    prev_pos = pos;
                }
                return swipe_dir;
            }
            internal int TrackControllerJoystick(Controller ctrl) {
                // Joystick mode is read only while the pad is not touched, because then the
                // position comes from the stick.
                if (ctrl.touchpadTouched)
                    return 0;

                Vector2 x = ctrl.touchpadPosition;
                if (turning_triggered != 0) {
                    // This is hysteresis. The stick must fall below 0.35 in the triggered
                    // direction before a tilt beyond 0.81 can fire again.
                    if (turning_triggered * x.x < 0.35f)
                        turning_triggered = 0;
                }
                else {
                    if (Mathf.Abs(x.x) > 0.81f) {
                        int dir = x.x > 0 ? 1 : -1;
                        turning_triggered = dir;
                        return dir;
                    }
                }
                return 0;
            }
        }
    }
}
