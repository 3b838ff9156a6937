using BaroqueUI;
using UnityEngine;

namespace VRSketch4 {

    /// <summary>
    /// Draws a frame around every direct child of the current group that has bounds. The first
    /// O_InstancedBoxEdges on this GameObject takes plain groups and the second takes component
    /// instances.
    /// </summary>
    public class StaticGroupFrames : MonoBehaviour {
        // Two instances of the script O_InstancedBoxEdges are attached to the same GameObject.
        // We add frames around groups that are direct children of the current group: the first
        // instance of O_InstancedBoxEdges is used for all groups that are not components; the
        // second one is for groups that are components.

        public static bool TryGetNABounds(GroupGeometry topggeom, out NotAlignedBounds nabounds, float expand_extra = 0f) {

            // from a group geometry 'topggeom', compute the following information:
            // - the bounds in the local coordinates of the group.  These bounds are what is stored
            //   in external_cdef_bounds.
            // - then this AABB is extended a bit (+0.01)
            // - compute the matrix that converts local coordinates into global coordinates

            var local_bounds = topggeom.gdef.cdef.external_cdef_bounds;
            // A group without external_cdef_bounds gets no frame: the caller receives false and a
            // default nabounds it must not use.
            if (!local_bounds.HasValue) {
                nabounds = default(NotAlignedBounds);
                return false;
            }
            // The 0.01 margin plus expand_extra keeps the frame slightly outside the group's own
            // edges.
            nabounds = new NotAlignedBounds(local_bounds.Value, topggeom.GetRotatedGDefMatrix(), 0.01f + expand_extra);
            return true;
        }

        public void UpdateGroupFrames() {
            // At least two O_InstancedBoxEdges must be attached here, or the indexing below
            // throws.
            var boxedges = GetComponents<O_InstancedBoxEdges>();
            // Both instances are restarted even when frames are off. The enabled flags at the end
            // then hide any instance that received no box.
            boxedges[0].StartAdding();
            boxedges[1].StartAdding();
            bool boxedges0_used = false, boxedges1_used = false;

            var model = SceneLoader.Get<Model>();

            if (model.frameAroundGroups && model.geometry != null) {

                // The read access is held for the whole loop and released by the using block.
                using (Geometry.ReadAccess geom = model.geometry.WaitReadAccess()) {
                    var geomTop = geom.CurrentGroup();
                    if (geomTop.children != null) {
                        foreach (var geomchild in geomTop.children) {
                            NotAlignedBounds nabounds;
                            if (TryGetNABounds(geomchild, out nabounds)) {
                                O_InstancedBoxEdges child_boxedges;
                                if (geomchild.gdef.cdef.is_component_instance) {
                                    child_boxedges = boxedges[1];
                                    boxedges1_used = true;
                                }
                                else {
                                    child_boxedges = boxedges[0];
                                    boxedges0_used = true;
                                }
                                ToolBase.OverlayBoxEdges(child_boxedges, nabounds);
                            }
                        }
                    }
                }
            }
            boxedges[0].enabled = boxedges0_used;
            boxedges[1].enabled = boxedges1_used;
        }
    }
}
