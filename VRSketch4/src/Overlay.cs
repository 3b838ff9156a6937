using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// Something drawn for one frame by a tool: an instance of a prefab, taken from an OverlayList
    /// with NextOverlay and kept as long as it is taken again every frame. Positions are local to
    /// the list's parent, i.e. in model coordinates.
    /// </summary>
    public abstract class Overlay : MonoBehaviour
    {
        /// <summary>
        /// Identifies the prefab, and is copied into every instance of it. Each overlay prefab of
        /// the scene gets its own non-zero value.
        /// </summary>
        public int overlay_id;

        /// <summary>
        /// Drawn for something that the operation removes; blinks with the removal material.
        /// </summary>
        public bool overlay_for_removal;

        /// <summary>
        /// The prefab this instance was made from, for reuse by OverlayList.
        /// </summary>
        internal Overlay source_prefab;

        /// <summary>
        /// Called once, right after the instance is made.
        /// </summary>
        internal virtual void InitResources()
        {
        }

        /// <summary>
        /// Called once, just before the instance is destroyed.
        /// </summary>
        internal virtual void FreeResources()
        {
        }

        /// <summary>
        /// After an operation is sent, the overlays drawn in that frame may leave a copy in the
        /// blinking list of the ExecuteOp until the server confirms it. Pointers leave none.
        /// </summary>
        internal virtual void DuplicateToBlinkAfterAccept(OverlayList ovlist, ExecuteOp execute_op)
        {
        }

        internal abstract void SerializeOverlay(ISerialization ser);

        /// <summary>
        /// 'scale' is the local scale that the overlay gets on the receiving side.
        /// </summary>
        internal abstract void DeserializeOverlay(IDeserialization deser, Vector3 scale);

        public void SerializeOverlayWithId(ISerialization ser)
        {
            ser.Add((float)overlay_id);
            SerializeOverlay(ser);
        }

        protected static void SerializeOverlayAt(Transform tr, ISerialization ser)
        {
            ser.Add(tr.localPosition);
            ser.Add(tr.localRotation);
        }
    }
}
