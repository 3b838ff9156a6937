/*
 * Moves and turns the main camera from keyboard and mouse input. OnGUI only records raw events
 * into fields: held keys in a set, mouse button state, positions and the scroll delta. A handler
 * that Start registers on Application.onBeforeRender reads that state once per rendered frame and
 * applies translation and rotation to Camera.main, scaling key motion by Time.deltaTime. Mouse and
 * scroll deltas are consumed as they are read, so each movement is applied once.
 */
using System.Collections.Generic;
using UnityEngine;

public class CameraDefaultKeys : MonoBehaviour
{
    public float forwardBackwardSpeed = 4.0f;
    public float leftRightSpeed = 3.0f;
    public float upDownSpeed = 2.0f;
    public float rotationSpeed = 180.0f;
    public float mouseSensitivity = 0.3f;

    /// <summary>
    /// Key state must persist here because OnGUI fires only on events, not every frame.
    /// </summary>
    HashSet<KeyCode> keys_down = new HashSet<KeyCode>();
    Vector2 original_mouse_pos;
    Vector2 current_mouse_pos;
    Vector2 mouse_scroll_wheel;
    bool mouse_down = false;
    bool middle_button = false;

    float getScale(float speed)
    {
        // With both shifts held the factor applies twice, e.g. 4.0 * 0.16 * 0.16 = 0.1024 units
        // per second.
        if (GetKeyDown(KeyCode.LeftShift)) speed *= 0.16f;
        if (GetKeyDown(KeyCode.RightShift)) speed *= 0.16f;
        // Example: speed 4 at deltaTime 0.016 gives a 0.064 unit step this frame.
        return Time.deltaTime * speed;
    }

    void moveCam(Vector3 v /* dir */, float speed, bool clamp_horizontal, ref Settings settings)
    {
        // The vector is not renormalized, so when the camera is pitched the horizontal step is
        // shorter than speed.
        if (clamp_horizontal) v.y = 0;
        v *= getScale(speed);
        settings.cam.transform.position += v;
    }

    void rotateCam(float speed, ref Settings settings)
    {
        var qy = Quaternion.Euler(0f, getScale(speed), 0f);
        // Multiplying on the left yaws around the world up axis rather than the camera's tilted
        // local axis.
        settings.cam.transform.rotation = qy * settings.cam.transform.rotation;
    }

    struct Settings
    {
        public Camera cam;
    }

    void Start()
    {
        Application.onBeforeRender += delegate
        {

            Settings settings;

            settings.cam = Camera.main;

            if (GetKeyDown(KeyCode.W)) moveCam(settings.cam.transform.forward, forwardBackwardSpeed, true, ref settings);
            if (GetKeyDown(KeyCode.S)) moveCam(settings.cam.transform.forward, -forwardBackwardSpeed, true, ref settings);
            if (GetKeyDown(KeyCode.A)) moveCam(settings.cam.transform.right, -leftRightSpeed, true, ref settings);
            if (GetKeyDown(KeyCode.D)) moveCam(settings.cam.transform.right, leftRightSpeed, true, ref settings);

            if (GetKeyDown(KeyCode.Keypad8) || GetKeyDown(KeyCode.UpArrow)) moveCam(settings.cam.transform.forward, forwardBackwardSpeed, false, ref settings);
            if (GetKeyDown(KeyCode.Keypad2) || GetKeyDown(KeyCode.DownArrow)) moveCam(settings.cam.transform.forward, -forwardBackwardSpeed, false, ref settings);
            if (GetKeyDown(KeyCode.Keypad4) || GetKeyDown(KeyCode.LeftArrow)) rotateCam(-rotationSpeed, ref settings);
            if (GetKeyDown(KeyCode.Keypad6) || GetKeyDown(KeyCode.RightArrow)) rotateCam(rotationSpeed, ref settings);
            if (GetKeyDown(KeyCode.Keypad5)) //Reset rotation
            {
                var r = settings.cam.transform.forward;
                // Flattening forward and rebuilding with LookRotation drops pitch and roll but
                // keeps the heading.
                r.y = 0;
                settings.cam.transform.rotation = Quaternion.LookRotation(r);
            }

            if (GetKeyDown(KeyCode.Space) || GetKeyDown(KeyCode.E)) moveCam(Vector3.up, upDownSpeed, false, ref settings);
            if (GetKeyDown(KeyCode.C) || GetKeyDown(KeyCode.Q)) moveCam(Vector3.down, upDownSpeed, false, ref settings);

            if (IsMouseDown())
            {
                if (middle_button)
                {
                    // Dragging right moves the camera left and dragging down moves it up, so the
                    // scene follows the cursor, at 0.01 units per pixel.
                    var d = FetchMouseDelta() * 0.01f;
                    settings.cam.transform.position += settings.cam.transform.up * d.y - settings.cam.transform.right * d.x;
                }
                else
                {
                    var cam_dir = FetchMouseDelta() * mouseSensitivity;
                    Vector3 rotation = settings.cam.transform.rotation.eulerAngles;
                    // Euler x comes back in [0,360); shifting it into [-180,180) lets the clamp
                    // work, e.g. 350 becomes (350+540)%360-180 = -10, and ±88 keeps the camera
                    // from flipping over the poles.
                    rotation.x = Mathf.Clamp((((rotation.x + 360 + 180) % 360) - 180) + cam_dir.y, -88, 88);
                    rotation.y += cam_dir.x;
                    // Roll is forced to zero so mouse look never tilts the horizon.
                    rotation.z = 0;
                    settings.cam.transform.rotation = Quaternion.Euler(rotation);
                }
            }

            if (mouse_scroll_wheel.y != 0)
            {
                // Example: delta y of 3 gives dy of -0.9, moving the camera 0.9 units backward.
                var dy = mouse_scroll_wheel.y * -0.3f;
                // Cleared so one scroll event moves the camera only once.
                mouse_scroll_wheel = Vector2.zero;
                settings.cam.transform.position += settings.cam.transform.forward * dy;
            }
        };
    }

    bool GetKeyDown(KeyCode c) { return keys_down.Contains(c); }
    bool IsMouseDown() { return mouse_down; }
    bool IsMiddleButton() { return middle_button; }

    Vector2 FetchMouseDelta()
    {
        var d = current_mouse_pos - original_mouse_pos;
        // Resetting the origin makes each delta cover only movement since the last read.
        original_mouse_pos = current_mouse_pos;
        return d;
    }

    void OnGUI()
    {
        Event currentEvent = Event.current;
        switch (currentEvent.type)
        {
            case EventType.KeyDown:
                keys_down.Add(currentEvent.keyCode);
                break;
            case EventType.KeyUp:
                keys_down.Remove(currentEvent.keyCode);
                break;
            case EventType.MouseDown:
                {
                    // Setting both positions makes the first delta after a press zero.
                    original_mouse_pos = current_mouse_pos = currentEvent.mousePosition;
                    mouse_down = true;
                    // Button 2 pans; any other button rotates.
                    middle_button = (currentEvent.button == 2);
                    break;
                }
            case EventType.MouseDrag:
                {
                    current_mouse_pos = currentEvent.mousePosition;
                    break;
                }
            case EventType.MouseUp:
                {
                    mouse_down = false;
                    break;
                }
            case EventType.ScrollWheel:
                {
                    mouse_scroll_wheel = currentEvent.delta;
                    break;
                }
            default:
                break;
        }
    }
}
