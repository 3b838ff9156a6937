/*
 * Stores the objects to hide and the key for it, Space by default.
 */
using UnityEngine;

public class HideObjects : MonoBehaviour
{
    public GameObject[] objectsToHide;
    public KeyCode hideKey = KeyCode.Space;
}
