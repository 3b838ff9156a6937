using UnityEngine;
using UnityEngine.UI;


namespace VRSketch4 {
    /// <summary>
    /// Writes a fixed version string into the Text component on the same GameObject once, at start;
    /// a Text component must be present there.
    /// </summary>
    public class VRSketchVersion : MonoBehaviour {
        // Start is called before the first frame update
        void Start() {
            GetComponent<Text>().text = "23.0.0";
        }
    }

}
