using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// Named blobs of data that the Plug sends with a model ("custom_scene_data") for the scene
    /// around it; they belong to the current model and are dropped when a new one is loaded.
    /// </summary>
    public class CustomSceneData : MonoBehaviour
    {
        readonly Dictionary<string, byte[]> data = new Dictionary<string, byte[]>();

        public void ClearCustomSceneData()
        {
            data.Clear();
        }

        public void SetCustomSceneData(string name, byte[] rawdata)
        {
            data[name ?? ""] = rawdata ?? new byte[0];
            Debug.Log("Custom scene data '" + name + "': " + data[name ?? ""].Length + " bytes");
        }
    }
}
