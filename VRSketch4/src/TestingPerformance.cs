/*
 * Empty MonoBehaviour: it declares no fields or methods.
 */
using SVM = UnityEngine.SceneManagement.SceneManager;
using UnityEngine;


namespace VRSketch4 {
    public class TestingPerformance : MonoBehaviour {
    }
}
