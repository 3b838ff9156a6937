/*
 * Builds the layer settings page: a lazily filled scrolling list of layers (called "tags" in the
 * UI) and their folders, with each row's clicks turned into edit operations. PreparePanel rebuilds
 * a folder tree from the flat model layer array and lays out the rows top to bottom by advancing a
 * shared y offset. Each row is handed to the list as a builder callback instead of being
 * instantiated directly. Row callbacks start coroutines for menus, renaming, folder expansion and
 * the apply-layer tool. Visibility changes either set flags locally and notify the connection when
 * the model uses cloud layers, or are sent as hide/show operations. The static
 * current_notes_layer_name marks the layer that notes are drawn with; UpdatedLayerList re-checks
 * it and refreshes the page.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using BaroqueUI;


namespace VRSketch4.Dialog
{
    public class SettingsLayers : PageDlg
    {
        /// <summary>
        /// Parent of the instantiated rows; its width is used both to indent nested rows and to
        /// centre the final add-tag row.
        /// </summary>
        public RectTransform contentRtr;
        public RectTransform layerItemPrefab;
        public Button addLayerPrefab;
        public Text helpText;
        public float marginTop;
        public float marginBottom;
        public float layerItemHeight;
        public float minScroll;
        /// <summary>
        /// Height of the slot reserved after all rows for the add-tag button or the help text.
        /// </summary>
        public float addLayerY;
        public float folderLevelShiftRight;    // in pixels
        public float folderItemHeight;
        /// <summary>
        /// Extra vertical space added after a folder, below its contents when expanded or directly
        /// below the folder row when collapsed.
        /// </summary>
        public float folderEndItemHeight;
        public RectTransform folderItemPrefab;

        /// <summary>
        /// Each K* class below is a serializable operation record whose cmd string is preset. The
        /// other fields carry the arguments, and every sender appends a matching T_Select apply_*
        /// entry before calling ExecuteOp.ExecuteOperations.
        /// </summary>
        [System.Serializable]
        public class KChangeLayer : KBase
        {
            public string cmd = "edit_change_layer";
            public string name;
            public string op;  // "hide" or "show"
        }

        [System.Serializable]
        public class KChangeLFolder : KBase
        {
            public string cmd = "edit_change_layer_folder";
            /// <summary>
            /// Filled from the folder's entity_id, for both plain and recursive hide/show.
            /// </summary>
            public int id;
            public string op;  // "hide" or "show"
        }

        [System.Serializable]
        public class KAddLayer : KBase
        {
            public string cmd = "edit_add_layer";
            public int folder_id;   // 0 for root level
        }

        [System.Serializable]
        public class KDeleteLayer : KBase
        {
            public string cmd = "edit_delete_layer";
            public string name;
            public int remove_geometry;     // 0 or 1
        }

        [System.Serializable]
        public class KRenameLayer : KBase
        {
            public string cmd = "edit_rename_layer";
            public string name;
            public string new_name;
        }

        [System.Serializable]
        public class KLayerTransferNotes : KBase
        {
            public string cmd = "edit_layer_transfer_notes";
            public string old_layer;
            public string new_layer;
        }
       

        /// <summary>
        /// Rebuilds the whole list on every call. Existing list entries and content children are
        /// cleared first, so rows are never duplicated across refreshes.
        /// </summary>
        public override void PreparePanel()
        {
            //
            // Fill the list view
            //
            var ll = contentRtr.GetComponentInParent<MaskVerticalLazyList>();
            ll.ClearItemsList();
            PopulationDlg.DestroyContent(contentRtr);
            Model model = SceneLoader.Get<Model>();
            var conn = SceneLoader.Get<NetworkConn>();
            var layers = model.all_layers;

            // Both flags are captured once here by every row closure, so rows built later still
            // use the values from when the panel was prepared.
            bool can_edit = conn.IsConnectedForEdits();
            bool cloud_layers = model.cloud_layers;

            /* Generate a tree of layers, represented by two structures:

               * 'toplevel_list' is a list of LayerOrFolder, which is conceptually in the root directory.  It
                 contains both the 'Layer' and the 'LFolder' objects.

               * 'tree' is a dict from 'LFolder' folders to lists of 'LayerOrFolder' that represent
                 the contents of the folder.

               'layers[0]' is not stored there; it is always shown first.
            */
            var tree = new Dictionary<Model.LFolder, List<Model.LayerOrFolder>>();
            var toplevel_list = new List<Model.LayerOrFolder>();

            // A null folder means the root and returns toplevel_list; any other folder gets its
            // own list, created on first request, so later calls for the same folder share it.
            List<Model.LayerOrFolder> GetFolderContent(Model.LFolder? folder)
            {
                if (folder == null)
                    return toplevel_list;
                if (!tree.TryGetValue(folder, out var content))
                {
                    content = new List<Model.LayerOrFolder>();
                    tree[folder] = content;
                }
                return content;
            }

            // For each layer except layers[0], the layer is added to its folder's list and then
            // the loop climbs upward, adding each folder to its parent's list only the first time
            // that folder is seen. Example: layer L in folder B inside A adds L to B, B to A and A
            // to the root. A second layer in B is added to B and stops, because B is already in
            // seen.
            var seen = new HashSet<Model.LFolder>();
            for (int i = 1; i < layers.Length; i++)
            {
                Model.LayerOrFolder entry = layers[i];
                while (true)
                {
                    GetFolderContent(entry.folder).Add(entry);
                    if (entry.folder == null || !seen.Add(entry.folder))
                        break;
                    entry = entry.folder;
                }
            }

            // Running bottom edge of the layout, shared by the Add* helpers below; their call
            // order is therefore the vertical order of the rows.
            float ybottom = marginTop;

            // The row is placed at -ypos because the content grows downward. Rows at reclevel 0
            // keep the prefab's horizontal layout. Nested rows are inset from the left while the
            // right edge stays fixed: with reclevel 2 and a shift of 20, the inset is 40 and the
            // width is the content width minus 40.
            void SetPosition(RectTransform tr, int reclevel, float ypos)
            {
                tr.localPosition = new Vector3(0, -ypos, 0);
                if (reclevel > 0)
                {
                    float shift = reclevel * folderLevelShiftRight;
                    tr.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, shift, contentRtr.rect.width - shift);
                }
            }

            // Builds one layer row when the list asks for it and wires its toggle, hover buttons
            // and notes icon to this page's methods.
            GameObject BuildLayerItem(RectTransform parent, float ypos, Model.Layer layer, int reclevel, bool is_first)
            {
                RectTransform layerItem = Instantiate(layerItemPrefab, parent);
                SetPosition(layerItem, reclevel, ypos);

                var label = layerItem.GetComponentInChildren<Text>();
                label.text = layer.DisplayName;
                // Faintness follows RecVisible while the toggle shows self_visible, so a row whose
                // own flag is on can still be drawn faint.
                bool hidden = !layer.RecVisible;
                if (hidden)
                    MakeFaint(label);

                var visible = layerItem.Find("Visible").GetComponent<Toggle>();
                visible.isOn = layer.self_visible;
                // With cloud layers the toggle is always usable. Otherwise it needs an edit
                // connection and is disabled for the first layer.
                visible.interactable = (!is_first && can_edit) || cloud_layers;
                visible.onValueChanged.AddListener(value => ChangeLayerVisibility(
                    is_first, layer, value, recursive: false));
                // A disabled toggle also loses its hint component.
                if (!visible.interactable)
                    visible.GetComponent<HintInPopupDialog>().DestroyComponent();
                if (hidden)
                    MakeFaint(visible.graphic);

                var knob = layerItem.Find("Knob").GetComponent<GraphicWithClick>();
                var knob_image = knob.GetComponentInChildren<Image>();
                knob.onPointerEnter = () => knob_image.color = ColorExtension.CustomizeAlpha(knob.color, 1f);
                knob.onPointerExit = () => knob_image.color = Color.white;
                // The knob opens the layer menu. It stays hidden until the pointer enters the row.
                knob.onPointerDown = () => StartCoroutine(ShowMenu(layer));
                var knob_go = knob.gameObject;
                knob_go.SetActive(false);

                var notes = layerItem.Find("Notes").GetComponent<GraphicWithClick>();
                // Notes icons are not used with cloud layers. Otherwise the icon shows only on the
                // current notes layer, and hovering shows it on other rows at half alpha.
                if (cloud_layers)
                {
                    notes.gameObject.SetActive(false);
                }
                else
                {
                    var layernotes_image = notes.GetComponentInChildren<Image>();
                    layernotes_image.enabled = layer.name == current_notes_layer_name;
                    notes.onPointerEnter = () =>
                    {
                        layernotes_image.enabled = true;
                        layernotes_image.color = layer.name == current_notes_layer_name
                            ? Color.white : ColorExtension.CustomizeAlpha(Color.white, 0.5f);
                    };
                    notes.onPointerExit = () => layernotes_image.enabled = layer.name == current_notes_layer_name;
                    // Makes this layer the notes layer and forces it and its folders visible if it
                    // is hidden. The page refresh is queued through OneShotEvent rather than run
                    // inside the click.
                    notes.onPointerDown = () =>
                    {
                        current_notes_layer_name = layer.name;
                        if (!layer.RecVisible)
                            ChangeLayerVisibility(is_first, layer, true, recursive: true);
                        SceneLoader.OneShotEvent(SettingsDialog.RefreshPage<SettingsLayers>);
                    };
                }

                var group = layerItem.Find("Group").GetComponent<GraphicWithClick>();
                var group_image = group.GetComponentInChildren<Image>();
                group.onPointerEnter = () => group_image.color = ColorExtension.CustomizeAlpha(group.color, 1f);
                group.onPointerExit = () => group_image.color = Color.white;
                // Starts the apply-layer flow with whichever controller last used a popup dialog.
                group.onPointerDown = () => StartCoroutine(ApplyLayer(PopupDialogCanvas.most_recent_ctrl, layerItem, layer));
                var group_go = group.gameObject;
                group_go.SetActive(false);

                Color inactive_color = Color.clear;
                Color active_color = new Color(1f, 1f, 1f, 0.5f);
                var wholeitem = layerItem.GetComponent<GraphicWithClick>();
                // The group button only appears on hover when edits are possible; the knob appears
                // on any hover.
                wholeitem.onPointerEnter = () =>
                {
                    wholeitem.color = active_color;
                    knob_go.SetActive(true);
                    group_go.SetActive(can_edit);
                };
                wholeitem.onPointerExit = () =>
                {
                    wholeitem.color = inactive_color;
                    knob_go.SetActive(false);
                    group_go.SetActive(false);
                };
                wholeitem.color = inactive_color;
                return layerItem.gameObject;
            }

            // Builds one folder row. Unlike layer rows, its toggle depends only on can_edit, even
            // with cloud layers, and it never counts as the first layer.
            GameObject BuildFolderItem(RectTransform parent, float ypos, Model.LFolder folder, int reclevel)
            {
                RectTransform folderItem = Instantiate(folderItemPrefab, parent);
                SetPosition(folderItem, reclevel, ypos);

                var label = folderItem.GetComponentInChildren<Text>();
                label.text = folder.name;
                bool hidden = !folder.RecVisible;
                if (hidden)
                    MakeFaint(label);

                var visible = folderItem.Find("Visible").GetComponent<Toggle>();
                visible.isOn = folder.self_visible;
                visible.interactable = can_edit;
                visible.onValueChanged.AddListener(value => ChangeLayerVisibility(
                    false, folder, value, recursive: false));
                if (!visible.interactable)
                    visible.GetComponent<HintInPopupDialog>().DestroyComponent();
                if (hidden)
                    MakeFaint(visible.graphic);

                var expand_knob = folderItem.Find("Expand").GetComponent<GraphicWithClick>();
                var expand_txt = expand_knob.GetComponentInChildren<Text>();
                // The expand arrow is rotated a quarter turn to mark an expanded folder.
                if (folder.expanded)
                    expand_txt.transform.localRotation = Quaternion.Euler(0, 0, -90);
                expand_knob.onPointerEnter = () => expand_knob.color = ColorExtension.CustomizeAlpha(expand_knob.color, 1f);
                expand_knob.onPointerExit = () => expand_knob.color = ColorExtension.CustomizeAlpha(expand_knob.color, 0f);
                // Expanding toggles folder.expanded and rebuilds the whole page.
                expand_knob.onPointerDown = () => StartCoroutine(ExpandKnobClick(folder));

                var knob = folderItem.Find("Knob").GetComponent<GraphicWithClick>();
                var knob_image = knob.GetComponentInChildren<Image>();
                knob.onPointerEnter = () => knob_image.color = ColorExtension.CustomizeAlpha(knob.color, 1f);
                knob.onPointerExit = () => knob_image.color = Color.white;
                knob.onPointerDown = () => StartCoroutine(ShowFolderMenu(folder));
                var knob_go = knob.gameObject;
                knob_go.SetActive(false);

                Color inactive_color = new Color(0f, 0f, 0f, 0.23f);
                Color active_color = new Color(0f, 0f, 0f, 0.5f);
                var wholeitem = folderItem.GetComponent<GraphicWithClick>();
                wholeitem.onPointerEnter = () =>
                {
                    wholeitem.color = active_color;
                    knob_go.SetActive(true);
                };
                wholeitem.onPointerExit = () =>
                {
                    wholeitem.color = inactive_color;
                    knob_go.SetActive(false);
                };
                wholeitem.color = inactive_color;
                return folderItem.gameObject;
            }

            // Reserves a slot of layerItemHeight and positions the row from the slot's bottom edge
            // when it is built.
            void AddLayerItem(Model.Layer layer, int reclevel, bool is_first)
            {
                float ytop = ybottom;
                ybottom += layerItemHeight;
                ll.AddItem(ytop, ybottom, new MaskVerticalLazyList.Builder(
                    (RectTransform parent, float item_top, float item_bottom) =>
                        BuildLayerItem(parent, item_bottom, layer, reclevel, is_first)));
            }

            // Lays out the folder row, then its children one level deeper if it is expanded, then
            // the end spacing. Example with folder 30, layer 40 and end 10, starting at 100: an
            // expanded folder with two layers takes 100–130, then 130–170 and 170–210, and ends at
            // 220. Collapsed, it ends at 140.
            void AddFolderItem(Model.LFolder folder, int reclevel)
            {
                float ytop = ybottom;
                ybottom += folderItemHeight;
                ll.AddItem(ytop, ybottom, new MaskVerticalLazyList.Builder(
                    (RectTransform parent, float item_top, float item_bottom) =>
                        BuildFolderItem(parent, item_bottom, folder, reclevel)));
                if (folder.expanded)
                    AddFolderContent(folder, reclevel + 1);
                ybottom += folderEndItemHeight;
            }

            // Sorts the folder's list in place before laying it out, so each rebuild shows folders
            // first and then layers, both alphabetically.
            void AddFolderContent(Model.LFolder? parent_folder, int reclevel)
            {
                var content = GetFolderContent(parent_folder);
                content.Sort(CompareLayersAndFolders);
                foreach (Model.LayerOrFolder child in content)
                {
                    switch (child)
                    {
                        case Model.LFolder folder:
                            AddFolderItem(folder, reclevel);
                            break;
                        case Model.Layer layer:
                            AddLayerItem(layer, reclevel, is_first: false);
                            break;
                    }
                }
            }

            // layers[0] always heads the list at indent 0 and is the only row built with is_first
            // set; every other layer comes through the root folder content.
            if (layers.Length >= 1)
                AddLayerItem(layers[0], 0, is_first: true);
            AddFolderContent(null, 0);

            float add_ytop = ybottom;
            ybottom += addLayerY;
            // This builder re-checks IsViewingCloudModel when the row is built, but uses the
            // captured cloud_layers and can_edit. Viewing a cloud model without cloud layers shows
            // the help text instead of the add button.
            ll.AddItem(add_ytop, ybottom, new MaskVerticalLazyList.Builder(
                            (RectTransform parent, float item_top, float item_bottom) =>
                            {
                                Vector3 position = new Vector3(
                                    contentRtr.rect.width * 0.5f, -item_bottom, 0);
                                if (SceneLoader.Get<NetworkConn>().IsViewingCloudModel() && !cloud_layers)
                                {
                                    var txt = Instantiate(helpText, contentRtr);
                                    txt.transform.localPosition = position;
                                    return txt.gameObject;
                                }
                                else
                                {
                                    var btn = Instantiate(addLayerPrefab, contentRtr);
                                    btn.transform.localPosition = position;

                                    // The button adds a new layer at the root level.
                                    btn.onClick.AddListener(() => AddLayer(null));
                                    btn.interactable = can_edit;
                                    return btn.gameObject;
                                }
                            }
                        ));
        }

        /// <summary>
        /// Waits one frame so the toggle and the page rebuild run after the current pointer-down
        /// callback has returned.
        /// </summary>
        IEnumerator ExpandKnobClick(Model.LFolder folder)
        {
            yield return null;
            folder.expanded = !folder.expanded;
            UpdatedLayerList();
        }

        static Color FaintColor(Color c)
        {
            // Passes 0.57 to CustomizeAlpha; MakeFaint applies this to a graphic's current color.
            return ColorExtension.CustomizeAlpha(c, 0.57f);
        }

        static void MakeFaint(Graphic graphic)
        {
            graphic.color = FaintColor(graphic.color);
        }

        /// <summary>
        /// Folders sort before layers. Items of the same kind compare by name, ignoring case in the
        /// current culture. Example: layer "b", folder "A" and layer "a" sort to folder "A", layer
        /// "a", layer "b".
        /// </summary>
        static int CompareLayersAndFolders(Model.LayerOrFolder obj1, Model.LayerOrFolder obj2)
        {
            bool is_folder1 = obj1 is Model.LFolder;
            bool is_folder2 = obj2 is Model.LFolder;
            if (is_folder1 == is_folder2)
                return string.Compare(obj1.name, obj2.name, System.StringComparison.CurrentCultureIgnoreCase);
            return is_folder1 ? -1 : 1;
        }

        /// <summary>
        /// Yields each folder once, ancestors before descendants. From a layer's folder it climbs
        /// and pushes unseen folders, stops at the first folder already seen, then pops them
        /// outermost first. Example: a layer in C inside B inside A yields A, B, C; a later layer
        /// in D inside B yields only D. Layers at the root yield nothing, and a null layer array
        /// yields an empty sequence.
        /// </summary>
        public static IEnumerable<Model.LFolder> EnumLayerFolders()
        {
            Model.Layer[] all_layers = SceneLoader.Get<Model>().all_layers;
            if (all_layers == null)
                yield break;

            HashSet<Model.LFolder> seen = new HashSet<Model.LFolder>();
            Stack<Model.LFolder> stack = new Stack<Model.LFolder>();

            foreach (Model.Layer layer in all_layers)
            {
                Model.LFolder? parent_folder = layer.folder;
                while (parent_folder != null && seen.Add(parent_folder))
                {
                    stack.Push(parent_folder);
                    parent_folder = parent_folder.folder;
                }
                while (stack.Count > 0)
                    yield return stack.Pop();
            }
        }

        /// <summary>
        /// Same climb as EnumLayerFolders, but the layer is pushed first, so it comes out after any
        /// newly seen ancestors. Every layer is yielded, including layers[0].
        /// </summary>
        public static IEnumerable<Model.LayerOrFolder> EnumLayersAndFolders()
        {
            Model.Layer[] all_layers = SceneLoader.Get<Model>().all_layers;
            if (all_layers == null)
                yield break;

            HashSet<Model.LFolder> seen = new HashSet<Model.LFolder>();
            Stack<Model.LayerOrFolder> stack = new Stack<Model.LayerOrFolder>();

            foreach (Model.Layer layer in all_layers)
            {
                stack.Push(layer);
                Model.LFolder? parent_folder = layer.folder;
                while (parent_folder != null && seen.Add(parent_folder))
                {
                    stack.Push(parent_folder);
                    parent_folder = parent_folder.folder;
                }
                while (stack.Count > 0)
                    yield return stack.Pop();
            }
        }

        /// <summary>
        /// Shows the row's mask, waits until the trigger is released or the controller is gone, and
        /// gives up if the controller is gone or if ReportIfWeCannotExecuteOperations returns true.
        /// </summary>
        IEnumerator ApplyLayer(BaroqueUI.Controller ctrl, Transform layerItem, Model.Layer layer)
        {
            yield return null;      // wait one frame for stability

            var mask = layerItem.Find("Mask").gameObject;
            mask.SetActive(true);
            while (ctrl && ctrl.triggerPressed)
                yield return null;
            if (!ctrl || ExecuteOp.ReportIfWeCannotExecuteOperations())
                yield break;

            // Any follow tool and popup trackers are stopped before the apply-layer tool takes the
            // controller.
            ToolBase.CancelFollowTool();
            PopupDialogTool.StopAllTrackers();

            var tool = GetComponentInChildren<T_ApplyLayer>();
            tool.StartTool(layer);
            // The mask is hidden again when the tool re-enables. The check skips a mask whose row
            // has since been destroyed by a rebuild.
            tool.reenable = () =>
            {
                if (mask)
                    mask.SetActive(false);
            };
            ToolBase.StartUsingTool(tool, ctrl, wait_for_press_and_release: true);
        }

        /// <summary>
        /// Two paths. With cloud layers the flags change locally and the connection is told to
        /// update. Otherwise, with an edit connection, hide/show operations are sent; the first
        /// layer is skipped there. With neither, nothing happens.
        /// </summary>
        private void ChangeLayerVisibility(bool layer0, Model.LayerOrFolder layer_or_folder, bool visibility,
                                            bool recursive)
        {
            if (SceneLoader.Get<Model>().cloud_layers)
            {
                layer_or_folder.self_visible = visibility;

                // A recursive show also turns on every ancestor folder, so the item is actually
                // visible and not only self-visible.
                if (visibility && recursive)
                {
                    for (var folder = layer_or_folder.folder; folder != null; folder = folder.folder)
                        folder.self_visible = visibility;
                }
                SceneLoader.Get<NetworkConn>().ChangeVisibleLayers();
                return;
            }

            if (SceneLoader.Get<NetworkConn>().IsConnectedForEdits())
            {
                if (layer0)
                    return;

                string operation = visibility ? "show" : "hide";
                var tr = ExecuteOp.GetNativeGroupTransform();
                var ops = new List<KBase>();

                switch(layer_or_folder)
                {
                    case Model.Layer layer:
                        ops.Add(new KChangeLayer { name = layer.name, op = operation });
                        break;
                    case Model.LFolder folder:
                        ops.Add(new KChangeLFolder { id = folder.entity_id, op = operation });
                        break;
                    // Any other LayerOrFolder type returns without sending anything.
                    default:
                        return;
                }

                // Mirrors the cloud branch: ancestor folders get their own show operations,
                // ordered after the item itself.
                if (visibility && recursive)
                {
                    for (var folder = layer_or_folder.folder; folder != null; folder = folder.folder)
                        ops.Add(new KChangeLFolder { id = folder.entity_id, op = operation });
                }

                var select_tool = ToolBase.FindTool<T_Select>();
                // The T_Select apply entry matching the direction is appended after the change
                // operations.
                ops.Add(visibility? select_tool.apply_show_layer : select_tool.apply_hide_layer);
                ExecuteOp.ExecuteOperations(tr, ops, ExecuteOp.BlinkSelected.Ignore);
            }
        }

        /// <summary>
        /// folder_id is 0 for the root level, otherwise the folder's entity_id.
        /// </summary>
        void AddLayer(Model.LFolder? in_folder=null)
        {
            var tr = ExecuteOp.GetNativeGroupTransform();
            var ops = new List<KBase>
            {
                new KAddLayer
                {
                    folder_id = in_folder != null ? in_folder.entity_id : 0,
                },
                ToolBase.FindTool<T_Select>().apply_add_layer
            };
            ExecuteOp.ExecuteOperations(tr, ops, ExecuteOp.BlinkSelected.Ignore);
        }

        /// <summary>
        /// Builds the layer menu. Rename and delete need an edit connection and a layer not named
        /// "Layer0". Both transfer entries need a current notes layer that differs from this one,
        /// and the hints explain which condition failed. Returns ShowMenuCoroutine's enumerator, so
        /// the caller's StartCoroutine drives it.
        /// </summary>
        IEnumerator ShowMenu(Model.Layer layer)
        {
            bool valid = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
            bool allow_modif = layer.name != "Layer0" && valid;
            bool ok1 = false;
            // Shown in the transfer labels when no valid target layer applies.
            string current_layer = "—";
            string hint1, hint2;

            if (!valid)
            {
                hint1 = hint2 = "Cannot tag notes inside cloud models";
            }
            else if (string.IsNullOrEmpty(current_notes_layer_name))
            {
                hint1 = hint2 = "Invalid current tag";
            }
            else if (layer.name == current_notes_layer_name)
            {
                hint1 = hint2 = $"First select the target tag by\nmoving the icon 'Draw notes with this tag'";
            }
            else
            {
                ok1 = true;
                current_layer = current_notes_layer_name;
                hint1 = $"Notes with this tag are changed to\nget the currently selected tag";
                hint2 = $"Notes with the currently selected tag\nare changed to get this tag";
            }

            return ShowMenuCoroutine(new List<PopupMenuItem> {
                new PopupMenuItem(
                    "rename...",
                    PopupMenuItem.ActionIf(allow_modif, () => StartCoroutine(RenameLayer(layer))),
                    null),

                new PopupMenuItem(
                    "delete tag, move content to Untagged",
                    PopupMenuItem.ActionIf(allow_modif, () => DeleteLayer(layer, remove_geometry: false)),
                    null),

                new PopupMenuItem(
                    "delete tag, delete content",
                    PopupMenuItem.ActionIf(allow_modif, () => DeleteLayer(layer, remove_geometry: true)),
                    null),

                PopupMenuItem.separator,

                new PopupMenuItem(
                    $"move notes from '{layer.DisplayName}' to '{Model.Layer.Display(current_layer)}'",
                    PopupMenuItem.ActionIf(ok1, () => TransferNotes(layer.name, current_layer)),
                    hint1),

                new PopupMenuItem(
                    $"move notes from '{Model.Layer.Display(current_layer)}' to '{layer.DisplayName}'",
                    PopupMenuItem.ActionIf(ok1, () => TransferNotes(current_layer, layer.name)),
                    hint2)
            });
        }

        /// <summary>
        /// The first item has no action and only carries its hint; the second adds a layer inside
        /// this folder.
        /// </summary>
        IEnumerator ShowFolderMenu(Model.LFolder folder)
        {
            return ShowMenuCoroutine(new List<PopupMenuItem> {
                new PopupMenuItem(
                    "cannot edit folders for now",
                    null,
                    "Not implemented: making new folders or\nreorganizing tags inside folders"),

                new PopupMenuItem(
                    "add new tag inside folder",
                    () => AddLayer(folder),
                    null)
            });
        }

        /// <summary>
        /// remove_geometry is sent as 1 or 0, choosing between deleting the content and moving it
        /// to Untagged, as the menu labels say.
        /// </summary>
        void DeleteLayer(Model.Layer layer, bool remove_geometry)
        {
            var tr = ExecuteOp.GetNativeGroupTransform();
            var ops = new List<KBase>
            {
                new KDeleteLayer
                {
                    name = layer.name,
                    remove_geometry = remove_geometry ? 1 : 0,
                },
                ToolBase.FindTool<T_Select>().apply_delete_layer
            };
            ExecuteOp.ExecuteOperations(tr, ops, ExecuteOp.BlinkSelected.Ignore);
        }

        /// <summary>
        /// Opens a keypad prefilled with the current name. The callback renames from the captured
        /// layer.name and uses the KeepSelected variant of the apply entry.
        /// </summary>
        IEnumerator RenameLayer(Model.Layer layer)
        {
            return ShowTextKeypadCoroutine(PopupDialogCanvas.most_recent_ctrl, "Rename Tag", layer.name, new_name =>
            {
                var tr = ExecuteOp.GetNativeGroupTransform();
                var ops = new List<KBase>
                {
                    new KRenameLayer
                    {
                        name = layer.name, new_name = new_name,
                    },
                    ToolBase.FindTool<T_Select>().apply_rename_layer.KeepSelected
                };
                ExecuteOp.ExecuteOperations(tr, ops, ExecuteOp.BlinkSelected.Ignore);
            });
        }

        /// <summary>
        /// Moves notes from old_layer to new_layer; ShowMenu calls it in both directions.
        /// </summary>
        void TransferNotes(string old_layer, string new_layer)
        {
            var tr = ExecuteOp.GetNativeGroupTransform();
            var ops = new List<KBase>
            {
                new KLayerTransferNotes
                {
                    old_layer = old_layer,
                    new_layer = new_layer
                },
                ToolBase.FindTool<T_Select>().apply_layer_transfer_notes
            };
            ExecuteOp.ExecuteOperations(tr, ops, ExecuteOp.BlinkSelected.Ignore);
        }

        /// <summary>
        /// Static, so it is shared by every instance and survives page rebuilds. Null or empty
        /// means no notes layer is chosen.
        /// </summary>
        public static string? current_notes_layer_name;

        /// <summary>
        /// Called after the layer list or expansion state changes. It keeps
        /// current_notes_layer_name pointing at a visible layer, falling back to layers[0], and
        /// then refreshes this page.
        /// </summary>
        public static void UpdatedLayerList()
        {
            var layers = SceneLoader.Get<Model>().all_layers;

            /* First, check if 'current_notes_layer_name' has become invisible; if so, clear it */
            if (!string.IsNullOrEmpty(current_notes_layer_name))
            {
                bool visible = false;
                for (int i = 0; i < layers.Length; ++i)
                    if (layers[i].name == current_notes_layer_name)
                    {
                        visible = layers[i].RecVisible;
                        break;
                    }
                // A name that is no longer in the layer list leaves visible false, so it is
                // cleared just like a hidden layer.
                if (!visible)
                    current_notes_layer_name = null;
            }

            /* Then, if 'current_notes_layer_name' is still None,
               set it to the first layer of 'layers' */
            if (current_notes_layer_name == null && layers.Length > 0)
                current_notes_layer_name = layers[0].name;

            /* Finally we make sure that the dialog shows the updated values */
            SettingsDialog.RefreshPage<SettingsLayers>();
        }
    }
}
