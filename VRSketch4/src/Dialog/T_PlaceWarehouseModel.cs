/*
 * A tool that places a model from the warehouse. Each drag frame snaps to the closest input point,
 * shows a "download" hint with the file size when it is known, and shows a box pointer there. On
 * accept it draws the box again and overlays every triangle of its meshes with the add-colour
 * material as a marker. It then sends a download command with the model URL and the transformed
 * position, followed by the selection tool's KeepSelected op. GetModelSizeHint is also public for
 * formatting sizes elsewhere.
 */
using BaroqueUI;
using System;
using UnityEngine;

using WarehouseModel = VRSketch4.WarehouseData.WarehouseModel;

namespace VRSketch4.Dialog
{
    class T_PlaceWarehouseModel : ToolBase
    {
        // set by unity
        public O_Pointer warehouseBoxPrefab;

        internal Action reenable;
        /// <summary>
        /// The model being placed; its model_url is sent on accept and its model_size feeds the
        /// hint.
        /// </summary>
        internal WarehouseModel mdl;

        Vector3d target_position;

        public override bool EnableMenuButton()
        {
            return false;   // visible
        }

        protected override bool HandleHover(Controller controller)
        {
            throw new Exception("should not be used");
        }

        public static string GetModelSizeHint(long model_size)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = model_size;
            int unitIndex = 0;
            // Divides by 1024 until the size is under 1024 or the unit is TB. For example, 1536
            // gives "1.5 KB", 1048576 gives "1 MB" and 500 gives "500 B". Sizes beyond TB stay in
            // TB, and negative sizes keep "B".
            while (size >= 1024 && unitIndex < units.Length - 1)
            {
                unitIndex++;
                size /= 1024;
            }
            // The "0.#" format shows at most one decimal and drops a trailing ".0".
            return $"{size:0.#} {units[unitIndex]}";
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            const int NO_SNATCH = 80;
            var pointed_at = FindClosest(follow_ctrl, NO_SNATCH);
            AddOtherInputPointsLockable(other_ctrl, ref pointed_at);

            var auto_adjust = new AdjustOpt { follow_ctrl = follow_ctrl };
            AutoAdjust(ref pointed_at, auto_adjust);

            string hint = "download";
            // With a size of zero or less, the hint is plain "download".
            if (mdl.model_size > 0)
                hint = $"{hint} ({GetModelSizeHint(mdl.model_size)})";

            CustomHintAndInputPoint(follow_ctrl, pointed_at,
                hint: hint);
            pointed_at.FlashSnatchIcon(false);

            target_position = pointed_at.GetPoint();

            OverlayPointer(target_position, Quaternion.identity,
                warehouseBoxPrefab, O_Pointer.EMirror.None);
        }

        protected override void HandleCancel()
        {
            reenable();
        }

        O_Pointer myWarehouseBoxPtr;

        void BlinkingWhileWaitingOverlayPointer(O_Pointer ptr)
        {
            // One three-point buffer is refilled for every triangle drawn.
            var triangle = new Vector3d[3];
            var mat = Selection.GetMaterial(Selection.ADD_COLOR);
            foreach (var mesh_render in ptr.GetComponentsInChildren<MeshRenderer>())
            {
                mesh_render.receiveShadows = true;
                var mesh = mesh_render.GetComponent<MeshFilter>().sharedMesh;
                // Mesh.vertices returns a copy, so converting the points in place leaves the
                // shared mesh unchanged.
                Vector3[] pts = mesh.vertices;
                for (int i = 0; i < pts.Length; i++)
                {
                    // Vertices go from the renderer's local space to world space and then into
                    // model space, because the overlays take model-local points.
                    pts[i] = mesh_render.transform.TransformPoint(pts[i]);      // to world space
                    pts[i] = model.transform.InverseTransformPoint(pts[i]);     // into the model local space
                }

                for (int i = 0; i < mesh.subMeshCount; i++)
                {
                    int[] indices = mesh.GetTriangles(i);
                    // GetTriangles returns a flat list with three indices per triangle, hence the
                    // step of 3.
                    for (int j = 0; j < indices.Length; j += 3)
                    {
                        var i0 = indices[j];
                        var i1 = indices[j + 1];
                        var i2 = indices[j + 2];
                        triangle[0] = (Vector3d)pts[i0];
                        triangle[1] = (Vector3d)pts[i1];
                        triangle[2] = (Vector3d)pts[i2];
                        OverlayLoop(triangle, mat);
                    }
                }
            }
        }

        [Serializable]
        public class KDownloadModel : KBase
        {
            public string cmd = "edit_download_model";
            public string model_url;
            public double[] center;
        }

        protected override void HandleAccept()
        {
            reenable();

            // The pointer is placed again at the accepted position so that its meshes can be
            // traced.
            O_Pointer ptr = OverlayPointer(target_position, Quaternion.identity,
                warehouseBoxPrefab, O_Pointer.EMirror.None);
            BlinkingWhileWaitingOverlayPointer(ptr);

            NativeTransform transform = ExecuteOp.GetNativeGroupTransform();
            var ops = new System.Collections.Generic.List<KBase>();

            ops.Add(new KDownloadModel
            {
                center = transform.Point3a(target_position),
                model_url = mdl.model_url,
            });

            ops.Add(FindTool<T_Select>().
                    apply_place_warehouse_model.KeepSelected);

            ExecuteOp.ExecuteOperations(transform, ops);
        }
    }
}
