using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// Base of the overlays that draw many edges or triangles with one material, filled by Add
    /// after StartAdding. Drawing is the renderer's job (DrawMeshes, called for each camera);
    /// what was added stays readable.
    /// </summary>
    public abstract class O_Instanced : Overlay
    {
        public Material material;

        /// <summary>
        /// A material whose shader is not the one of the standard material of its colour is
        /// replaced by that standard material; none at all gives the white one.
        /// </summary>
        public void CheckInstancedMaterial()
        {
            if (material == null)
            {
                material = GetStandardMat(Color.white);
                return;
            }
            var standard = GetStandardMat(material.color);
            if (standard != null && standard.shader != material.shader)
                material = standard;
        }

        protected virtual Material GetStandardMat(Color col)
        {
            return Selection.GetMaterial(col);
        }

        /// <summary>
        /// Forgets what was added so far.
        /// </summary>
        public abstract void StartAdding();

        protected virtual void DrawMeshes(Camera camera)
        {
        }

        void LateUpdate()
        {
            foreach (var camera in Camera.allCameras)
                DrawMeshes(camera);
        }
    }
}
