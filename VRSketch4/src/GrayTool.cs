using System;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// An entry of the tool box: a child of the ToolSelectionUI, laid out by its local position
    /// (x right, y up). Either it carries the tool itself (a ToolBase on the same GameObject) and
    /// 'toolPrefab' is the pointer shown at the controller while that tool is selected, or it runs
    /// 'executeCmd' when chosen.
    /// </summary>
    public class GrayTool : MonoBehaviour
    {
        public O_Pointer toolPrefab;
        public Action<BaroqueUI.Controller> executeCmd;

        /// <summary>
        /// Turns a scene object into a template for overlays: it is hidden, and its copies are
        /// shown where they are taken.
        /// </summary>
        public static void Prefabify(GameObject go)
        {
            go.SetActive(false);
        }
    }
}
