using BaroqueUI;
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// This is a dynamic list of the materials of a given "catalog", which can be
    /// the materials owned by the user, or the materials owned by the model author,
    /// or the materials available default_materials, or the materials imported from
    /// a file by the user.
    /// </summary>
    public abstract class MaterialBaseContent : MonoBehaviour
    {
        //-----------------------------------------
        // Prefabs and configuration.  These really only work well if set as: anchor/pivot on the middle top;
        // sphere size 0.07; sphere distances 0.09; extraY 0.04; arrow is 0.05x0.05.
        //
        public MaterialSphere spherePrefab;        // The button representing a material sphere
        public Transform sphereCurrentPrefab;      // The white/pink border/layer on the button of the current material
        public Transform sphereHighlightPrefab;    // The grey/colored border/layer on the button that is highlighted
        public Vector2 gridMin;             // Distance in X between spheres in the list, and minimum distance in Y between spheres
        public float extraY;                // Additional offset in Y
        public Material sphereHighlightMat;         // Highlighted border material
        public Material sphereHighlightPressedMat;  // Highlighted border material when clicking on the controller
        public Material sphereHighlightCurMat;      // Highlighted border material when it's the current selected material
        public Material defaultBackMat;             // Material of the button of the default material
        private bool controller_pressed;   // True if the material is hovered over w/the pressed controller
        private bool from_far_away;        // True if the highlight comes from a ray pointing from afar
        private MaskVerticalLazyList ll;   // The lazy list containing this UI


        //-----------------------------------------
        // Material "database", as a dictionary from the SourceMaterial to its integer index in the list.
        //
        protected SourceMaterial[] srcmats;     // This array of all the materials of the given catalog
        /// <summary>
        /// Maps each material to its index in srcmats. It is rebuilt only by UpdateMatList, so
        /// indices go stale until the next rebuild.
        /// </summary>
        protected readonly Dictionary<SourceMaterial, int> srcmats_dict = new Dictionary<SourceMaterial, int>();

        
        //-----------------------------------------
        // Configuration of the list.  'srcmats' is layed out starting from the left, in rows of 'columns' items
        // of width 'colwidth'.  That is, an item at index 'i' is in column 'i % columns', starting from the left.
        // Both fields 'columns' and 'colwidth' are always synchronized with the current width of the panel widget.
        //
        private struct LayoutInfo
        {
            public int columns;
            public float colwidth;
        }

        private LayoutInfo layout;      // source-of-truth for both 'columns' and 'colwidth'.


        //-----------------------------------------
        // The file open dialog used to choose file names for textures for a selected sphere
        // The particular folder being shown is remembered in this static variable.
        //
        static FileOpenDialog.FolderContext texture_ctx;    // Shared folder contents

        /// <summary>
        /// This must match the layer of the sphere prefab's collider, or TryPickMaterialFromRay
        /// finds nothing.
        /// </summary>
        private const int MaterialSphereLayer = 11;




        /**************************************************************************

         *                        Implementation Details

         */


        protected abstract SourceMaterial[] PageFetchMats();    // Fetch the current list of materials
        protected abstract void GetMaterialThumbnail(SourceMaterial srcmat, out Color color, out Texture texture);
        protected abstract int PageCurrentIndex();  // The current material's index (-1 if unknown)
        protected static Materials materials { get { return SceneLoader.Get<Materials>(); } }


        /// <summary>
        /// Update the material list upon enabling this GameObject.
        /// </summary>
        void Start()
        {
            this.ll = GetComponentInParent<MaskVerticalLazyList>();
            UpdateMatList();
        }

        void OnEnable()
        {
            UpdateMatList();
        }




        //-------------------------------------------------------------------------------

        /// <summary>
        /// Call when a material is updated after coming from the network
        /// </summary>
        /// <param name="srcmat"></param>
        protected void PageUpdateMat(SourceMaterial srcmat)
        {
            int index;
            if (this.srcmats_dict.TryGetValue(srcmat, out index))
                PageUpdateMat(index);
        }

        private void PageUpdateMat(int index)
        {
            if (this.ll)
                this.ll.RebuildItem(index);    /* Items may have changed ! */

        }



        //-------------------------------------------------------------------------------
        // List of materials

        /// <summary>
        /// Returns the X position in the panel for the 'ix'-th item of its row.
        /// </summary>
        float XPositionForItemInColumn(int ix) => layout.colwidth * (ix + 0.5f);

        /// <summary>
        /// Build a UI button for the material number 'material_index'.
        /// </summary>
        GameObject BuildSphere(RectTransform parent, int material_index, SourceMaterial srcmat)
        {
            var sphere = Instantiate(this.spherePrefab, parent);
            sphere.materialIndex = material_index;
            sphere._srcmat = srcmat;
            // Only the default material at index 0 uses the dedicated back material, and only when
            // one is configured.
            if (srcmat.is_default_material && material_index == 0 && this.defaultBackMat != null)
            {
                sphere.material = this.defaultBackMat;
            }
            else
            {
                Color color;
                Texture texture;
                this.GetMaterialThumbnail(srcmat, out color, out texture);
                // Thumbnails with an alpha below 0.005, such as special-passthrough materials
                // (alpha 0), are replaced by a fixed grey at alpha 0.005 with no texture.
                if (color.a < 0.005f)
                {
                    color = new Color(0.5f, 0.5f, 0.5f, 0.005f);
                    texture = null;
                }
                sphere.color = color;
                sphere.materialTexture = texture;
            }

            // Row and column come from the flat index. Index 7 with 4 columns gives row 1, column
            // 3, so y = -tileY*1.5 - extraY.
            int line = Math.DivRem(material_index, layout.columns, out int column);

            var tileY = gridMin.y;
            sphere.rectTransform.localPosition = new Vector3(
                XPositionForItemInColumn(column),
                -tileY * (line + 0.5f) - extraY,
                sphere.rectTransform.localPosition.z);
            UpdateSphereBorders(sphere);

            return sphere.gameObject;
        }

        /// <summary>
        /// Instantiate a border prefab as a child of the sphere button, centered on it.
        /// </summary>
        static Transform RenderSphereButtonBorder(MaterialSphere sphere, Transform prefab)
        {
            var border = Instantiate(prefab, sphere.rectTransform);
            border.localPosition = Vector3.zero;
            return border;
        }

        void UpdateSphereBorders(int index)
        {
            GameObject go;
            if (this.ll && this.ll.TryGetGameObject(index, out go))
                UpdateSphereBorders(go.GetComponent<MaterialSphere>());
        }

        void UpdateSphereBorders(MaterialSphere sphere)
        {
            int material_index = sphere.materialIndex;
            // If the button is the currently chosen material, set a white/pink border
            if (material_index == this.index_in_array)
            {
                if (sphere._border_current == null)
                    sphere._border_current = RenderSphereButtonBorder(sphere, this.sphereCurrentPrefab);
            }
            else
            {
                if (sphere._border_current != null)
                {
                    sphere._border_current.gameObject.DestroyGameObject();
                    sphere._border_current = null;
                }
            }

            // If there was a previous highlighted sphere, remove it
            if (sphere._border_highlight != null)
            {
                sphere._border_highlight.gameObject.DestroyGameObject();
                sphere._border_highlight = null;
            }

            // If the button is the selected or the currently highlighted sphere
            if (material_index == this.selected_index || (material_index == 0 && !from_far_away))
            {
                bool highlighted = material_index == this.selected_index;
                var border_highlight = RenderSphereButtonBorder(sphere, this.sphereHighlightPrefab);
                sphere._border_highlight = border_highlight;
                var msphere = border_highlight.GetComponent<MaterialSphere>();
                if (highlighted)
                {
                    if (this.selected_index == this.index_in_array)
                        msphere.enabled = false;
                    // Raising the sphere to last sibling makes uGUI draw it on top of its
                    // neighbours. This is deferred to a one-shot event, and the sphere may be
                    // destroyed by the lazy list before then, hence the Unity null check.
                    SceneLoader.OneShotEvent(() =>
                    {
                        if ((bool)sphere)
                            sphere.transform.SetAsLastSibling();
                    });
                    msphere.material = (
                        this.controller_pressed ? this.sphereHighlightPressedMat :
                        IsCurrent(this.selected_index) ? this.sphereHighlightCurMat :
                        this.sphereHighlightMat);
                }
                else
                    msphere.DestroyComponent();
                var srcmat2 = sphere._srcmat;
                

                // Keep the knob of the border highlight inside the right side of the panel.
                Vector3 pos;
                float xleft = 0f;
                float xright = ((RectTransform)transform).rect.width;
                // Sphere 0 uses a "ButtonPlus" child instead of "Knob". A GraphicWithClick knob
                // opens the menu. Otherwise the knob is a Button that duplicates while connected,
                // or it is removed when not connected.
                var knob = (RectTransform)border_highlight.Find(material_index > 0 ? "Knob" : "ButtonPlus");
                if (knob != null)
                {
                    knob.gameObject.SetActive(!from_far_away);
                    pos = transform.InverseTransformPoint(knob.position);
                    var knob_x = pos.x;
                    if (knob_x > xright)
                    {
                        pos.x = xright;
                        knob.position = this.transform.TransformPoint(pos);
                    }
                    var knob2 = knob.GetComponent<GraphicWithClick>();
                    if (knob2 != null)
                    {
                        Image knob_image = knob.GetComponentInChildren<Image>();
                        // These are assignments, not additions. They do not stack, because the
                        // border is instantiated fresh on every refresh.
                        knob2.onPointerEnter = () => knob_image.color = knob2.color.CustomizeAlpha(1f);
                        knob2.onPointerExit = () => knob_image.color = Color.white;
                        knob2.onPointerDown = () => StartCoroutine(ShowMenu(srcmat2));
                    }
                    else if (SceneLoader.Get<NetworkConn>().IsConnectedForEdits())
                    {
                        var b = knob.GetComponent<Button>();
                        b.onClick.AddListener(() => DuplicateMaterial(srcmat2));
                    }
                    else
                        knob.gameObject.DestroyGameObject();
                }

               
                // If this is the selected sphere, show the name of the material next to the
                // highlight; otherwise remove the texts.

                var textComponents  = new List<Text>();
                // Text children are collected from last to first, so textComponents[0] is the last
                // Text child. The highlighted case below requires at least one Text in the
                // highlight prefab.
                for (int i = border_highlight.transform.childCount - 1; i >= 0; --i)
                {
                    var text_component = border_highlight.GetChild(i).GetComponent<Text>();
                    if (text_component != null)
                        textComponents.Add(text_component);
                }
                if (highlighted)
                {
                    foreach (var text_component in textComponents)
                        text_component.text = srcmat2.display_name;

                    // Half the text's preferred size plus padding, converted below from the text's
                    // space into this panel's space. It is used as a half-extent for clamping.
                    float maxwidth = textComponents[0].preferredWidth * 0.5f + 20f;
                    float maxheight = textComponents[0].preferredHeight * 0.5f + 5f;
                    bool need_move = true;
                    Vector2 size = base.transform.InverseTransformVector(textComponents[0].transform.TransformVector(
                        new Vector3(maxwidth, maxheight, 0)));
                    pos = transform.InverseTransformPoint(textComponents[0].transform.position);
                    // Text that overflows on the left, or is wider than the whole panel, is pinned
                    // to the left edge. Text that overflows only on the right is pinned to the
                    // right edge.
                    if (pos.x - size.x < xleft || size.x * 2 >= xright - xleft)
                        pos.x = xleft + size.x;
                    else if (pos.x + size.x > xright)
                        pos.x = xright - size.x;
                    else
                        need_move = false;

                    // This is the bottom of the visible parent area in this panel's local
                    // coordinates. It follows the scroll offset given by this panel's
                    // localPosition.y.
                    float ybottom = -transform.localPosition.y - ((RectTransform)transform.parent).rect.height;
                    if (pos.y - size.y < ybottom)
                    {
                        pos.y = ybottom + size.y;
                        need_move = true;
                    }

                    if (need_move)
                    {
                        var delta = transform.TransformPoint(pos) - textComponents[0].transform.position;
                        foreach (var text_component in textComponents)
                        {
                            text_component.transform.position += delta;
                            pos = text_component.transform.localPosition;
                            // After the move, a text is never left above its local origin.
                            if (pos.y > 0)
                            {
                                pos.y = 0;
                                text_component.transform.localPosition = pos;
                            }
                        }
                    }
                }
                else
                {
                    foreach (var text_component in textComponents)
                        text_component.gameObject.DestroyGameObject();
                }
            }
        }


        /// <summary>
        /// This creates the list of buttons for the material "catalog".
        /// </summary>
        public void UpdateMatList()
        {
            // On the first enable, OnEnable runs before Start, while 'll' is still null. That call
            // returns here, and Start does the real first build.
            if (!this.gameObject.activeInHierarchy)
                return;
            if (!this.ll)
                return;

            this.srcmats = PageFetchMats();     // The "database"

            srcmats_dict.Clear();
            {
                // If a material appears twice, the dictionary keeps its last index.
                for (int i = 0; i < this.srcmats.Length; i++)
                    this.srcmats_dict[this.srcmats[i]] = i;
                // This is set before any sphere is built, because BuildSphere reads it through
                // UpdateSphereBorders to draw the current-material border.
                this.index_in_array = PageCurrentIndex();
            }
            UpdateLayout();

            float tileY = gridMin.y;
            float bandStart = this.extraY;
            float bandEnd = this.extraY + tileY;
            // Each row of 'columns' items gets the vertical band [extraY + row*tileY, extraY +
            // (row+1)*tileY]. This must match the Y centre used in BuildSphere. For example, with
            // tileY 0.09 and extraY 0.04, row 1 spans 0.13..0.22 and its centre is 0.175.
            int nextBandAtItemIndex = layout.columns;

            this.ll.ClearItemsList();
            for (int i = 0; i < this.srcmats.Length; ++i)
            {
                if (i == nextBandAtItemIndex)
                {
                    bandStart = bandEnd;
                    bandEnd += tileY;
                    nextBandAtItemIndex += layout.columns;
                }
                int material_index = i;
                var srcmat = this.srcmats[i];
                // The lambda captures the per-iteration copies material_index and srcmat. It must
                // not capture 'i', which is one variable shared by all iterations and would equal
                // srcmats.Length by the time an item is built.
                this.ll.AddItem(bandStart, bandEnd,
                    new MaskVerticalLazyList.Builder((RectTransform parent, float _, float _) => this.BuildSphere(parent, material_index, srcmat)));
            }            
        }

        /// <summary>
        /// Update the current material in response to a network update.  Does not rearrange the buttons.
        /// </summary>
        public void UpdateCurrentMaterial()
        {
            if (!this.gameObject.activeInHierarchy)
                return;
            if (!this.ll)
                return;
            int old_index = this.index_in_array;
            this.index_in_array = PageCurrentIndex();
            // The new current item is rebuilt. The old one only has its borders refreshed.
            PageUpdateMat(this.index_in_array);
            if (old_index != this.index_in_array)
                UpdateSphereBorders(old_index);
            this.ll.ScrollToBringItemIntoView(this.index_in_array);
        }

        void UpdateLayout()
        {
            float width = ((RectTransform)transform).rect.width;
            // Column count comes from the panel width. A width of 0.4 with gridMin.x 0.09 gives 4
            // columns. The clamp to 1 keeps the DivRem in BuildSphere and the '%' in
            // OnRectTransformDimensionsChange from dividing by zero on a zero-width panel.
            int columns = (int)(width / gridMin.x);
            if (columns < 1) columns = 1;
            int nmats = this.srcmats != null ? this.srcmats.Length : 0;
            if (columns <= nmats || nmats == 0)
            {
                layout.colwidth = width / columns;
            }
            else
            {
                // With fewer materials than columns, the column width is widened so the few
                // spheres spread out. For example, gridMin.x 0.09 with 2 materials gives a
                // colwidth of 0.135, placing them at x 0.0675 and 0.2025. 'columns' keeps the
                // width-based count.
                layout.colwidth = gridMin.x * (nmats + 1) / nmats;
            }
            layout.columns = columns;
        }

        void OnRectTransformDimensionsChange()
        {
            if (ll == null)
                return;
            int ncolumns = layout.columns;
            UpdateLayout();
            // A different column count changes every row band, so the lazy list must be rebuilt.
            // With the same count only colwidth can differ, so realized spheres just get a new X.
            if (layout.columns != ncolumns)
            {
                UpdateMatList();
                return;
            }
            foreach (var (materialIndex, sphere) in ll.EnumCurrentlyRealizedGameObjects())
            {
                RectTransform rt = (RectTransform)sphere.transform;
                var pos = rt.localPosition;
                pos.x = XPositionForItemInColumn(materialIndex % layout.columns);
                rt.localPosition = pos;
            }
        }




        //-------------------------------------------------------------------------------
        // Menu and editing

        /// <summary>
        /// Returns true if the material at 'index' is the currently selected material.
        /// </summary>
        bool IsCurrent(int index)
        {
            // 'index' must be within srcmats. The comparison is against the material selected in
            // the bucket.
            return this.srcmats[index] == materials.GetSelectedMaterial();
        }

        int selected_index = -1;                // <0 if none
        int index_in_array = -1;                // Index of the current material, or <0 for unknown

        IEnumerator ShowMenu(SourceMaterial srcmat)
        {
            // The controller is captured before yielding because most_recent_ctrl can change
            // during the skipped frame.
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            // We can't show the menu now: we are coming from the deeply-nested RaycastOneCanvas which
            // is a "sub-event" in the middle of Update(), and allow the dialog to properly give
            // its own events for the next frame.
            yield return null;
            if (ctrl == null)
                yield break;

            bool conn = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
            // Only materials that are neither the default nor imported from an external file are
            // editable. Colour editing additionally requires no texture. Copy needs only a
            // connection.
            bool active = !srcmat.is_default_material && srcmat.external_file_name == null;
            bool edit_color = active && !srcmat.has_texture;
            var dlg = GetComponentInParent<MaterialsDialog>();
            var cmds = new List<PopupMenuItem>();
            cmds.Add(new PopupMenuItem("copy material", dlg.duplicateIcon, new Color(0f, 0.75f, 0f),
                PopupMenuItem.ActionIf(conn, () => DuplicateMaterial(srcmat))));
            cmds.Add(new PopupMenuItem("delete material",
                PopupMenuItem.ActionIf(conn & active, () => DeleteMaterial(srcmat))));
            cmds.Add(PopupMenuItem.separator);
            cmds.Add(new PopupMenuItem("rename...",
                PopupMenuItem.ActionIf(conn & active, () => StartCoroutine(RenameSrcMat(srcmat)))));
            cmds.Add(new PopupMenuItem("change color...", dlg.changeColorIcon, new Color(0.75f, 0f, 0f),
                PopupMenuItem.ActionIf(conn & edit_color, () => StartCoroutine(EditColor(srcmat)))));
            cmds.Add(new PopupMenuItem("load texture...",
                PopupMenuItem.ActionIf(conn & active, () => StartCoroutine(EditTexture(srcmat)))));
            cmds.Add(new PopupMenuItem("remove texture",
                PopupMenuItem.ActionIf(conn & active & srcmat.has_texture, () => SetTextureFileName(srcmat, null))));
            // Special passthrough and add-to-quick-palette are available offline. The passthrough
            // change is only sent to other users when connected.
            cmds.Add(new PopupMenuItem("special passthrough", PopupMenuItem.CheckedIf(srcmat.SpecialPassthrough),
                PopupMenuItem.ActionIf(active, () =>
                {
                    srcmat.SpecialPassthrough = !srcmat.SpecialPassthrough;
                    if(!srcmat.SpecialPassthrough)
                    {                        
                        // Passthrough is encoded as colour alpha 0. Turning it off always restores
                        // alpha 1, not any earlier alpha.
                        srcmat.color = srcmat.color.CustomizeAlpha(1f);
                    }
                    else
                    {
                        srcmat.color = srcmat.color.CustomizeAlpha(0f);
                    }
                    materials.UpdateSolidColor(srcmat, false);
                    // Update UI and local caches right away
                    PageUpdateMat(srcmat);
                    // Send to other users
                    if (SceneLoader.Get<NetworkConn>().IsConnectedForEdits())
                        ExecuteRenameMaterial(srcmat, update_color: true);
                }), "Experimental: faces with this material will show the\npassthrough (if actived in Settings, Rendering).\nUsed to add virtual windows in a real passthrough:\naround the virtual window, put a virtual wall with\na 'special passthrough' material.  You may also\napply this material to the outside of a box all\naround the landscape beyond the window; doing so\nmakes a hole in the room-depth passthrough (if enabled)."));
            cmds.Add(PopupMenuItem.separator);
            cmds.Add(new PopupMenuItem("add to quick palette", dlg.quickPaletteIcon, new Color(0f, 0f, 0.75f),
                PopupMenuItem.ActionIf(active, () => TakeMaterial(srcmat, add_quick_access: true)), tooltip:
                    "The quick palette is the list of\nthe 11 most recent materials shown\nabove the paint bucket in the tools."));
            PopupMenu.ShowPopup(ctrl, cmds, 0f, true, transform);
            // The cursor is hidden only after the popup has been shown.
            GetComponentInParent<PopupDialogCanvas>().HideCursor(ctrl);                                // do it now
        }

        private static void TakeMaterial(SourceMaterial srcmat, bool add_quick_access = false)
        {
            var pbucket = ToolBase.FindTool<T_Bucket>();
            pbucket.ActionTakeMaterial(srcmat);
            if (add_quick_access)
                materials.AddQuickAccessMaterial(srcmat);
        }

        [Serializable]
        public class KRenameMaterial : KBase
        {
            public string name;
            public string new_display_name;
            public string cmd = "edit_rename_material";
        }
        private static void ExecuteRenameMaterial(SourceMaterial srcmat, bool update_color=false)
        {
            var operations = new List<KBase>();
            // The edit records come first and the bucket's apply operation last, as in every other
            // edit sent from this class.
            operations.Add(new KRenameMaterial {
                name = srcmat.name,
                new_display_name = srcmat.display_name,
            });
            if (update_color)
                operations.Add(MakeKColorMaterial(srcmat, srcmat.color));
            operations.Add(ToolBase.FindTool<T_Bucket>().apply_rename_material);
            SceneLoader.Get<NetworkConn>().ExecuteOperations(operations);
        }

        private IEnumerator RenameSrcMat(SourceMaterial srcmat)
        {
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            // We can't show the menu now: we are coming from the deeply-nested RaycastOneCanvas which
            // is a "sub-event" in the middle of Update(), and allow the dialog to properly give
            // its own events for the next frame.
            yield return null;
            if (ctrl == null)
                yield break;

            TextKeypad.OpenKeypad(ctrl, "Rename Material", srcmat.display_name,
                (string new_display_name) =>
                {
                    srcmat.display_name = new_display_name;
                    ExecuteRenameMaterial(srcmat);
                    // A renamed material is also put into the paint bucket.
                    TakeMaterial(srcmat);
                }, transform);
            GetComponentInParent<PopupDialogCanvas>().HideCursor(ctrl);                                // do it now
        }


        /*
        Set color of material "name" to the "color" RGB value (as a u32 binary-encoded value),
        multiplied by the "alpha" value which is here usually equal to 1.
        */
        [Serializable]
        public class KColorMaterial : KBase
        {
            public string name;
            public uint color;
            public float alpha;
            public string cmd = "edit_color_material";
        }

        static KColorMaterial MakeKColorMaterial(SourceMaterial srcmat, Color new_color)
        {
            // RGB is packed into a uint. Alpha travels separately in 'alpha'.
            var color = KApplyGeometry.ColRGB(new_color);
            var alpha = new_color.a;
            return new KColorMaterial
            {
                name = srcmat.name,
                color = color,
                alpha = alpha,
            };
        }

        IEnumerator EditColor(SourceMaterial srcmat)
        {
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            // We can't show the menu now: we are coming from the deeply-nested RaycastOneCanvas which
            // is a "sub-event" in the middle of Update(), and allow the dialog to properly give
            // its own events for the next frame.
            yield return null;
            if (ctrl == null)
                yield break;
            // Textured materials are never recoloured. This is checked before opening the dialog
            // and again in each callback, since a texture may be set while the dialog is open.
            if (srcmat.has_texture)
                yield break;

            Action<Color> accept_color = (Color new_color) =>
            {
                if (srcmat.has_texture)
                    return;
                var operations = new List<KBase>
                {
                    MakeKColorMaterial(srcmat, new_color),
                    ToolBase.FindTool<T_Bucket>().apply_edit_material,
                };
                SceneLoader.Get<NetworkConn>().ExecuteOperations(operations);
                TakeMaterial(srcmat);
            };

            // This is a live preview: it applies locally only, and only when the colour actually
            // changed. Nothing is sent until accept_color.
            Action<Color> changing_color = (Color new_color) => {
                if (!srcmat.has_texture && srcmat.color != new_color)
                {
                    srcmat.color = new_color;
                    materials.UpdateSolidColor(srcmat, local_only: true);
                    PageUpdateMat(srcmat);
                }
            };

            Action changed_color = () => {
                // The full, non-local colour update and the bucket refresh are deferred to a
                // one-shot event.
                SceneLoader.OneShotEvent(() => {
                    if (!srcmat.has_texture) {
                        materials.UpdateSolidColor(srcmat);
                        T_Bucket.UpdateMaterialInPaintBucket();
                    }
                });
            };

            string title = string.Format("Color of '{0}'", srcmat.display_name);
            ColorDialog.OpenColorDialog(ctrl, title, srcmat.color, accept_color, changing_color, changed_color, transform);
            GetComponentInParent<PopupDialogCanvas>().HideCursor(ctrl);                                // do it now
        }

        /*
        Sets the 'texture_file_name' on the given material, thus deciding a new texture from
        a .png file (if the texture_file_name is not null) or removing the current texture (if it is null).
        */
        [Serializable]
        public class KSetMaterialTexture : KBase
        {
            public string name;
            public string texture_file_name;
            public string cmd = "edit_set_material_texture";
        }

        void SetTextureFileName(SourceMaterial srcmat, string file_name)
        {
            var operations = new List<KBase>
            {
                new KSetMaterialTexture {
                    name = srcmat.name,
                    texture_file_name = file_name,
                },
                ToolBase.FindTool<T_Bucket>().apply_edit_material,
            };
            SceneLoader.Get<NetworkConn>().ExecuteOperations(operations);
            TakeMaterial(srcmat);
        }

        IEnumerator EditTexture(SourceMaterial srcmat)
        {
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            // We can't show the menu now: we are coming from the deeply-nested RaycastOneCanvas which
            // is a "sub-event" in the middle of Update(), and allow the dialog to properly give
            // its own events for the next frame.
            yield return null;
            if (ctrl == null)
                yield break;

            Action<string> accept_file_name = (string file_name) => SetTextureFileName(srcmat, file_name);
            // The folder context is static and created once, so all material pages share the last
            // folder browsed.
            if (texture_ctx == null)
                texture_ctx = FileOpenDialog.FolderContext.NewPictureContext();
            FileOpenDialog.OpenFileOpenDialog(ctrl, "Texture image file", accept_file_name, texture_ctx, transform);
            GetComponentInParent<PopupDialogCanvas>().HideCursor(ctrl);                                // do it now
        }

        /// <summary>
        /// Creates a new material with the same name as the given material; or if the given material
        /// is the default material, a new material with a new unique name.
        /// </summary>
        [Serializable]
        public class KNewMaterial : KBase
        {
            public string name;
            public string cmd = "edit_new_material";
        }
        void DuplicateMaterial(SourceMaterial srcmat)
        {
            var operations = new List<KBase>
            {
                new KNewMaterial {
                    // if srcmat was default-material, we send a null name which
                    // gives a fresh "random" name
                    name = srcmat.is_default_material ? null : srcmat.name,
                },
                ToolBase.FindTool<T_Bucket>().apply_create_material,
            };
            SceneLoader.Get<NetworkConn>().ExecuteOperations(operations);
        }

        /// <summary>
        /// Called when a material is created (locally or from the network).
        /// </summary>
        public static void GotMsgNewMat(string name)
        {
            if (!MaterialsDialog.TryGetMaterialBaseContent(out var matlist))
                return;

            var srcmat = materials.GetSourceMaterialByName(name);
            if (srcmat != null)
                TakeMaterial(srcmat, add_quick_access: true);
        }

        /// <summary>
        /// Same as for RenameMaterial: the name, sent as a string, has no meaning
        /// across the network unless the whole model happens to have been synchronized.
        /// </summary>
        [Serializable]
        public class KDeleteMaterial : KBase
        {
            public string name;
            public string cmd = "edit_delete_material";
        }
        void DeleteMaterial(SourceMaterial srcmat)
        {
            var operations = new List<KBase>
            {
                new KDeleteMaterial {
                    name = srcmat.name,
                },
                ToolBase.FindTool<T_Bucket>().apply_delete_material,
            };
            SceneLoader.Get<NetworkConn>().ExecuteOperations(operations);
        }


        //-------------------------------------------------------------------------------
        // Buildup highlights


        void DoHighlight(int selected_index, bool controller_pressed, bool from_far_away=false)
        {
            //# set this button to have a white border and the circle-plus to turn blue
            int oldindex = this.selected_index;
            this.selected_index = selected_index;
            this.controller_pressed = controller_pressed;
            this.from_far_away = from_far_away;
            this.UpdateSphereBorders(selected_index);
            if (oldindex != selected_index)
                this.UpdateSphereBorders(oldindex);
            // A direct highlight cancels any pending two-frame leave (see _LeaveAgain).
            delay_leave_again = -1;
        }

        private void DoClicked(int material_index)
        {
            // Clicking the current material does not take it again. It only scrolls it into view.
            if (material_index >= 0 && material_index < this.srcmats.Length && !IsCurrent(material_index))
                TakeMaterial(this.srcmats[material_index]);

            else if (this.ll)
                this.ll.ScrollToBringItemIntoView(material_index);
        }

        // Make sure the bucket tool control is really selected, since it is now used
        public static void SwitchToBucketTool(BaroqueUI.Controller ctrl_opt)
        {
            SceneLoader.OneShotEvent(() =>
            {
                // By the time the deferred event runs, the controller may be gone.
                if (!ctrl_opt)
                    return;
                SceneLoader.Get<ToolSelectionUI>().ChangeSelectedTool(ctrl_opt, ToolBase.FindTool<T_Bucket>().GetComponent<GrayTool>());
            });
        }

        // We got absolutely no mouse event from the cursor near a tiny small wheel item
        // (i.e. it went from "looking at it" to "away from it" instantaneously).  This
        // could be because the user's controller moved past the tiny item; or because the
        // tiny item moved away.  In order to "leave" it, we can't react to "the frame without
        // events" because when the controller moves it will produce no events either.  Instead
        // we have a hybrid solution, where we temporarily "stay in" the leave state, but
        // don't change the apperance if we get any Highlight events.  If the next Highlight
        // event takes more than two frames, we really do fully "leave" the item.
        Coroutine coro_leave_again = null;
        int delay_leave_again;
        int delay_leave_mat;

        IEnumerator _LeaveAgain()
        {
            while (true)
            {
                yield return null;
                // DoHighlight sets this counter to -1, so after a normal highlight the decrement
                // gives -2 and the loop ends without a leave. After EnterTemporarilyFromAfar sets
                // it to 2, two frames without a refresh count 2→1→0, and only then is the Left
                // state sent.
                if (--delay_leave_again <= 0)
                    break;
            }
            if (delay_leave_again == 0)
                SetState(delay_leave_mat, EState.Left);
            coro_leave_again = null;
        }

        public static void EnterTemporarilyFromAfar(int material_index)
        {
            if (!MaterialsDialog.TryGetMaterialBaseContent(out MaterialBaseContent matlist))
                return;
            // Borders are only rebuilt when the pointed sphere or the far-away mode changes, not
            // on every ray frame.
            if (matlist.selected_index != material_index || !matlist.from_far_away)
                matlist.DoHighlight(material_index, false, from_far_away:true);
            if (matlist.coro_leave_again == null)
                matlist.coro_leave_again = matlist.StartCoroutine(matlist._LeaveAgain());
            // This must come after the DoHighlight call above, because DoHighlight resets the
            // counter to -1. Each call from afar restarts the two-frame window.
            matlist.delay_leave_again = 2;
            matlist.delay_leave_mat = material_index;
        }

        public static void ClickOnTemporaryMaterial()
        {
            if (!MaterialsDialog.TryGetMaterialBaseContent(out var matlist))
                return;
            // A far-away click only counts during the two-frame window, while the leave coroutine
            // is still running.
            if (matlist.coro_leave_again != null)
                matlist.DoClicked(matlist.delay_leave_mat);
        }

        /// <summary>
        /// Called from the hover/click UI events to update the effect produced.
        /// </summary>
        public enum EState { Left, Entered, Pressed, Clicked }

        public void SetState(int material_index, EState state)
        {
            /* 
            The slightly tricky part is simulating onEnter/onLeave events, i.e. detecting
            when the mouse moved from one button to another.  See the comment in ColorWheel.Highlight().
            */
            switch (state)
            {
                case EState.Entered:
                    DoHighlight(material_index, false);
                    break;
                case EState.Pressed:
                    DoHighlight(material_index, true);
                    break;
                case EState.Clicked:
                    DoHighlight(material_index, false);
                    DoClicked(material_index);
                    SwitchToBucketTool(PopupDialogCanvas.most_recent_ctrl);
                    break;
                case EState.Left:
                    // A late Left for a sphere that is no longer selected must not clear the newer
                    // selection.
                    if (selected_index == material_index)
                    {
                        this.selected_index = -1;
                        this.UpdateSphereBorders(material_index);
                    }
                    break;
            }
        }

        public static bool TryPickMaterialFromRay(BaroqueUI.Controller ctrl, UnityEngine.Ray ray, out int material_index, out float sphere_distance)
        {
            material_index = -1;
            sphere_distance = float.PositiveInfinity;
            if (!MaterialsDialog.TryGetMaterialBaseContent(out MaterialBaseContent mbcontent))
                return false;

            Transform model_transform = SceneLoader.Get<Model>().transform;
            // The incoming ray is in model-local space. It is moved into world space for the plane
            // and physics casts, and the distance is converted back at the end.
            ray.origin = model_transform.TransformPoint(ray.origin);
            ray.direction = model_transform.TransformDirection(ray.direction);

            var scrollrect = (RectTransform)mbcontent.GetComponentInParent<ScrollRect>().transform;
            // Rays parallel to the panel, or travelling against its forward axis, are rejected.
            if (Vector3.Dot(scrollrect.forward, ray.direction) < 1e-5)
                return false;
            var plane = new Plane(scrollrect.forward, scrollrect.position);
            float dist;
            if (!plane.Raycast(ray, out dist))
                return false;
            Vector3 cast = ray.origin + dist * ray.direction;

            // The point where the ray crosses the panel must lie inside the scroll viewport
            // rectangle.
            if (!scrollrect.rect.Contains(scrollrect.InverseTransformPoint(cast)))
                return false;

            var canvas = mbcontent.GetComponentInParent<PopupDialogCanvas>();
            // Scrolling from afar is handled whenever the ray is on the panel, even if no sphere
            // is hit.
            PopupDialogTool.HandleScrollingFromAfar(ctrl, canvas, scrollrect.gameObject);

            var physics_mask = (1 << MaterialSphereLayer);
            RaycastHit rayhit;
            // Only colliders on MaterialSphereLayer within 10 world units are hit, and triggers
            // are ignored. With no sphere hit, this still returns true with index -1 and the
            // distance to the panel point.
            if (Physics.Raycast(ray, out rayhit, 10, physics_mask, QueryTriggerInteraction.Ignore))
            {
                MaterialSphere sphere = rayhit.collider.GetComponent<MaterialSphere>();
                if (sphere != null)
                {
                    material_index = sphere.materialIndex;
                    cast = rayhit.point;
                }
            }

            sphere_distance = model_transform.InverseTransformVector(cast - ray.origin).magnitude;
            return true;
        }
    }
}
