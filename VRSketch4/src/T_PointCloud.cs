/*
 * Tool that hides the loaded point cloud's points inside a box dragged between two controller
 * positions. Hover records the first corner, drag tracks the second and draws the box, and accept
 * hides the points inside it. The box edges follow the model's axes rather than world axes. The
 * tool menu can invert visibility or show all points, acting on whichever cloud is current when
 * the item is chosen.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using BaroqueUI;
using BAPointCloudRenderer.CloudController;
using BAPointCloudRenderer.ObjectCreation;

namespace VRSketch4
{
    public class T_PointCloud : ToolBase
    {
        public O_Pointer pcldRemovePointer;
        public Material boundingBoxMaterial;

        Vector3d corner1, corner2;

        NotAlignedBounds GetCurrentBounds()
        {
            // box between the two corners, aligned with the model's axes

            Vector3d center = (corner1 + corner2) * 0.5;
            // Half of the corner-to-corner diagonal; a component can be negative when the drag
            // goes backwards along an axis.
            Vector3d extents = (corner2 - corner1) * 0.5;

            // The extents are expressed in the model's frame, then each component is turned back
            // into a world vector along one model axis. With an unrotated model, the half-axes are
            // simply (ex,0,0), (0,ey,0) and (0,0,ez).
            Vector3d extents2 = model.VectorToReferential(extents);
            Vector3d globaleast = model.ReferentialToVector(new Vector3d(extents2.x, 0, 0));
            Vector3d globalnorth = model.ReferentialToVector(new Vector3d(0, extents2.y, 0));
            Vector3d globalforward = model.ReferentialToVector(new Vector3d(0, 0, extents2.z));

            return new NotAlignedBounds((Vector3)center, (Vector3)globaleast, (Vector3)globalnorth, (Vector3)globalforward);
        }

        Quaternion GetCurrentRot()
        {
            Vector3d forward = model.ReferentialToVector(Vector3d.forward);
            Vector3d upward = model.ReferentialToVector(Vector3d.up);
            // Orients the pointer to the model's forward and up directions, so it lines up with
            // the box edges.
            return Quaternion.LookRotation((Vector3)forward, (Vector3)upward);
        }

        protected override bool HandleHover(BaroqueUI.Controller controller)
        {
            // Without a loaded cloud, the tool shows the can't-use pointer and declines the hover.
            if (SceneLoader.Get<PointCloudStarter>().mesh_config == null)
            {
                OverlayPointer(GetPos(controller), GetRot(controller), selection.cantUseToolPrefab);
                CustomHint(controller, "no point cloud loaded");
                return false;
            }
            corner1 = GetPos(controller);
            OverlayPointer(corner1, GetCurrentRot());
            CustomHint(controller, "hide points from cloud");
            // The press starts the drag with corner1 fixed at the last hover position.
            return PressDown(controller);
        }

        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            corner2 = GetPos(follow_ctrl);
            OverlayPointer(corner2, GetCurrentRot(), pcldRemovePointer);

            var bounds = GetCurrentBounds();
            OverlayBox(bounds, boundingBoxMaterial);
        }

        protected override void HandleAccept()
        {
            // The cloud is looked up again because it may have been cleared during the drag.
            var mesh_config = SceneLoader.Get<PointCloudStarter>().mesh_config;
            if (mesh_config != null)
                mesh_config.HidePointsInBounds(GetCurrentBounds());
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
        {
            var mesh_config = SceneLoader.Get<PointCloudStarter>().mesh_config;

            return new[]
            {
                new PopupMenuItem("invert points", PopupMenuItem.CheckedIf(mesh_config && !mesh_config.PointsAreVisibleByDefault),
                    PopupMenuItem.ActionIf(mesh_config, delegate {
                        // Looked up again when the action runs, since the cloud may have changed
                        // or been cleared while the menu was open.
                        var current_config = SceneLoader.Get<PointCloudStarter>().mesh_config;
                        if (current_config != null) 
                            current_config.InvertAllPoints();
                    })),
                new PopupMenuItem("show all points",
                    PopupMenuItem.ActionIf(mesh_config, delegate {
                        var current_config = SceneLoader.Get<PointCloudStarter>().mesh_config;
                        if (current_config != null) 
                            current_config.ShowAllPoints();
                    })),
            };
        }
    }
}
