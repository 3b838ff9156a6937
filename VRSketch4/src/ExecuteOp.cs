/*
 * Sends a batch of edit operations over the network connection and makes the affected overlays
 * blink until the edit is confirmed. When the batch ends in KApplyGeometry, operations that
 * reselect the current selection are put first, with a context command ahead of them when native
 * groups are available. A KFeedback with a fresh id is always appended. Each call creates an
 * ExecuteOp component that holds blinking copies of the overlays, and RemoveBlinkingGameObjects
 * later destroys those copies by id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BaroqueUI;
using Geometry;
using BsonDoc;

namespace VRSketch4 {
    public class ExecuteOp : MonoBehaviour {
        /// <summary>
        /// Incremented once per batch, so a higher id means a later batch; removal compares against
        /// it.
        /// </summary>
        static int _last_id = 0;
        int id;
        OverlayList ovs_blinks;
        Color? use_color;
        BaroqueUI.Timed.Time time_origin;
        /// <summary>
        /// Four slots: +1 for surface topologies and +2 for removal highlighting.
        /// </summary>
        Material[] blink_mats = new Material[4];

        public enum BlinkSelected {
            Ignore,
            Blink,
            ForRemoval,
        }

        public static bool CanExecuteOperations() => SceneLoader.Get<NetworkConn>().IsConnectedForEdits();

        /// <summary>
        /// Returns true when edits must not run: silently when there is no Model, and with a
        /// temporary "No Edits" text when the connection disallows edits.
        /// </summary>
        public static bool ReportIfWeCannotExecuteOperations() {
            if (SceneLoader.Get<Model>() == null)
                return true;

            if (!CanExecuteOperations()) {
                const string FILLER = "No\nEdits";
                SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.Temporary, FILLER, null, 5);
                return true;
            }
            return false;
        }

        public static void ExecuteOperations(NativeTransform nat, List<KBase> descriptions,
                 BlinkSelected blink_selected = BlinkSelected.Ignore, Color? use_color = null) {
            if (ReportIfWeCannotExecuteOperations())
                return;

            if (descriptions.Last() is KApplyGeometry) {   // always _eventually_ present, true in all cases
                Debug.Assert(nat != null);
                var selection = SceneLoader.Get<Selection>();
                if (selection.HasSelection())
                    descriptions.InsertRange(
                        0, SaveOldSelectionOps(nat, selection));
                // Inserted at index 0 after the reselect ops, so the context command ends up
                // first.
                if (SceneLoader.Get<NetworkConn>().CouldOpenGroupsNatively) {
                    var ksetctx = new KSetCtx() {
                        cdef_id = nat.owner.gdef.cdef.cdef_id.Value,
                        client = SceneLoader.Get<NetworkConn>().NativeGroupClientId,
                    };
                    var cgids = new List<int>();
                    // Walks from the owner up to, but not including, the root, stopping at a
                    // component instance. For A under B under root it collects A.group, B.cdef,
                    // B.group, root.cdef, and reversing this gives (cdef, group) pairs from the
                    // root down.
                    for (var it = nat.owner;
                         it.parent != null;     // stop at the root of Candidate or Preview
                         it = it.parent) {
                        if (it.gdef.cdef.is_component_instance)
                            break;
                        cgids.Add(it.gdef.group_id);
                        cgids.Add(it.parent.gdef.cdef.cdef_id.Value);
                    }
                    if (cgids.Count > 0) {
                        cgids.Reverse();
                        ksetctx.cgids = cgids.ToArray();
                    }
                    descriptions.Insert(0, ksetctx);
                }
            }

            var ovs_blinks = new OverlayList("Wait");
            // The component lives on the overlay list's parent object, so
            // RemoveBlinkingGameObjects finds it among the model's children.
            var eo = ovs_blinks.GetParent().AddComponent<ExecuteOp>();
            eo.ovs_blinks = ovs_blinks;
            eo.use_color = use_color;

            eo.id = ++_last_id;
            descriptions.Add(new KFeedback() {
                id = eo.id,
            });

            // The wait animation starts only when the connection reports that it sent the batch.
            if (SceneLoader.Get<NetworkConn>().ExecuteOperations(descriptions))
                SceneLoader.Get<WaitAnimation>().StartWaitAnimation(true);

            ovs_blinks.Start();

            if (ToolBase.GetOverlays() != null) {
                foreach (var ov in ToolBase.GetOverlays().EnumCurrentOverlays()) {
                    ov.DuplicateToBlinkAfterAccept(ovs_blinks, eo);
                }
                // Current overlays are copied into the blink list and then cancelled.
                ToolBase.GetOverlays().CancelCurrentOverlays();
            }

            if (blink_selected != BlinkSelected.Ignore && ToolBase.GetSelectionOverlays() != null) {
                foreach (var ov in ToolBase.GetSelectionOverlays().EnumActiveOverlays()) {
                    ov.overlay_for_removal = (blink_selected == BlinkSelected.ForRemoval);
                    ov.DuplicateToBlinkAfterAccept(ovs_blinks, eo);
                }
            }

            ovs_blinks.Done();
            // Sets an initial alpha on materials created while duplicating the overlays.
            eo.UpdateBlink(0);
        }

        [Serializable]
        public class KFeedback : KBase {
            public int id;
            public override bool FollowedByFeedbackFlush => false;
            public string cmd = "feedback";
        }

        /// <summary>
        /// Operations that pick the current selection again and save it as the old selection.
        /// </summary>
        static List<KBase> SaveOldSelectionOps(NativeTransform nat, Selection selection) {
            var ops = new List<KBase>();
            foreach (var select in selection.currently_selected)
                T_Select.AddPickMsg(nat, ops, select, false);
            ops.Add(new KSimpleCommand("edit_save_old_selection"));
            return ops;
        }

        /// <summary>
        /// Destroys each ExecuteOp whose id is at most remove_id, or all of them when remove_id is
        /// 0. It iterates backwards over the children while destroying them, and hides the wait
        /// animation once none remain.
        /// </summary>
        public static void RemoveBlinkingGameObjects(int remove_id) {
            var model = SceneLoader.Get<Model>();
            bool remains_blinking = false;
            for (int i = model.transform.childCount - 1; i >= 0; i--) {
                var tr = model.transform.GetChild(i);
                var eop = tr.GetComponent<ExecuteOp>();
                if (eop != null) {
                    if (eop.id <= remove_id || remove_id == 0)
                        eop.Destroy();
                    else
                        remains_blinking = true;
                }
            }
            if (!remains_blinking)
                SceneLoader.Get<WaitAnimation>().HideWaitAnimation();
        }

        internal Material GetBlinkMat(MeshTopology topology, bool for_removal = false) {
            // For example, a Triangles topology marked for removal gives 1 + 2 = 3.
            int ind = (topology == MeshTopology.Triangles || topology == MeshTopology.Quads ? 1 : 0)
                      + (for_removal ? 2 : 0);
            if (blink_mats[ind] == null)
                blink_mats[ind] = new Material(SceneLoader.Get<Selection>().blinkMaterials[ind]);
            return blink_mats[ind];
        }

        void Update() {
            // The first Update starts the clock slightly in the past.
            if (time_origin.seconds == 0)
                time_origin = Timed.time - 0.012f;   // waiting for 2 frames
            UpdateBlink((float)(Timed.time - time_origin));
        }

        void UpdateBlink(float t) {
            // Sine of 5t swings between -1 and 1 about every 1.26 s. Even slots vary in alpha from
            // 0.15 to 0.95, odd slots from 0.1 to 0.7, and a supplied colour in slot 1 from 0.55
            // to 0.95.
            float alpha = Mathf.Sin(t * 5);
            for (int i = 0; i < 4; i++)
                if (blink_mats[i] != null) {
                    Color col;
                    if (use_color != null && i == 1) {
                        col = use_color.Value;
                        col.a = alpha * 0.2f + 0.75f;
                    }
                    else {
                        col = blink_mats[i].color;
                        if ((i & 1) == 0)
                            col.a = alpha * 0.4f + 0.55f;
                        else
                            col.a = alpha * 0.3f + 0.4f;
                    }
                    blink_mats[i].color = col;
                }
        }

        /// <summary>
        /// Destroys the blinking overlays and this batch's copied materials.
        /// </summary>
        void Destroy() {
            var blink_mats = this.blink_mats;
            ovs_blinks.Destroy();
            foreach (var mat in blink_mats)
                if (mat)
                    mat.DestroyMaterial();
        }

        public static NativeTransform GetNativeGroupTransform() {
            // The read access is released when the using block ends.
            using (var read_access = SceneLoader.Get<Model>().geometry.WaitReadAccess()) {
                return GetNativeGroupTransform(read_access);
            }
        }

        public static NativeTransform GetNativeGroupTransform(Geometry.ReadAccess read_access) {
            var owner_gg = read_access.CurrentGroup();
            var cdef = owner_gg.gdef.cdef;
            var nat = cdef.native_transform;
            // When the definition has no native transform, a new one owned by the current group is
            // returned without being stored.
            if (nat == null)
                nat = new NativeTransform() { owner = owner_gg };
            return nat;
        }
    }
}
