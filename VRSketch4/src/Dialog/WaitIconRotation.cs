/*
 * Each frame sets a Z-only local rotation from Timed.time, ROTATION_SPEED and a 360 modulus, so
 * the angle depends only on time.
 */
using BaroqueUI;
using UnityEngine;

namespace VRSketch4.Dialog
{
    public class WaitIconRotation : MonoBehaviour
    {
        const float ROTATION_SPEED = -360f;

        void Update()
        {
            transform.localRotation = Quaternion.Euler(0,0,
                Timed.time.MultiplyModulo(ROTATION_SPEED, 360d));
        }
    }
}
