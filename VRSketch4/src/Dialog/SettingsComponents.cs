/*
 * Shows the model's external components as a lazily built scrolling list. Each row has a
 * thumbnail, a knob that appears on hover and opens a context menu, and a click that starts the
 * placement tool. Thumbnails are cached per component id in component_extras across rebuilds and
 * requested from the server one at a time by a coroutine that drains a stack of pending rows.
 * Replies arrive through UpdateComponentThumbnail. Menu actions (rename, delete, select instances,
 * replace selected) send lists of KBase messages through ExecuteOp, and UpdateComponentList
 * rebuilds the model's list from a server command and refreshes this page if it is showing.
 */
using BaroqueUI;
using Qarth;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;


namespace VRSketch4.Dialog {

    public class SettingsComponents : PageDlg {
        /// <summary>
        /// Maps component id to its cached row state. PreparePanel replaces it with a new
        /// dictionary, keeping only the ids still present.
        /// </summary>
        private Dictionary<int, ExternalComponentExtra> component_extras = new Dictionary<int, ExternalComponentExtra>();
        /// <summary>
        /// Holds the stack used by the latest PreparePanel. Clearing it on the next rebuild makes
        /// that build's coroutine find nothing at its next TryPop and end.
        /// </summary>
        private Stack<ExternalComponentExtra> prev_pending_requests = new Stack<ExternalComponentExtra>();

        /// <summary>
        /// Cached state for one component: its model entry, its downloaded thumbnail and the
        /// RawImage of the row currently built for it.
        /// </summary>
        class ExternalComponentExtra {
            public Model.ExternalComponent cdef;
            public Texture2D icon;      // null if pending_request is true
            public RawImage raw_image;  // may be null
            public bool pending_request;

            /// <summary>
            /// Points the row at the white texture before destroying the icon, so the row never
            /// shows a destroyed texture. Does nothing if no icon was loaded.
            /// </summary>
            public void Clear() {
                if (icon != null) {
                    if (raw_image) raw_image.texture = Texture2D.whiteTexture;
                    icon.DestroyTexture();
                    icon = null;
                }
            }

            /// <summary>
            /// Runs both when a row is built and when a thumbnail arrives. Whichever of the two
            /// happens last shows the icon, because both icon and row must exist.
            /// </summary>
            public void Apply() {
                if (icon != null && raw_image) {
                    raw_image.texture = icon;
                    raw_image.color = Color.white;
                    var outline = raw_image.GetComponent<Outline>();
                    if (outline)
                        outline.DestroyComponent();
                }
            }
        }

        // --------------------------------------------------------------
        // Model

        [System.Serializable]
        public class KDeleteComponent : KBase {
            /// <summary>
            /// The cmd value names the server operation, and the component is identified by name
            /// rather than by id.
            /// </summary>
            public string cmd = "edit_delete_component";
            public string name;
        }

        [System.Serializable]
        public class KRenameComponent : KBase {
            public string cmd = "edit_rename_component";
            public string name;
            public string new_name;
        }

        [System.Serializable]
        public class KReplaceInstances : KBase {
            public string cmd = "edit_replace_instances";
            public string name;
        }

        [System.Serializable]
        public class KComponentImage : KBase {
            public string cmd = "component_image";
            /// <summary>
            /// The server's reply carries this id back and is handled by UpdateComponentThumbnail.
            /// </summary>
            public int cdef_id;
        }

        // --------------------------------------------------------------

        public RectTransform contentRtr;
        public Transform componentItemPrefab;
        public float marginTop;      // top spacing between the title and the list of parts
        public float marginBottom;   // bottom spacing between the list of parts and the scroll buttons
        /// <summary>
        /// Rows are stacked from marginTop, each taking this height. With marginTop 10 and height
        /// 30, row 0 spans 10 to 40 and row 1 spans 40 to 70.
        /// </summary>
        public float componentItemHeight;
        public float minScroll;      // minimal amount that we really scroll by

        public override void PreparePanel() {
            var lazylist = contentRtr.GetComponentInParent<MaskVerticalLazyList>();
            lazylist.ClearItemsList();

            // Rows from the previous build are destroyed here, which is why every cached raw_image
            // is reset below.
            PopulationDlg.DestroyContent(contentRtr);

            var all_components = SceneLoader.Get<Model>().all_external_components;
            // A null component list gives an empty page.
            int num_components = all_components?.Count ?? 0;

            float ytop = marginTop;

            /* Allow a change in the number of components, including reloading the definition from scratch */
            prev_pending_requests.Clear();
            // Each build gets its own stack. The row builders capture this local, so rows
            // instantiated later push to their own build's stack and never to a newer one.
            var my_pending_requests = prev_pending_requests = new Stack<ExternalComponentExtra>();
            var new_component_extras = new Dictionary<int, ExternalComponentExtra>();

            for (int i = 0; i < num_components; ++i) {
                // A fresh copy per iteration, because a C# for-loop variable is shared and the
                // builder closure would otherwise see its final value.
                int j = i;
                var comp = all_components[j];

                // Reuses the cached entry so an already fetched icon is not requested again. A new
                // entry starts pending so its thumbnail is requested once its row is built.
                if (!component_extras.TryGetValue(comp.id, out ExternalComponentExtra extra))
                    extra = new ExternalComponentExtra { pending_request = true };
                extra.cdef = comp;
                extra.raw_image = null;
                new_component_extras[comp.id] = extra;

                var ytop1 = ytop;
                ytop += componentItemHeight;

                // The builder runs when the lazy list instantiates the row, not during this loop,
                // so requests are only made for rows that actually get built.
                lazylist.AddItem(ytop1, ytop, new MaskVerticalLazyList.Builder((parent, ytop_1, ybottom) => {
                    var compItem = Instantiate(componentItemPrefab, contentRtr);
                    compItem.localPosition = new Vector3(0, -ybottom, 0);
                    compItem.GetComponentInChildren<Text>().text = comp.name;
                    extra.raw_image = compItem.Find("RawImage").GetComponent<RawImage>();

                    // The first push onto an empty stack starts the coroutine. Rows built in the
                    // same frame join that stack before the coroutine's first yield ends.
                    if (extra.pending_request) {
                        if (my_pending_requests.Count == 0)
                            StartCoroutine(ProcessPendingRequests(my_pending_requests));
                        my_pending_requests.Push(extra);
                    }
                    else
                        extra.Apply();

                    var knob = compItem.Find("Knob").GetComponent<GraphicWithClick>();
                    var knob_image = knob.GetComponentInChildren<Image>();
                    knob.onPointerEnter = () => knob_image.color = knob.color.CustomizeAlpha(1);
                    knob.onPointerExit = () => knob_image.color = Color.white;
                    knob.onPointerDown = () => StartCoroutine(ShowMenu(comp));
                    var knob_go = knob.gameObject;
                    // The knob stays hidden until the pointer enters the row.
                    knob_go.SetActive(false);

                    // Alternating alpha stripes the rows: even rows are 0.4, or 0.5 when hovered,
                    // and odd rows are 0.6, or 0.7 when hovered.
                    var inactive_color = new Color(1, 1, 1, j % 2 == 0 ? 0.4f : 0.6f);
                    var active_color = new Color(1, 1, 1, j % 2 == 0 ? 0.5f : 0.7f);
                    var btn = compItem.GetComponent<GraphicWithClick>();
                    btn.onPointerEnter = () => { btn.color = active_color; knob_go.SetActive(true); };
                    btn.onPointerExit = () => { btn.color = inactive_color; knob_go.SetActive(false); };
                    // The controller is read when the row is pressed, not when it is built.
                    btn.onPointerDown = () => StartCoroutine(PlaceComponent(PopupDialogCanvas.most_recent_ctrl, compItem, comp));
                    btn.color = inactive_color;

                    return compItem.gameObject;
                }));
            }

            // Texture cleanup for ids that have dropped out of the new list.
            foreach (var extra in component_extras.Values)
                /* If component_extras.Count > new_component_extras.Count, some components were probably deleted. Otherwise, we don't
                   know why new_component_extras is larger than component_extras.  Note that if an external component is deleted and we
                   have never seen its texture, we don't Clear() it at all, which is fine because it's white anyway. */
                if (!new_component_extras.ContainsKey(extra.cdef.id))
                    extra.Clear();
            component_extras = new_component_extras;
        }

        /// <summary>
        /// Serves rows in LIFO order, newest first. It sends one request, then waits until the icon
        /// arrives or 0.8 s pass before the next. A timed-out entry keeps pending_request false, so
        /// later rebuilds do not request it again while its cache entry exists.
        /// </summary>
        IEnumerator ProcessPendingRequests(Stack<ExternalComponentExtra> pending_requests) { //< declaring it with "value tuples" would be nicer
            yield return null;
            while (pending_requests.TryPop(out var extra)) {
                // Skips entries already served, such as an entry pushed again after its row was
                // rebuilt.
                if (!extra.pending_request)
                    continue;

                if (extra.icon == null)
                    SceneLoader.Get<NetworkConn>().ExecuteOperations(new List<KBase>() { new KComponentImage { cdef_id = extra.cdef.id } });
                    /* Note that untracked is False here because if we don't commit this message, it may mean that it got lost while writing raw data on the
                     * server's socket -- which is bad because that socket may now be reused for some other operation. */

                extra.pending_request = false;
                // The 0.8 s deadline starts after the request is sent. UpdateComponentThumbnail
                // setting icon ends the wait early.
                var t1 = Timed.time + 0.8f;
                yield return null;

                while (extra.icon == null && Timed.time < t1)   // else, means time out
                    yield return null;
            }
        }

        /// <summary>
        /// Opens the error box only after the trigger that caused it is released or the controller
        /// is no longer active.
        /// </summary>
        IEnumerator WarnLaterInsertIntoItself(BaroqueUI.Controller ctrl) {
            while (ctrl.isActiveAndEnabled && ctrl.triggerPressed)
                yield return null;
            MessageBoxDialog.OpenMessageBoxDialog(ctrl, "Error", MessageBoxDialog.RED,
                "Cannot insert a component into itself", transform, null, null, interrupt_if_another_ctrl: false, executed_after_close: null);
        }

        /// <summary>
        /// Returns true, and schedules the warning, when the component is already on the path of
        /// groups currently being edited. Id 0 is never treated as a self-insertion.
        /// </summary>
        bool TryingToInsertIntoItself(BaroqueUI.Controller ctrl, Model.ExternalComponent comp) {
            using (var read_access = SceneLoader.Get<Model>().geometry.WaitReadAccess()) { // careful to release this lock before SceneLoader.StartCustomCoroutine()
                if (comp.id != 0 && read_access.CurrentPathContainsCDefId(comp.id)) {
                    SceneLoader.StartCustomCoroutine(WarnLaterInsertIntoItself(ctrl));
                    return true;
                }
            }
            return false;
        }

        IEnumerator PlaceComponent(BaroqueUI.Controller ctrl, Transform compItem, Model.ExternalComponent comp) {
            // delay one frame to avoid a popup to be closed the frame it was opened
            yield return null;
            // The popup's controller may have been destroyed during the one-frame wait.
            if (!ctrl || ExecuteOp.ReportIfWeCannotExecuteOperations())
                yield break;    // re-check if the popup still exists
            if (TryingToInsertIntoItself(ctrl, comp))
                yield break;

            ToolBase.CancelFollowTool();    // e.g. we might have pressed the menu button while following
            PopupDialogTool.StopAllTrackers();

            // The mask covers the row while the tool is in use. reenable hides it again, unless
            // the row has been destroyed by then.
            var tool = GetComponentInChildren<T_PlaceComponent>();
            tool.comp = comp;

            var mask = compItem.Find("Mask").gameObject;
            mask.SetActive(true);
            tool.reenable = () => {
                if (mask)
                    mask.SetActive(false);
            };
            ToolBase.StartUsingTool(tool, ctrl);
        }

        /// <summary>
        /// Holds the geometry read lock while the enumeration runs, releasing it when the
        /// enumeration completes or is disposed. Only direct children of the current group whose
        /// definition refers to cdef_id are yielded.
        /// </summary>
        IEnumerable<GroupGeometry> EnumSelectFromCDefId(int cdef_id) {
            using (var read_access = SceneLoader.Get<Model>().geometry.WaitReadAccess()) {
                var current_ggeom = read_access.CurrentGroup();
                foreach (var ggeom in current_ggeom.children)
                    if (ggeom.gdef.cdef.cdef_id == cdef_id)
                        yield return ggeom;
            }
        }

        IEnumerator ShowMenu(Model.ExternalComponent comp) {
            bool connected = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
            // Counts instances by fully enumerating them, which takes and releases the read lock.
            int count = EnumSelectFromCDefId(comp.id).Count();
            // Replacing needs a connection and at least one unlocked selected component instance.
            bool my = connected && T_Select.EnumUnlockedSelectedComponentInstances().Any();

            var items = new List<PopupMenuItem>();
            items.Add(new PopupMenuItem("rename...", PopupMenuItem.ActionIf(connected, () => StartCoroutine(RenameComponent(comp)))));
            items.Add(new PopupMenuItem("delete", PopupMenuItem.ActionIf(connected, () => DeleteComponent(comp))));
            items.Add(PopupMenuItem.separator);
            items.Add(new PopupMenuItem("select instances" + (count != 0 ? $" ({count})" : ""),
                PopupMenuItem.ActionIf(count > 0, () => StartCoroutine(SelectInstances(PopupDialogCanvas.most_recent_ctrl, comp)))));
            items.Add(new PopupMenuItem("replace selected", PopupMenuItem.ActionIf(my, () => StartCoroutine(ReplaceSelected(PopupDialogCanvas.most_recent_ctrl, comp)))));
            // Returns the menu coroutine itself, so StartCoroutine(ShowMenu(...)) runs the popup.
            return ShowMenuCoroutine(items);
        }

        void DeleteComponent(Model.ExternalComponent comp) {
            var nat = ExecuteOp.GetNativeGroupTransform();
            // The select tool's follow-up message is sent in the same batch, after the delete.
            var msgs = new List<KBase> { new KDeleteComponent { name = comp.name },
                ToolBase.FindTool<T_Select>().apply_delete_component };
            ExecuteOp.ExecuteOperations(nat, msgs);   // no group access to local geometry here
        }

        IEnumerator RenameComponent(Model.ExternalComponent comp) {
            // The keypad starts from the current name, and the rename message is only sent once
            // text is entered.
            return ShowTextKeypadCoroutine(PopupDialogCanvas.most_recent_ctrl, "Rename component", comp.name, (string new_name) => {
                var nat = ExecuteOp.GetNativeGroupTransform();
                var msgs = new List<KBase> { new KRenameComponent { name = comp.name, new_name = new_name },
                    ToolBase.FindTool<T_Select>().apply_rename_component.KeepSelected};
                ExecuteOp.ExecuteOperations(nat, msgs);   // no group access to local geometry here
            });
        }

        /// <summary>
        /// Replaces the current selection with all instances in the current group, then switches to
        /// the select tool if the selection is not already being shown.
        /// </summary>
        IEnumerator SelectInstances(BaroqueUI.Controller ctrl, Model.ExternalComponent comp) {
            yield return null;

            var tsel_ui = SceneLoader.Get<ToolSelectionUI>();
            if (!tsel_ui.CanShowMenuNow())
                yield break;

            var selection = SceneLoader.Get<Selection>();
            selection.ClearSelection();
            foreach (var ggeom in EnumSelectFromCDefId(comp.id))
                selection.AddToSelection(ggeom);

            if (ctrl != null && !tsel_ui.show_selection)
                tsel_ui.ChangeSelectedTool(ctrl, ToolBase.FindTool<T_Select>().GetComponent<GrayTool>());
        }
        
        IEnumerator ReplaceSelected(BaroqueUI.Controller ctrl, Model.ExternalComponent comp) {
            // step 1: gather "the" set of selected objects first.
            // Do not use the Selected bits here, because:
            // (1) this would rely on detecting an incompletely-implemented selection (see above);
            // (2) moreover, the Selected bit on replaced objects is removed by the server.
            
            yield return null;
            if (ExecuteOp.ReportIfWeCannotExecuteOperations())
                yield break;

            if (TryingToInsertIntoItself(ctrl, comp))
                yield break;

            // The set collapses selected instances that share the same GroupDefinition, so each
            // one is picked once. An empty set sends nothing.
            var set = new HashSet<GroupDefinition>();
            foreach (var ggeom in T_Select.EnumUnlockedSelectedComponentInstances())
                set.Add(ggeom.gdef);
            if (set.Count == 0) yield break;

            // step 2: send this whole selection, in a single message, to the server, along with replacement
            // commands.  Re-apply the selection after processing in all cases.
            var nat = ExecuteOp.GetNativeGroupTransform();
            var msgs = new List<KBase>();
            foreach (var gdef in set)
                msgs.Add(new T_Move.KPickGroup { id = gdef.group_id });
            msgs.Add(new KReplaceInstances { name = comp.name });
            msgs.Add(ToolBase.FindTool<T_Select>().apply_replace_component.KeepSelected);
            ExecuteOp.ExecuteOperations(nat, msgs);   // no group access to local geometry here
        }


        // -------------------- callbacks --------------------

        public static void UpdateComponentList(QCommand cmd) {
            // The transform vector list holds three vectors per component: min bounds, max bounds,
            // then the insertion point. Component 1 uses xvecs[3], xvecs[4] and xvecs[5]. names
            // and id_list are parallel to it.
            var all_components = SceneLoader.Get<Model>().all_external_components;
            all_components.Clear();

            var xvecs = QCommand.Vec3dList(cmd.transform);
            for (int i = 0; i < cmd.names.Length; ++i) {
                var bounds = new Bounds();
                bounds.SetMinMax((Vector3)xvecs[3 * i], (Vector3)xvecs[3 * i + 1]);
                all_components.Add(new Model.ExternalComponent {
                    name = cmd.names[i],
                    id = cmd.id_list[i],
                    bounds = bounds,
                    insertion_point = xvecs[3 * i + 2],
                });
            }

            // Rows follow this case-insensitive name order, so a row index is not a component id.
            all_components.Sort((e1, e2) => string.Compare(e1.name, e2.name, ignoreCase: true));

            SettingsDialog.RefreshPage<SettingsComponents>();
        }

        /// <summary>
        /// Destroys every cached texture and forgets all entries, so the next PreparePanel marks
        /// every component pending again. Does nothing if the settings dialog is not open.
        /// </summary>
        public static void ClearComponentExtras() {
            var page = SettingsDialog.GetPage<SettingsComponents>();
            if (page != null) {
                foreach (var extra in page.component_extras.Values)
                    extra.Clear();
                page.component_extras.Clear();
            }
        }

        /// <summary>
        /// Ignores ids with no cache entry. Otherwise it replaces any previous texture and shows
        /// the new one if the row exists. LoadImage resizes the 1×1 texture to the decoded image.
        /// </summary>
        public static void UpdateComponentThumbnail(QCommand cmd) {
            var page = SettingsDialog.GetPage<SettingsComponents>();
            if (page != null) {
                if (!page.component_extras.TryGetValue(cmd.id, out var extra))
                    return;

                var icon = new Texture2D(1, 1);
                icon.LoadImage(cmd._rawdata);

                extra.Clear();
                extra.icon = icon;
                extra.Apply();
            }
        }
    }
}
