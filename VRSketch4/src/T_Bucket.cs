/*
 * Paints faces and subgroups with the materials dialog's selected material, or in texture position
 * mode hands a click on a face over to T_EditUV. HandleHover traces the laser every frame, shows a
 * hint, the ray and a pointer, and acts on a trigger press; a plain click goes to Paint, which
 * queues pick messages, a KPaint and the prebuilt apply_paint step for ExecuteOp. The bucket's
 * colour is cached in bucket_color and refreshed through UpdateMaterialInPaintBucket whenever a
 * material is chosen.
 */
using System;
using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;
using VRSketch4.Dialog;

namespace VRSketch4
{
    /// <summary>
    /// The paint bucket: its laser paints the face side or the subgroup it points at (or the whole
    /// selection, when pointing at a selected item) with the material taken from the materials
    /// dialog, which its menu opens. In "texture position" mode, a click on a textured face side starts T_EditUV there.
    /// Also holds the prebuilt 'apply' steps of the material edits.
    /// </summary>
    public class T_Bucket : ToolBase
    {
        public O_PointerWithColor bucketPointer;
        public Material laserMat;

        internal KApplyGeometry apply_paint { get; private set; }
        internal KApplyGeometry apply_rename_material { get; private set; }
        internal KApplyGeometry apply_edit_material { get; private set; }
        internal KApplyGeometry apply_create_material { get; private set; }
        internal KApplyGeometry apply_delete_material { get; private set; }
        internal KApplyGeometry apply_texture_position { get; private set; }

        /// <summary>The colour the bucket shows: the selected material's.</summary>
        Color bucket_color = Color.white;
        /// <summary>
        /// Flipped by the "texture position" menu item; it switches the hover hint, the pointer
        /// drawn and what a press does.
        /// </summary>
        bool texture_position_mode;

        [Serializable]
        public class KPaint : KBase
        {
            public string cmd = "edit_paint";
            public string name;       // material name, "" for the default material
            public int front;         // faces: 1 paints the front side, 0 the back side
            public string external_file_name;   // a library material's file, for the host to bring in; "" for the model's
        }

        protected override void InitializeTool()
        {
            // Only the paint step gets the tool prefab; the material edits are prebuilt without
            // one.
            apply_paint = KApplyGeometry.Prebuild("Paint", GetToolPrefab());
            apply_rename_material = KApplyGeometry.Prebuild("Rename material", null);
            apply_edit_material = KApplyGeometry.Prebuild("Edit material", null);
            apply_create_material = KApplyGeometry.Prebuild("New material", null);
            apply_delete_material = KApplyGeometry.Prebuild("Delete material", null);
            apply_texture_position = KApplyGeometry.Prebuild("Texture position", null);
        }

        public void ActionTakeMaterial(SourceMaterial srcmat)
        {
            model.materials.SelectMaterial(srcmat);
            UpdateMaterialInPaintBucket();
        }

        /// <summary>
        /// Static so the materials side can call it; it does nothing while no T_Bucket tool exists.
        /// </summary>
        public static void UpdateMaterialInPaintBucket()
        {
            var bucket = FindTool<T_Bucket>();
            if (bucket != null)
                bucket.bucket_color = model.materials.GetSelectedMaterial().color;
        }

        protected override bool HandleHover(Controller ctrl)
        {
            bool hit = LaserFinder.RayTrace(ctrl, out var ray, out var distance, out var closest);
            var face = closest as Selection.SelectOnFace;
            // The side hit is the one facing the ray: a ray along (0,0,-1) on a face with normal
            // (0,0,1) gives a dot of -1, so the front side is painted.
            bool on_front = face != null && Vector3d.Dot((Vector3d)ray.direction, face.plane.normal) < 0;
            string hint;
            // Only a face side or a subgroup can be painted; anything else shows an empty hint and
            // a laser of fixed length.
            if (!hit || closest == null || !(face?.face != null || closest.IsSubgroup(true)))
            {
                closest = null;
                hint = "";
                // The drawn length is the ray direction scaled by 15 and taken into model space,
                // so the laser keeps its world length whatever the model's scale.
                distance = model.transform.InverseTransformVector(LaserFinder.RayDirection(ctrl) * 15f).magnitude;
            }
            else if (texture_position_mode)
                hint = face?.face != null && face.face.GetSourceMaterial(on_front).has_texture
                       ? "adjust texture position" : "(no texture here)";
            else
            {
                hint = selection.IsSelected(closest) ? "paint selection" : closest.GetText("paint ");
                FlashFlat(ctrl, closest, bucket_color);
            }
            CustomHint(ctrl, hint);
            OverlayRay(ray, distance, laserMat);
            if (texture_position_mode)
                OverlayPointer(GetPos(ctrl), GetRot(ctrl), FindTool<T_EditUV>().editUVPointerPrefab);
            else
                OverlayPointer(GetPos(ctrl), GetRot(ctrl), bucketPointer, bucket_color);

            // Every path returns false, so this tool never moves on to a drag; each press acts at
            // once.
            if (closest == null || !PressDown(ctrl))
                return false;
            if (texture_position_mode)
            {
                // Deferred to the next frame, and only if no other tool has been started meanwhile
                // and the controller is still ready; a press on a face without a texture starts
                // nothing.
                if (face?.face != null)
                    SceneLoader.OneShotEvent(() =>
                    {
                        var edit_uv = FindTool<T_EditUV>();
                        if (GetCurrentlyUsedTool() == null && ctrl.isReady
                                && edit_uv.StartPickingUVs(ctrl, ray, face.face, on_front))
                            StartUsingTool(edit_uv, ctrl);
                    });
            }
            else
                Paint(closest, on_front);
            return false;
        }

        void Paint(Selection.Select target, bool on_front)
        {
            var nat = ExecuteOp.GetNativeGroupTransform();
            var ops = new List<KBase>();
            // Pointing at a selected item paints every unlocked selected item; otherwise only the
            // target, and nothing at all when it is locked.
            if (selection.IsSelected(target))
                foreach (var sel in T_Select.GetUnlockedSelection())
                    T_Select.AddPickMsg(nat, ops, sel, false);
            else if (!target.IsLocked())
                T_Select.AddPickMsg(nat, ops, target, false);
            // Nothing is sent when every candidate was locked or gave no pick message.
            if (ops.Count == 0)
                return;
            var srcmat = model.materials.GetSelectedMaterial();
            ops.Add(new KPaint { name = srcmat.name ?? "", front = on_front ? 1 : 0, external_file_name = srcmat.external_file_name });
            // The picks come first, then the paint command, then the prebuilt apply step from
            // InitializeTool.
            ops.Add(apply_paint);
            ExecuteOp.ExecuteOperations(nat, ops, ExecuteOp.BlinkSelected.Ignore, bucket_color);
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            // The check mark on "texture position" reads texture_position_mode when the menu is
            // built, and the item inverts it.
            return new List<PopupMenuItem> {
                new PopupMenuItem("materials...", () => PopupDialogsContainer.OpenDialog<MaterialsDialog>(ctrl),
                    "Choose the material to paint with"),
                new PopupMenuItem("texture position", PopupMenuItem.CheckedIf(texture_position_mode),
                    () => texture_position_mode = !texture_position_mode,
                    "Click on a textured face to move,\nturn or scale its texture"),
            };
        }
    }
}
