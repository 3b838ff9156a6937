/*
 * A ScriptableObject asset, creatable from the editor menu, that holds an array of Overlay
 * references.
 */
using UnityEngine;

namespace VRSketch4
{
    [CreateAssetMenu(fileName = "BackwardCompat.asset", menuName = "VRSketch/BackwardCompat", order = 999)]
    public class BackwardCompat : ScriptableObject
    {
        public Overlay[] oldOverlays;
    }
}
