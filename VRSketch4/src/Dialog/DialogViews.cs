/*
 * Builds the popup dialogs' object trees in code, one builder per dialog class, which Register
 * hands to the container as delegates. Every control comes from a few helpers that all start from
 * Rect, so sizes and positions are canvas units measured from the parent's pivot; with the usual
 * canvas scale of 0.001 a unit is a millimetre, while the materials dialog counts in metres. Row
 * and button prefabs, and overlay pointers, are made once and kept in static fields, so later
 * builds reuse them while they exist; materials from Mat are new on every build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// The views of the popup dialogs: what their prefabs hold in the engine, in plain form. Each
    /// builder makes a dialog's root (inactive, with PopupDialog, CanvasGroup and the dialog's
    /// class), a "Canvas" child (PopupDialogCanvas) and just the objects, components and row
    /// prefabs that the dialog's class binds or finds by name, with the buttons wired to the
    /// handlers that class expects. Names are readable, so that a path reaches each control, e.g.
    /// "SettingsDialog/Canvas/Tags" or "TextKeypad/Canvas/Enter". Pictures are blank.
    /// </summary>
    public static class DialogViews
    {
        /// <summary>
        /// Only delegates are passed: no builder runs during Register itself.
        /// </summary>
        public static void Register(PopupDialogsContainer container)
        {
            container.SetView<SettingsDialog>(SettingsDialogView);
            container.SetView<DistanceKeypad>(DistanceKeypadView);
            container.SetView<TextKeypad>(TextKeypadView);
            container.SetView<TextNoteEdit>(TextNoteEditView);
            container.SetView<EntityInfoDlg>(EntityInfoView);
            container.SetView<AudioDlgPlayer>(AudioPlayerView);
            container.SetView<MaterialsDialog>(MaterialsView);
            container.SetView<MessageBoxDialog>(MessageBoxView);
            container.SetView<FileOpenDialog>(FileOpenView);
            container.SetView<ColorDialog>(ColorView);
        }

        /// <summary>
        /// PANEL is the background of every dialog's canvas; INK colours labels, checkmarks and the
        /// wait icon.
        /// </summary>
        static readonly Color PANEL = new Color(0.93f, 0.93f, 0.93f), INK = new Color(0.2f, 0.2f, 0.2f);
        /// <summary>
        /// Rect anchors at CENTER unless told otherwise; rows and their children use BOTTOM_LEFT,
        /// scroll contents and top-aligned items TOP_LEFT.
        /// </summary>
        static readonly Vector2 CENTER = new Vector2(0.5f, 0.5f), BOTTOM_LEFT = Vector2.zero, TOP_LEFT = new Vector2(0f, 1f);

        /* ---------------- building blocks ---------------- */

        static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h, Vector2? anchor = null)
        {
            // Creating the object with typeof(RectTransform) makes its transform a RectTransform
            // from the start, which is what makes this cast valid.
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            // worldPositionStays false keeps the local values as given, so the parent's scale
            // (0.001 under a canvas) applies to the child instead of being undone.
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = anchor ?? CENTER;
            rt.sizeDelta = new Vector2(w, h);
            // localPosition is the pivot's offset from the parent's pivot, not from the anchors:
            // under a centred parent, (0, 0) centres the child; inside a row, whose pivot is its
            // bottom-left corner, x and y count from that corner.
            rt.localPosition = new Vector3(x, y, 0f);
            return rt;
        }

        /// <summary>
        /// A prefab's root: anchored at the top of its parent and stretched across it (pivot at
        /// the bottom left, as the list builders place rows by their bottom), or of fixed width.
        /// </summary>
        static RectTransform PrefabRect(string name, float w, float h, bool stretch = true)
        {
            var go = new GameObject(name, typeof(RectTransform));
            EngineLoop.MakePrefab(go);
            var rt = (RectTransform)go.transform;
            // Stretched: anchors across the parent's top edge and a sizeDelta.x of 0 make the row
            // exactly as wide as its parent and h tall, whatever w says; fixed: both anchors at
            // the top-left corner and a centred pivot give a plain w x h rect.
            rt.anchorMin = TOP_LEFT;
            rt.anchorMax = stretch ? Vector2.one : TOP_LEFT;
            rt.pivot = stretch ? BOTTOM_LEFT : CENTER;
            rt.sizeDelta = new Vector2(stretch ? 0f : w, h);
            return rt;
        }

        static T Cached<T>(ref T cache, Func<T> make) where T : UnityEngine.Object
        {
            // The test uses UnityEngine.Object's truth value, so both a null cache and a destroyed
            // object count as missing and are rebuilt; otherwise make is not called again and
            // every dialog built later shares the same prefab.
            if (!cache)
                cache = make();
            return cache;
        }

        /// <summary>
        /// Adds to the component's game object, so helpers can chain on the RectTransform that Rect
        /// returns.
        /// </summary>
        static T Add<T>(Component c) where T : Component => c.gameObject.AddComponent<T>();

        static Image Img(string name, Transform parent, float x, float y, float w, float h, Color color, Vector2? anchor = null)
        {
            var img = Add<Image>(Rect(name, parent, x, y, w, h, anchor));
            img.color = color;
            return img;
        }

        static Text Label(string name, Transform parent, string text, float x, float y, float w, float h,
                          Vector2? anchor = null, TextAnchor align = TextAnchor.MiddleLeft)
        {
            // Every label gets INK, size 24 and the given alignment; callers change fontSize
            // afterwards where a unit is not a millimetre, as in the materials dialog, and the
            // colour where the text is dimmed.
            var t = Add<Text>(Rect(name, parent, x, y, w, h, anchor));
            t.text = text;
            t.color = INK;
            t.fontSize = 24;
            t.alignment = align;
            return t;
        }

        static T Btn<T>(string name, Transform parent, string label, float x, float y, float w, float h,
                        UnityAction click = null, Vector2? anchor = null) where T : Button
        {
            // The white Image gives the button an opaque background, and the label 'Text' is
            // exactly the button's size and centred. A listener is added only when a click is
            // given; buttons built without one, such as ColorDialog's OK, are wired by their
            // dialog class.
            var rt = Rect(name, parent, x, y, w, h, anchor);
            Add<Image>(rt).color = Color.white;
            var b = Add<T>(rt);
            Label("Text", rt, label, 0f, 0f, w, h, null, TextAnchor.MiddleCenter);
            if (click != null)
                b.onClick.AddListener(click);
            return b;
        }

        static Button Btn(string name, Transform parent, string label, float x, float y, float w, float h,
                          UnityAction click = null, Vector2? anchor = null) =>
            Btn<Button>(name, parent, label, x, y, w, h, click, anchor);

        static Toggle Tgl(string name, Transform parent, string label, float x, float y, Vector2? anchor = null)
        {
            // The 22 x 22 Checkmark is the toggle's graphic, which the Toggle fades in or out with
            // its state. The label, centred at 175 and 300 wide, runs from 25 to 325, just right
            // of the box's edge at 15; a null label leaves the bare box, as the rows' Visible
            // toggles use.
            var rt = Rect(name, parent, x, y, 30f, 30f, anchor);
            Add<Image>(rt).color = Color.white;
            var t = Add<Toggle>(rt);
            t.graphic = Img("Checkmark", rt, 0f, 0f, 22f, 22f, INK);
            if (label != null)
                Label("Label", rt, label, 175f, 0f, 300f, 30f);
            return t;
        }

        static Slider Sld(string name, Transform parent, float x, float y, float w, float min, float max, bool value_text = false)
        {
            var rt = Rect(name, parent, x, y, w, 30f);
            var s = Add<Slider>(rt);
            // The fill and the handle both start centred on the slider; the handle's Image becomes
            // the target graphic that reacts to pointing. min and max are kept as given, so the
            // same helper serves 0..1 colour channels and wider ranges.
            s.fillRect = Img("Fill", rt, 0f, 0f, w, 10f, new Color(0.5f, 0.7f, 1f)).rectTransform;
            s.handleRect = Img("Handle", rt, 0f, 0f, 20f, 30f, Color.white).rectTransform;
            s.targetGraphic = s.handleRect.GetComponent<Image>();
            s.minValue = min;
            s.maxValue = max;
            // The Value label sits right of the slider: with w 200 its centre is at 170 and it
            // spans 105 to 235, while the slider ends at 100.
            if (value_text)
                Label("Value", rt, "", w * 0.5f + 70f, 0f, 130f, 30f);
            return s;
        }

        static Dropdown Drop(string name, Transform parent, float x, float y, float w, params string[] options)
        {
            var rt = Rect(name, parent, x, y, w, 34f);
            Add<Image>(rt).color = Color.white;
            var d = Add<Dropdown>(rt);
            // captionText is the label the Dropdown writes the chosen option into; the options
            // keep the order given, which is their index.
            d.captionText = Label("Label", rt, "", 0f, 0f, w - 10f, 34f);
            d.AddOptions(new List<string>(options));
            return d;
        }

        static T Input<T>(string name, Transform parent, float x, float y, float w, float h, string placeholder) where T : InputField
        {
            var rt = Rect(name, parent, x, y, w, h);
            Add<Image>(rt).color = Color.white;
            var f = Add<T>(rt);
            // Text and placeholder are both 16 units narrower than the field and centred, leaving
            // 8 units of margin on each side; the placeholder is grey so it reads as a hint.
            f.textComponent = Label("Text", rt, "", 0f, 0f, w - 16f, h);
            var ph = Label("Placeholder", rt, placeholder, 0f, 0f, w - 16f, h);
            ph.color = new Color(0.5f, 0.5f, 0.5f);
            f.placeholder = ph;
            return f;
        }

        /// <summary>
        /// A vertical scroll view: "Viewport" (with a MaskVerticalLazyList when 'lazy', and a
        /// GraphicWithClick as its graphic when 'clickable'), its "Content" (origin at its top
        /// edge, as wide as the viewport) and a "Scrollbar".
        /// </summary>
        static ScrollRect ScrollView(string name, Transform parent, float x, float y, float w, float h,
                                     out RectTransform content, bool lazy = true, float bar = 20f, bool clickable = false)
        {
            var rt = Rect(name, parent, x, y, w, h);
            var scroll = Add<ScrollRect>(rt);
            // Only vertical scrolling is enabled.
            scroll.horizontal = false;
            var viewport = Rect("Viewport", rt, 0f, 0f, w, h);
            if (clickable)
                Add<GraphicWithClick>(viewport).color = new Color(1f, 1f, 1f, 0.3f);
            else
                Add<Image>(viewport).color = new Color(1f, 1f, 1f, 0.5f);
            // The viewport fills the scroll view except for a strip on the right as wide as the
            // scrollbar: with w 760 and bar 20 it is 740 wide.
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = Vector2.zero;
            viewport.offsetMax = new Vector2(-bar, 0f);
            if (lazy)
                viewport.gameObject.AddComponent<MaskVerticalLazyList>();
            // Content spans the viewport's width, hangs from its top edge with its pivot at the
            // top-left and starts at zero height, so the scrolling range is whatever height the
            // content is given.
            content = Rect("Content", viewport, 0f, 0f, 0f, 0f, TOP_LEFT);
            content.anchorMax = Vector2.one;
            content.pivot = TOP_LEFT;
            content.sizeDelta = Vector2.zero;
            content.anchoredPosition = Vector2.zero;
            // The scrollbar's own Image is its background; anchors on the right edge, stretched
            // over the full height, with the pivot on the right, keep it flush against the right
            // side and 'bar' units wide.
            var sb = Add<Scrollbar>(Img("Scrollbar", rt, 0f, 0f, bar, h, new Color(0.8f, 0.8f, 0.8f)));
            sb.direction = Scrollbar.Direction.BottomToTop;
            var sbr = (RectTransform)sb.transform;
            sbr.anchorMin = new Vector2(1f, 0f);
            sbr.anchorMax = Vector2.one;
            sbr.pivot = new Vector2(1f, 0.5f);
            sbr.sizeDelta = new Vector2(bar, 0f);
            sbr.anchoredPosition = Vector2.zero;
            // These three references connect the parts, so that the ScrollRect moves Content and
            // follows the scrollbar.
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.verticalScrollbar = sb;
            return scroll;
        }

        /// <summary>
        /// A knob (a GraphicWithClick with an "Icon" image) in a row.
        /// </summary>
        static GraphicWithClick Knob(string name, Transform row, float x, float y, float size = 30f)
        {
            var k = Add<GraphicWithClick>(Rect(name, row, x, y, size, size, BOTTOM_LEFT));
            // The knob's own colour has zero alpha, so only its Icon shows; the Icon is 6 units
            // smaller, leaving a 3-unit border on each side.
            k.color = new Color(0.3f, 0.5f, 1f, 0f);
            Img("Icon", k.transform, 0f, 0f, size - 6f, size - 6f, Color.white);
            return k;
        }

        static GameObject Mask(Transform row, float w, float h)
        {
            // Placed at half its size from the row's bottom-left pivot, the mask covers the whole
            // w x h row; it starts inactive.
            var m = Img("Mask", row, w * 0.5f, h * 0.5f, w, h, new Color(1f, 1f, 1f, 0.6f), BOTTOM_LEFT).gameObject;
            m.SetActive(false);
            return m;
        }

        static Material Mat(string name, Color color)
        {
            // Each call makes a new Material on the built-in Standard shader; nothing here caches
            // it, so every build of a page gets its own.
            return new Material(Shader.Find("Standard")) { name = name, color = color };
        }

        static Sprite BlankSprite()
        {
            // A 32 x 32 texture made at runtime, used whole with a centred pivot; it fills the
            // materials dialog's icon fields.
            return Sprite.Create(new Texture2D(32, 32), new UnityEngine.Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Keyed by name alone: a second request with the same name returns the first prefab,
        /// whatever colour or size it asks for.
        /// </summary>
        static readonly Dictionary<string, O_Pointer> pointer_prefabs = new Dictionary<string, O_Pointer>();

        /// <summary>
        /// An overlay pointer prefab: a box of 'size' metres in 'color'.
        /// </summary>
        static O_Pointer PointerPrefab(string name, Color color, float size)
        {
            // The second test treats a destroyed prefab like a missing one, so it is built again
            // under the same name.
            if (pointer_prefabs.TryGetValue(name, out var cached) && cached)
                return cached;
            var go = new GameObject(name);
            EngineLoop.MakePrefab(go);
            var ptr = go.AddComponent<O_Pointer>();
            var box = new GameObject("Box");
            box.transform.SetParent(go.transform, false);
            // The cube mesh is a unit cube centred on its origin, so the box's side equals 'size':
            // 0.05 gives a 5 cm cube.
            box.transform.localScale = Vector3.one * size;
            box.AddComponent<MeshFilter>().sharedMesh = CubeMesh();
            box.AddComponent<MeshRenderer>().sharedMaterial = Mat(name, color);
            return pointer_prefabs[name] = ptr;
        }

        static Mesh CubeMesh()
        {
            var mesh = new Mesh();
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++)
                v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
            mesh.vertices = v;
            // Twelve triangles, two per side of the cube, over the eight shared corners.
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
                                     2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            return mesh;
        }

        /// <summary>
        /// The root of a dialog, inactive, with its class T and a "Canvas" of w x h units of
        /// 'scale' metres.
        /// </summary>
        static T Root<T>(string name, float w, float h, out RectTransform canvas, float scale = 0.001f) where T : Component
        {
            var dialog = RootOnly<T>(name);
            canvas = CanvasUnder(dialog.transform, w, h, scale);
            return dialog;
        }

        static T RootOnly<T>(string name) where T : Component
        {
            var root = new GameObject(name);
            // The root is made inactive before any component is added, so PopupDialog, CanvasGroup
            // and T get no Awake or OnEnable while the builder is still filling in their fields.
            root.SetActive(false);
            root.AddComponent<PopupDialog>();
            root.AddComponent<CanvasGroup>();
            return root.AddComponent<T>();
        }

        static RectTransform CanvasUnder(Transform parent, float w, float h, float scale)
        {
            var canvas = Rect("Canvas", parent, 0f, 0f, w, h);
            // With scale 0.001 a unit is a millimetre: the 1000 x 700 settings canvas is 1 m by
            // 0.7 m in the world; the materials view passes 1 and counts in metres.
            canvas.localScale = Vector3.one * scale;
            // World-space rendering lets the dialog hang in the scene like any other object.
            Add<Canvas>(canvas).renderMode = RenderMode.WorldSpace;
            Add<BaroqueUI.PopupDialogCanvas>(canvas);
            Add<BaroqueUI.Dialog>(canvas);
            Add<Image>(canvas).color = PANEL;
            Add<UpdateColliderSize>(canvas);
            UpdateColliderSize.AddOrUpdateCollider(canvas);
            return canvas;
        }

        /// <summary>
        /// GetComponent runs when the button is clicked, not when it is built; it finds the
        /// PopupDialog that RootOnly put on the same root as the dialog's class.
        /// </summary>
        static UnityAction Closer(Component dialog) => () => dialog.GetComponent<PopupDialog>().DoCloseDialog();

        static Button CloseButton(Component dialog, Transform canvas, float x, float y) =>
            Btn("Close", canvas, "✕", x, y, 44f, 44f, Closer(dialog));

        /* ---------------- the settings dialog and its pages ---------------- */

        static Transform settings_btn_active, settings_btn_inactive;

        static Transform PageButtonPrefab(string name, Color color)
        {
            // Page buttons keep a fixed 180-unit width with a centred pivot, and NamedAfterLabel
            // gives each copy its caption as name.
            var rt = PrefabRect(name, 180f, 44f, stretch: false);
            Add<Image>(rt).color = color;
            Add<ButtonWithTransition>(rt);
            Label("Text", rt, "", 0f, 0f, 170f, 44f, null, TextAnchor.MiddleCenter);
            Add<NamedAfterLabel>(rt);
            return rt;
        }

        static GameObject SettingsDialogView()
        {
            var dlg = Root<SettingsDialog>("SettingsDialog", 1000f, 700f, out var canvas);
            // Page buttons start at y 250 and step 54 down, so with 44-unit buttons each pair is
            // 10 units apart: 250, 196, 142 and so on.
            dlg.buttonsX = 100f;
            dlg.buttonsYFirst = 250f;
            dlg.buttonsYStep = -54f;
            dlg.settingsBtnActive = Cached(ref settings_btn_active, () => PageButtonPrefab("PageButtonActive", new Color(0.6f, 0.8f, 1f)));
            dlg.settingsBtnInactive = Cached(ref settings_btn_inactive, () => PageButtonPrefab("PageButton", Color.white));
            // The canvas is 700 tall, its top at 350; a 50-tall title centred at 320 spans 295 to
            // 345.
            dlg.titleText = Label("Title", canvas, "", 100f, 320f, 700f, 50f, null, TextAnchor.MiddleCenter);
            CloseButton(dlg, canvas, 470f, 320f);
            // Seven pages, each built by its own function, in the order they take in allPages.
            dlg.allPages = new PageDlg[] {
                LayersPage(Page<SettingsLayers>(canvas, "Tags")),
                ComponentsPage(Page<SettingsComponents>(canvas, "Components")),
                ScenesPage(Page<SettingsScenes>(canvas, "Scenes")),
                RenderingPage(Page<SettingsRendering>(canvas, "Rendering")),
                WarehousePage(Page<SettingsWarehouse>(canvas, "Warehouse")),
                MicrophonePage(Page<SettingsMicrophone>(canvas, "Microphone")),
                OptionsPage(Page<SettingsOptions>(canvas, "Options")),
            };
            return dlg.gameObject;
        }

        /// <summary>
        /// A page, named after its class, right of the page buttons: 780 x 600, centred.
        /// </summary>
        static T Page<T>(Transform canvas, string page_name) where T : PageDlg
        {
            // At (100, -30) and 780 x 600 a page covers x -290 to 490 and y -330 to 270 of the
            // 1000 x 700 canvas, leaving the left 210 units and an 80-unit band at the top free.
            var page = Add<T>(Rect(typeof(T).Name, canvas, 100f, -30f, 780f, 600f));
            page.pageName = page_name;
            return page;
        }

        /// <summary>
        /// Shared across every build of the settings dialog, filled on first use through Cached.
        /// </summary>
        static RectTransform layer_item, folder_item, component_item, result_item, wait_icon, load_more;
        static Button add_layer, add_scenes, suggestion_button;
        static Text help_text;
        static ButtonWithTransition scene_item;
        static Transform warehouse_item;

        /// <summary>
        /// A row of a list: a GraphicWithClick across the content, its "Label" first.
        /// </summary>
        static RectTransform RowPrefab(string name, float h, string label_text = "")
        {
            // The transparent GraphicWithClick covers the whole row; the Label, centred 250 from
            // the left edge and 400 wide, spans 50 to 450, leaving the first 50 units for a
            // Visible toggle.
            var row = PrefabRect(name, 0f, h);
            Add<GraphicWithClick>(row).color = Color.clear;
            Label("Label", row, label_text, 250f, h * 0.5f, 400f, h - 4f, BOTTOM_LEFT);
            Add<NamedAfterLabel>(row);
            return row;
        }

        static void Visible(Transform row, float h)
        {
            // Centred 22 from the left and 30 wide, the toggle spans 7 to 37, inside the 50 units
            // the row's label leaves free.
            Add<HintInPopupDialog>(Tgl("Visible", row, null, 22f, h * 0.5f, BOTTOM_LEFT)).hint = "show or hide";
        }

        static SettingsLayers LayersPage(SettingsLayers page)
        {
            // 760 x 580 in the 780 x 600 page leaves 10 units on every side.
            ScrollView("ScrollView", page.transform, 0f, 0f, 760f, 580f, out page.contentRtr);
            page.marginTop = 10f;
            page.marginBottom = 10f;
            // The 40-unit item heights match the layer and folder row prefabs built below.
            page.layerItemHeight = 40f;
            page.minScroll = 40f;
            page.addLayerY = 60f;
            page.folderLevelShiftRight = 30f;
            page.folderItemHeight = 40f;
            page.folderEndItemHeight = 6f;
            page.layerItemPrefab = Cached(ref layer_item, () =>
            {
                var row = RowPrefab("LayerItem", 40f);
                Visible(row, 40f);
                // Knobs are placed by their centres from the row's left edge, at 470, 530 and 700,
                // each 30 wide; the Mask spans the whole 740-unit row.
                Add<HintInPopupDialog>(Knob("Notes", row, 470f, 20f)).hint = "draw notes with this tag";
                Add<HintInPopupDialog>(Knob("Group", row, 530f, 20f)).hint = "apply this tag";
                Knob("Knob", row, 700f, 20f);
                Mask(row, 740f, 40f);
                return row;
            });
            page.folderItemPrefab = Cached(ref folder_item, () =>
            {
                var row = RowPrefab("FolderItem", 40f);
                Visible(row, 40f);
                // Expand is its own click target, centred 60 from the left, with the ▶ arrow as
                // its label.
                var expand = Add<GraphicWithClick>(Rect("Expand", row, 60f, 20f, 30f, 30f, BOTTOM_LEFT));
                Label("Arrow", expand.transform, "▶", 0f, 0f, 30f, 30f, null, TextAnchor.MiddleCenter);
                Knob("Knob", row, 700f, 20f);
                return row;
            });
            page.addLayerPrefab = Cached(ref add_layer, () => AddButtonPrefab("AddTag", "add tag"));
            page.helpText = Cached(ref help_text, () =>
            {
                var rt = PrefabRect("HelpText", 600f, 50f, stretch: false);
                // The pivot moves to the bottom centre, so the text is placed by the point under
                // its middle.
                rt.pivot = new Vector2(0.5f, 0f);
                var t = Add<Text>(rt);
                t.text = "Tags cannot be added to cloud models";
                t.alignment = TextAnchor.MiddleCenter;
                return t;
            });
            // The tag tool sits on the page object and takes four materials made for this build.
            var tool = Add<T_ApplyLayer>(page);
            tool.applyMat = Mat("apply tag", new Color(0.2f, 0.8f, 0.2f));
            tool.cantApplyMat = Mat("can't apply tag", new Color(0.8f, 0.2f, 0.2f));
            tool.hoverMat = Mat("hover", new Color(1f, 1f, 1f, 0.4f));
            tool.changeMat = Mat("change", new Color(0.2f, 0.8f, 0.2f, 0.6f));
            return page;
        }

        /// <summary>
        /// A button placed by its bottom centre, as the lists place their last "add" item.
        /// </summary>
        static Button AddButtonPrefab(string name, string label)
        {
            var rt = PrefabRect(name, 220f, 44f, stretch: false);
            // With the pivot at the bottom centre, the label placed at (0, 22) from it runs from 0
            // to 44 up, exactly the button's height, and is centred across.
            rt.pivot = new Vector2(0.5f, 0f);
            Add<Image>(rt).color = Color.white;
            var b = Add<Button>(rt);
            Label("Text", rt, label, 0f, 22f, 210f, 44f, BOTTOM_LEFT, TextAnchor.MiddleCenter);
            return b;
        }

        static SettingsComponents ComponentsPage(SettingsComponents page)
        {
            ScrollView("ScrollView", page.transform, 0f, 0f, 760f, 580f, out page.contentRtr);
            page.marginTop = 10f;
            page.marginBottom = 10f;
            // The 64-unit height matches the component row prefab below; minScroll takes the same
            // value.
            page.componentItemHeight = 64f;
            page.minScroll = 64f;
            page.componentItemPrefab = Cached(ref component_item, () =>
            {
                var row = RowPrefab("ComponentItem", 64f);
                // A grey 56 x 56 RawImage with an Outline, centred 40 from the row's left edge and
                // 32 up, the middle of the 64-unit row.
                var icon = Add<RawImage>(Rect("RawImage", row, 40f, 32f, 56f, 56f, BOTTOM_LEFT));
                icon.color = new Color(0.4f, 0.4f, 0.4f);
                Add<Outline>(icon);
                Knob("Knob", row, 700f, 32f);
                Mask(row, 740f, 64f);
                return row;
            });
            // copyMat is the material for the component placing tool on the same page.
            Add<T_PlaceComponent>(page).copyMat = Mat("place component", new Color(0.3f, 0.6f, 1f));
            return page;
        }

        static SettingsScenes ScenesPage(SettingsScenes page)
        {
            var scroll = ScrollView("ScrollView", page.transform, 0f, 0f, 760f, 500f, out page.contentRtr);
            page.scrollViewRtr = (RectTransform)scroll.transform;
            // Re-anchored to stretch over the page, the scroll view's size now comes from the
            // offsets, not from 760 x 500: 10 in from the left and 80 up from the bottom make it
            // 770 x 520 in the 780 x 600 page, and free the bottom band for the controls at y
            // -265.
            page.scrollViewRtr.anchorMin = Vector2.zero;
            page.scrollViewRtr.anchorMax = Vector2.one;
            page.scrollViewRtr.offsetMin = new Vector2(10f, 80f);
            page.scrollViewRtr.offsetMax = Vector2.zero;
            page.cantTeleportRtr = Label("CantTeleport", page.transform, "The model's position is fixed: scenes don't move you",
                                         0f, 270f, 760f, 60f, null, TextAnchor.MiddleCenter).rectTransform;
            Tgl("RotateWorld", page.transform, "turn the world to the scene's direction", -360f, -265f);
            // ResetOrientation is wired straight to the page's method; the RotateWorld toggle
            // beside it is bound to no field here.
            Btn("ResetOrientation", page.transform, "reset orientation", 250f, -265f, 240f, 44f, page.ResetOrientation);
            page.marginTop = 10f;
            page.sceneItemHeight = 44f;
            page.warehouseItemHeight = 54f;
            page.addScenesY = 60f;
            // Scene rows are whole buttons (ButtonWithTransition on the row) with a label and a
            // knob, named after their label.
            page.sceneItemPrefab = Cached(ref scene_item, () =>
            {
                var row = PrefabRect("SceneItem", 0f, 44f);
                Add<Image>(row).color = Color.white;
                var b = Add<ButtonWithTransition>(row);
                Label("Label", row, "", 250f, 22f, 400f, 40f, BOTTOM_LEFT);
                Knob("Knob", row, 700f, 22f);
                Add<NamedAfterLabel>(row);
                return b;
            });
            page.warehouseItemsPrefab = Cached(ref warehouse_item, () =>
            {
                var row = PrefabRect("WarehouseItem", 0f, 54f);
                // The warehouse row holds one button centred 200 from the left and 27 up, the
                // middle of its 54-unit height, with no listener added here.
                Btn<ButtonWithTransition>("Warehouse", row, "back to the warehouse", 200f, 27f, 360f, 46f, null, BOTTOM_LEFT);
                return row;
            });
            page.addScenesPrefab = Cached(ref add_scenes, () => AddButtonPrefab("AddScenes", "add scenes..."));
            // A 5 cm yellow box is the pointer of the scene capturing tool.
            Add<T_PickNewScenes>(page).captureScenePointer = PointerPrefab("Capture scene pointer", new Color(1f, 0.8f, 0.2f), 0.05f);
            return page;
        }

        /// <summary>
        /// A slider with its text, default marker and tooltip ("bulle").
        /// </summary>
        static SliderWithText SliderText(string name, Transform parent, string label, float x, float y, float max)
        {
            var rt = Rect(name, parent, x, y, 360f, 40f);
            var st = Add<SliderWithText>(rt);
            // Placed by centres: the label spans -180 to 20, the minus sign sits at 0, the
            // 160-wide slider at 90 spans 10 to 170, and the plus sign sits at 180.
            st.labelText = Label("Label", rt, label, -80f, 0f, 200f, 36f);
            st.slider = Sld("Slider", rt, 90f, 0f, 160f, 0f, max);
            st.fillImage = st.slider.fillRect.GetComponent<Image>();
            st.minusText = Label("Minus", rt, "-", 0f, 0f, 20f, 30f, null, TextAnchor.MiddleCenter);
            st.plusText = Label("Plus", rt, "+", 180f, 0f, 20f, 30f, null, TextAnchor.MiddleCenter);
            // A 2-unit-wide marker on the slider, for the default value.
            st.defaultRtr = Rect("Default", st.slider.transform, 0f, 0f, 2f, 30f);
            // The tooltip bubble sits 40 units above the slider's centre; its text is 10 units
            // narrower than the bubble.
            var bulle = Img("Bulle", rt, 90f, 40f, 120f, 36f, Color.white);
            st.bulleGameObject = bulle.gameObject;
            st.bulleText = Label("Text", bulle.transform, "", 0f, 0f, 110f, 36f, null, TextAnchor.MiddleCenter);
            // textColor is 50/255 on every channel, about 0.196, close to INK; disabledColor is
            // the same grey at 60% alpha.
            st.textColor = new Color(50f / 255, 50f / 255, 50f / 255);
            st.disabledColor = new Color(50f / 255, 50f / 255, 50f / 255, 0.6f);
            return st;
        }

        static SettingsRendering RenderingPage(SettingsRendering page)
        {
            var p = page.transform;
            // Next returns the current y and then moves it 38 units down, so the left column's
            // rows fall at 270, 232, 194 and onward; lx and rx are where each column's toggles are
            // centred.
            float lx = -370f, rx = 20f, y = 270f;
            float Next() { y -= 38f; return y + 38f; }

            page.followsToggle = Tgl("Follows", p, "settings follow the CAD host", lx, Next());
            page.hideEdgesToggle = Tgl("HideEdges", p, "hide edges", lx, Next());
            page.edgeStyleStandaloneToggle = Tgl("EdgesStandalone", p, "edges: standalone", lx, Next());
            page.edgeStyleOnFaceToggle = Tgl("EdgesOnFace", p, "edges: on faces", lx, Next());
            page.edgeWidthSlider = Sld("EdgeWidth", p, lx + 100f, Next(), 200f, 0f, 10f, value_text: true);
            Add<HintInPopupDialog>(page.edgeWidthSlider);
            page.edgeWidthBulle = Rect("EdgeWidthBulle", page.edgeWidthSlider.transform, 0f, 30f, 60f, 30f);
            page.hideRestToggle = Tgl("HideRest", p, "hide rest of model", lx, Next());
            page.alphaRestSlider = Sld("AlphaRest", p, lx + 100f, Next(), 200f, 0f, 20f, value_text: true);
            page.groupsFrameToggle = Tgl("GroupsFrame", p, "frame around groups", lx, Next());
            page.textLabelsToggle = Tgl("TextLabels", p, "text labels", lx, Next());
            page.textScaleSlider = Sld("TextScale", p, lx + 100f, Next(), 200f, -8f, 8f, value_text: true);
            page.settingSliders = new[] {
                SliderText("Quality", p, "quality", lx + 160f, Next(), 10f),
                SliderText("QShadows", p, "shadows", lx + 160f, Next(), 10f),
                SliderText("QAmbient", p, "ambient light", lx + 160f, Next(), 10f),
                SliderText("QAO", p, "ambient occlusion", lx + 160f, Next(), 10f),
            };

            // Resetting y restarts Next at 270 for the right column.
            y = 270f;
            page.useTimeDateToggle = Tgl("UseTimeDate", p, "sun from date and time", rx, Next());
            // After the first Next y is 232, so the Shadows box is centred at 212 and 80 tall; its
            // two sliders sit 20 above and below that centre, at 232 and 192 on the page.
            var shadows = Rect("Shadows", p, rx + 180f, y - 20f, 360f, 80f);
            Add<HintInPopupDialog>(shadows).hint = "Position of the sun outside the warehouse,\nfrom the date and time of the model";
            page.shadowTimeSlider = Sld("ShadowTime", shadows, -60f, 20f, 200f, 0f, 86399f, value_text: true);
            page.shadowDateSlider = Sld("ShadowDate", shadows, -60f, -20f, 200f, 0f, 365f, value_text: true);
            // Only the date slider snaps to whole numbers; the time slider moves freely over its
            // range.
            page.shadowDateSlider.wholeNumbers = true;
            // The two skipped rows (232 and 194) leave room for the Shadows box, so the sun
            // picking button lands at 156.
            Next();
            Next();
            page.buttonPickSun = Btn("PickSun", p, "pick the sun's direction", rx + 150f, Next(), 300f, 34f, page.PickSunDirection);
            page.turnsWithModelToggle = Tgl("TurnsWithModel", p, "sun turns with the model", rx, Next());
            page.fogSilder = Sld("Fog", p, rx + 100f, Next(), 200f, 0f, 0.1f);
            // Fog brightness and the '(no fog)' text share one row, at y 42.
            float fog_y = Next();
            page.fogBrightnessSlider = Sld("FogBrightness", p, rx + 100f, fog_y, 200f, 0f, 1f);
            page.noFogText = Label("NoFog", p, "(no fog)", rx + 150f, fog_y, 300f, 34f);
            Btn("SkyImage", p, "sky image...", rx + 150f, Next(), 300f, 34f, page.SkyboxImageButton);
            page.skyboxOrientationButton = Btn("SkyOrientation", p, "sky orientation", rx + 150f, Next(), 300f, 34f, page.ChangeSkyOrientation);
            page.passthroughDropdown = Drop("Passthrough", p, rx + 150f, Next(), 300f, "Passthrough: disabled");
            Add<HintInPopupDialog>(page.passthroughDropdown);
            // The custom warehouse button starts with an empty caption.
            page.buttonCustomWarehouse = Btn("CustomWarehouse", p, "", rx + 180f, Next(), 360f, 34f);
            Add<HintInPopupDialog>(page.buttonCustomWarehouse);
            page.fpsText = Label("FPS", p, "", rx + 150f, Next(), 300f, 34f);

            // The sun picking tool gets two line materials and two 4 cm pointers; the sky
            // orientation tool gets three line materials.
            var sun = Add<T_PickSunDirection>(page);
            sun.forwardLineMat = Mat("sun forward", new Color(1f, 0.9f, 0.3f));
            sun.reverseLineMat = Mat("sun reverse", new Color(0.6f, 0.5f, 0.2f));
            sun.lightOutgoing = PointerPrefab("Light outgoing", new Color(1f, 0.9f, 0.3f), 0.04f);
            sun.lightIncoming = PointerPrefab("Light incoming", new Color(1f, 0.7f, 0.2f), 0.04f);
            var sky = Add<T_PickSkyOrientation>(page);
            sky.hoverLineMat = Mat("sky hover", new Color(0.6f, 0.8f, 1f));
            sky.dragLineMat = Mat("sky drag", new Color(0.2f, 0.5f, 1f));
            sky.groundLineMat = Mat("sky ground", new Color(0.4f, 0.3f, 0.2f));
            return page;
        }

        static SettingsWarehouse WarehousePage(SettingsWarehouse page)
        {
            var p = page.transform;
            // A translucent click area across the top of the page holds the search field.
            var search = Add<GraphicWithClick>(Rect("Search", p, 0f, 265f, 760f, 60f));
            search.color = new Color(1f, 1f, 1f, 0.3f);
            page.searchInputField = Input<InputFieldWithClick>("SearchField", search.transform, 0f, 0f, 600f, 46f, "search the warehouse...");
            // Every change of the text goes to the page's SearchFieldValueChanged.
            page.searchInputField.onValueChanged.AddListener(page.SearchFieldValueChanged);

            page.keyboardBox = Rect("Keyboard", p, 0f, 160f, 760f, 140f);
            page.suggestionsRect = Rect("Suggestions", page.keyboardBox, -380f, 60f, 760f, 40f);
            // With the pivot at the top-left and the position (-380, 60), the strip's top-left
            // corner is at that point, so in the 760 x 140 keyboard box it spans x -380 to 380 and
            // y 20 to 60.
            page.suggestionsRect.pivot = TOP_LEFT;
            page.suggestionsRect.localPosition = new Vector3(-380f, 60f, 0f);
            page.suggestionsError = Label("SuggestionsError", page.keyboardBox, "", 0f, 40f, 760f, 40f);
            page.suggestionsError.gameObject.SetActive(false);
            // A lambda, since OnPressedEnter takes an argument that onClick does not pass.
            Btn("Enter", page.keyboardBox, "search", 250f, -45f, 200f, 44f, () => page.OnPressedEnter(null));
            Btn("Clear", page.keyboardBox, "clear", 30f, -45f, 200f, 44f, page.SearchFieldClear);

            // Clickable: the results viewport gets a GraphicWithClick instead of a plain Image.
            ScrollView("Results", p, 0f, -110f, 760f, 380f, out page.contentRtr, clickable: true);
            page.labelNoEdit = Label("NoEdit", p, "Connect to the CAD host to place models from the warehouse",
                                     0f, 160f, 760f, 60f, null, TextAnchor.MiddleCenter).gameObject;
            page.labelNoEdit.SetActive(false);
            page.marginTop = 10f;
            page.componentItemHeight = 90f;
            page.suggestionsButtonPrefab = Cached(ref suggestion_button, () =>
            {
                var rt = PrefabRect("Suggestion", 120f, 40f, stretch: false);
                rt.pivot = TOP_LEFT;
                Add<Image>(rt).color = Color.white;
                var b = Add<Button>(rt);
                var label = Label("Text", rt, "", 0f, 0f, 0f, 0f, null, TextAnchor.MiddleCenter).rectTransform;
                // Anchors 0..1 with a zero sizeDelta stretch the label over the button, whatever
                // size the button is given.
                label.anchorMin = Vector2.zero;
                label.anchorMax = Vector2.one;
                label.sizeDelta = Vector2.zero;
                label.anchoredPosition = Vector2.zero;
                Add<NamedAfterLabel>(rt);
                return b;
            });
            page.componentItemPrefab = Cached(ref result_item, () =>
            {
                var row = RowPrefab("ResultItem", 90f);
                // In the 90-unit result row the title label moves to 330 from the left and 60 up,
                // with the author line at 25 and an 80 x 80 image centred 60 from the left.
                row.Find("Label").localPosition = new Vector3(330f, 60f, 0f);
                Label("Author", row, "", 330f, 25f, 400f, 36f, BOTTOM_LEFT);
                Add<RawImage>(Rect("RawImage", row, 60f, 45f, 80f, 80f, BOTTOM_LEFT)).color = new Color(0.4f, 0.4f, 0.4f);
                Mask(row, 740f, 90f);
                return row;
            });
            page.waitIconPrefab = Cached(ref wait_icon, () =>
            {
                var rt = PrefabRect("Wait", 40f, 40f, stretch: false);
                Add<Image>(rt).color = INK;
                Add<WaitIconRotation>(rt);
                return rt;
            });
            page.loadMoreBtnPrefab = Cached(ref load_more, () =>
            {
                var rt = PrefabRect("LoadMore", 260f, 50f, stretch: false);
                // The pivot is the top centre; the inner Button gets no listener here.
                rt.pivot = new Vector2(0.5f, 1f);
                Btn("Button", rt, "load more", 0f, 0f, 240f, 44f);
                return rt;
            });
            // A translucent 30 cm box is the pointer of the warehouse model placing tool.
            Add<T_PlaceWarehouseModel>(page).warehouseBoxPrefab = PointerPrefab("Warehouse box", new Color(0.6f, 0.6f, 0.9f, 0.7f), 0.3f);
            return page;
        }

        static SettingsMicrophone MicrophonePage(SettingsMicrophone page)
        {
            var p = page.transform;
            Add<AudioSource>(page);
            page.helpText = Label("Help", p, "", 0f, 230f, 700f, 80f, null, TextAnchor.MiddleCenter);
            // A 512 x 128 render texture with no depth buffer, shown through the Graph RawImage at
            // 600 x 150.
            page.soundGraphRenderTexture = new RenderTexture(512, 128, 0);
            page.matGraph = Mat("sound graph", Color.white);
            Add<RawImage>(Rect("Graph", p, 0f, 80f, 600f, 150f)).texture = page.soundGraphRenderTexture;
            page.helpText2 = Label("Help2", p, "The red bars show what the microphone hears.", 0f, -60f, 700f, 60f, null, TextAnchor.MiddleCenter);
            page.helpText2_1 = Label("Help2_1", p, "No bars: check the microphone chosen for the headset.", 0f, -120f, 700f, 60f, null, TextAnchor.MiddleCenter);
            page.androidPermissionBtn = Btn("AndroidPermission", p, "allow the microphone", 0f, -200f, 300f, 44f, page.AskForAndroidPermission);
            // The Android permission button starts hidden.
            page.androidPermissionBtn.gameObject.SetActive(false);
            return page;
        }

        static SettingsOptions OptionsPage(SettingsOptions page)
        {
            var p = page.transform;
            float lx = -370f, rx = 20f, y = 270f;
            // The same column scheme as the rendering page, but with 50-unit rows: 270, 220, 170
            // and so on.
            float Next() { y -= 50f; return y + 50f; }

            page.toolboxSizeSlider = SliderText("ToolboxSize", p, "toolbox size", lx + 160f, Next(), 40f);
            page.toolboxFixedToggle = Tgl("ToolboxFixed", p, "toolbox doesn't follow", lx, Next());
            page.toolboxScaleOrRotateToggle = Tgl("ScaleOrRotate", p, "scale or rotate, not both", lx, Next());
            page.toolboxShowAllTools = Tgl("ShowAllTools", p, "show all tools", lx, Next());
            page.toolboxContinuousMovement = Tgl("ContinuousMovement", p, "continuous movement", lx, Next());
            page.toolboxWalkThroughWalls = Tgl("WalkThroughWalls", p, "walk through walls", lx, Next());
            // The options' order is their Dropdown index, from 0 for 'turn by 90°' to 5 for 'no
            // turn'.
            page.toolboxTurnAngle = Drop("TurnAngle", p, lx + 150f, Next(), 300f,
                                         "turn by 90°", "turn by 45°", "turn by 30°", "turn by 15°", "smooth turn", "no turn");
            y = 270f;
            page.snapSlider = SliderText("Snap", p, "snap distance", rx + 160f, Next(), 30f);
            page.roundAlongAxesToggle = Tgl("RoundAlongAxes", p, "round distances along axes", rx, Next());
            page.openGroupsNatively = Drop("OpenGroupsNatively", p, rx + 150f, Next(), 300f,
                                           "open groups: shared", "open groups: local");
            page.rememberLocationToggle = Tgl("RememberLocation", p, "remember my location", rx, Next());
            return page;
        }

        /* ---------------- keypads and small dialogs ---------------- */

        static GameObject DistanceKeypadView()
        {
            var dk = Root<DistanceKeypad>("DistanceKeypad", 440f, 600f, out var canvas);
            dk.titleText = Label("Title", canvas, "Distance Keypad", 0f, 265f, 340f, 50f, null, TextAnchor.MiddleCenter);
            CloseButton(dk, canvas, 190f, 265f);
            dk.inputField = Input<InputField>("InputField", canvas, 0f, 200f, 400f, 56f, "distance...");
            // The placeholder is the Text that Input made, cast back from the field's Graphic.
            dk.placeholderText = (Text)dk.inputField.placeholder;
            dk.inputField.onValueChanged.AddListener(dk.InputFieldChanged);
            dk.digitPanel = Rect("DigitPanel", canvas, -60f, -40f, 280f, 380f);
            dk.digitPanelScaleWithQuartersRow = new Vector3(0.85f, 0.85f, 1f);

            GameObject Column(string name, params (string, string, UnityAction)[] keys)
            {
                // Every column is a 110 x 380 rect at (150, -40), so all five overlap; keys go
                // down from 150 in steps of 75 (150, 75, 0, -75), 64 tall, leaving 11 units
                // between them.
                var col = Rect(name, canvas, 150f, -40f, 110f, 380f);
                for (int i = 0; i < keys.Length; i++)
                    Btn(keys[i].Item1, col, keys[i].Item2, 0f, 150f - 75f * i, 100f, 64f, keys[i].Item3);
                return col.gameObject;
            }
            dk.operationColumn = Column("Operations", ("Add", "+", dk.ClickAdd), ("Sub", "−", dk.ClickSub),
                                        ("Mul", "×", dk.ClickMul), ("Div", "÷", dk.ClickDiv));
            dk.typingColumn = Column("Units", ("ft", "ft", dk.ClickFeet), ("in", "in", dk.ClickInches));
            dk.typingColumnFeet = Column("UnitsDecimal", ("m", "m", dk.ClickM), ("mm", "mm", dk.ClickMm),
                                         ("ft", "ft", dk.ClickFeet), ("in", "in", dk.ClickInches));
            dk.typingColumnInches = Column("UnitsInches", ("in", "in", dk.ClickInches), ("ft", "ft", dk.ClickFeet));
            dk.typingColumnNoUnit = Column("NoUnit", ("Enter", "↵", dk.ClickM));

            var quarters = Rect("Quarters", canvas, -60f, -260f, 280f, 60f);
            string[] names = { "Space", "¼", "½", "¾" };
            for (int i = 0; i < 4; i++)
            {
                // The copy matters because a for loop's variable is shared by every iteration:
                // without it each lambda would read i after the loop, which is 4.
                int q = i;
                // Keys sit at -105, -35, 35 and 105, 64 wide, in the 280-wide row; the first one
                // shows ␣ and sends 0.
                Btn(names[i], quarters, i == 0 ? "␣" : names[i], -105f + 70f * i, 0f, 64f, 56f, () => dk.ClickQuarterInches(q));
            }
            dk.quartersRow = quarters.gameObject;
            return dk.gameObject;
        }

        static GameObject TextKeypadView()
        {
            var tk = Root<TextKeypad>("TextKeypad", 700f, 260f, out var canvas);
            tk.titleText = Label("Title", canvas, "", 0f, 90f, 560f, 50f, null, TextAnchor.MiddleCenter);
            CloseButton(tk, canvas, 320f, 90f);
            tk.inputField = Input<InputField>("InputField", canvas, 0f, 10f, 640f, 56f, "");
            Btn("Enter", canvas, "Enter", 220f, -80f, 200f, 56f, tk.OnPressedEnter);
            return tk.gameObject;
        }

        static GameObject TextNoteEditView()
        {
            var te = RootOnly<TextNoteEdit>("TextNoteEdit");
            // The canvas hangs under Articulation rather than the root, so moving or turning the
            // Articulation carries the whole panel.
            te.articulation = new GameObject("Articulation").transform;
            te.articulation.SetParent(te.transform, false);
            var canvas = CanvasUnder(te.articulation, 600f, 300f, 0.001f);
            var panel = Rect("Panel", canvas, 0f, 0f, 600f, 300f);
            te.inputField = Input<InputField>("InputField", panel, 0f, 40f, 560f, 180f, "enter text...");
            // MultiLineNewline makes Return insert a line break instead of ending the edit.
            te.inputField.lineType = InputField.LineType.MultiLineNewline;
            // TextNoteEditText sits on the field's text object and takes a minimum size and
            // margins.
            var note_text = te.inputField.textComponent.gameObject.AddComponent<TextNoteEditText>();
            note_text.minimumSize = new Vector2(300f, 60f);
            note_text.margins = new Vector2(20f, 20f);
            Btn("OK", panel, "OK", 180f, -105f, 160f, 56f, te.ClickOK);
            Btn("Cancel", panel, "Cancel", 0f, -105f, 160f, 56f, te.ClickCancel);
            // A lambda for the same reason as on the search page: OnPressedEnter takes an
            // argument.
            Btn("Enter", panel, "↵", -180f, -105f, 160f, 56f, () => te.OnPressedEnter(null));
            return te.gameObject;
        }

        static RectTransform ifc_box;

        static GameObject EntityInfoView()
        {
            var dlg = Root<EntityInfoDlg>("EntityInfoDlg", 620f, 760f, out var canvas);
            dlg.titleText = Label("Title", canvas, "", 0f, 340f, 500f, 50f, null, TextAnchor.MiddleCenter);
            CloseButton(dlg, canvas, 280f, 340f);
            // Not lazy: this viewport gets no MaskVerticalLazyList.
            var scroll = ScrollView("InfoPanel", canvas, 0f, -30f, 580f, 660f, out dlg.contentTransform, lazy: false);
            dlg.infoPanelGameObject = scroll.gameObject;
            dlg.contentScrollbar = scroll.verticalScrollbar;
            var info = Label("InfoText", dlg.contentTransform, "", 10f, -10f, 540f, 300f, TOP_LEFT, TextAnchor.UpperLeft);
            // Anchored and pivoted at the content's top-left, the text's corner ends up 10 units
            // in and 10 down from the content's corner.
            info.rectTransform.pivot = TOP_LEFT;
            info.rectTransform.localPosition = new Vector3(10f, -10f, 0f);
            dlg.entityInfoText = info;
            dlg.fullScrollAreaMarginsY = 20f;
            dlg.dynCompFontSize = 24f;
            dlg.firstGapBeforeIfcBox = 30f;
            dlg.gapBetweenIfcBoxes = 20f;
            dlg.entityIfcBoxPrefab = Cached(ref ifc_box, () =>
            {
                var box = PrefabRect("IfcBox", 540f, 200f, stretch: false);
                // The box hangs from its top-left pivot and its children are measured from that
                // corner, so the title centred at 270 is centred across the 540-unit box, 30 down.
                box.pivot = new Vector2(0f, 1f);
                Add<Image>(box).color = Color.white;
                Label("Title", box, "", 270f, -30f, 520f, 50f, TOP_LEFT);
                var item = Rect("IfcItem", box, 270f, -100f, 520f, 84f, TOP_LEFT);
                // Key and value split the item: each is 250 wide, centred 130 left and right of
                // the item's middle.
                Label("Key", item, "", -130f, 0f, 250f, 80f);
                var value_bg = Img("ValueBg", item, 130f, 0f, 250f, 80f, new Color(0.9f, 0.9f, 1f));
                Label("Value", value_bg.transform, "", 0f, 0f, 240f, 80f);
                return box;
            });
            return dlg.gameObject;
        }

        static Button TwoTextButton(string name, Transform parent, string text, float x, UnityAction click)
        {
            var rt = Rect(name, parent, x, -50f, 80f, 70f);
            Add<Image>(rt).color = Color.white;
            var b = Add<Button>(rt);
            // Two copies of the glyph: the grey Dim and, drawn after it, the Lit one; nothing here
            // chooses which is shown.
            Label("Dim", rt, text, 0f, 0f, 80f, 70f, null, TextAnchor.MiddleCenter).color = new Color(0.6f, 0.6f, 0.6f);
            Label("Lit", rt, text, 0f, 0f, 80f, 70f, null, TextAnchor.MiddleCenter);
            b.onClick.AddListener(click);
            return b;
        }

        static GameObject AudioPlayerView()
        {
            var dlg = Root<AudioDlgPlayer>("AudioDlgPlayer", 560f, 220f, out var canvas);
            dlg.waveIconImage = Add<RawImage>(Rect("WaveIcon", canvas, -220f, 40f, 40f, 100f));
            dlg.waveIconDisabled = new Color(0.6f, 0.6f, 0.6f);
            dlg.waveIconReady = Color.white;
            dlg.waveIconPlay = new Color(0.3f, 0.9f, 0.3f);
            dlg.waveIconRecord = new Color(0.9f, 0.2f, 0.2f);
            // The playback position is a ScrollbarWithClick on a 420 x 30 white bar, read left to
            // right.
            dlg.scrollbar = Add<ScrollbarWithClick>(Img("Position", canvas, 40f, 40f, 420f, 30f, Color.white));
            dlg.scrollbar.direction = Scrollbar.Direction.LeftToRight;
            // The recording text covers the same place and starts hidden.
            dlg.recordingText = Label("Recording", canvas, "recording...", 40f, 40f, 420f, 40f, null, TextAnchor.MiddleCenter);
            dlg.recordingText.gameObject.SetActive(false);
            dlg.playButton = TwoTextButton("Play", canvas, "▶", -150f, dlg.ClickPlay);
            dlg.pauseButton = TwoTextButton("Pause", canvas, "❚❚", -50f, dlg.ClickPause);
            dlg.recButton = TwoTextButton("Rec", canvas, "●", 50f, dlg.ClickRec);
            Add<HintInPopupDialog>(dlg.recButton);
            dlg.closeButton = TwoTextButton("Close", canvas, "✕", 200f, Closer(dlg));
            return dlg.gameObject;
        }

        static MaterialSphere sphere_prefab;
        static Transform sphere_current, sphere_highlight;

        static GameObject MaterialsView()
        {
            // This canvas counts in metres: the spheres are 7 cm, 9 cm apart.
            var dlg = Root<MaterialsDialog>("MaterialsDialog", 0.5f, 0.55f, out var canvas, scale: 1f);
            // Font size 1 instead of 24, since a unit here is a metre and the title is only 0.05
            // tall.
            Label("Title", canvas, "Materials", 0f, 0.245f, 0.3f, 0.05f, null, TextAnchor.MiddleCenter).fontSize = 1;
            Btn("Close", canvas, "✕", 0.22f, 0.245f, 0.04f, 0.04f, Closer(dlg));
            Btn("Model", canvas, "in the model", -0.12f, 0.19f, 0.22f, 0.04f, () => dlg.ShowPage(0));
            Btn("Library", canvas, "library", 0.12f, 0.19f, 0.22f, 0.04f, () => dlg.ShowPage(1));
            // Blank sprites fill the three icon fields.
            dlg.duplicateIcon = BlankSprite();
            dlg.changeColorIcon = BlankSprite();
            dlg.quickPaletteIcon = BlankSprite();
            dlg.pages = new[] { MaterialsPage<MaterialModelContent>("ModelPage", canvas),
                                MaterialsPage<MaterialSkmContent>("LibraryPage", canvas) };
            // Only the library page is deactivated, so the dialog opens on the model page.
            dlg.pages[1].SetActive(false);
            return dlg.gameObject;
        }

        static GameObject MaterialsPage<T>(string name, Transform canvas) where T : MaterialBaseContent
        {
            // A 2 cm scrollbar in this dialog's metre units; the page component goes on the
            // content, so it lives inside the scrolling part.
            var scroll = ScrollView(name, canvas, 0f, -0.05f, 0.48f, 0.42f, out var content, bar: 0.02f);
            var page = Add<T>(content);
            page.gridMin = new Vector2(0.09f, 0.09f);
            page.extraY = 0.04f;
            page.sphereHighlightMat = Mat("sphere highlight", new Color(0.7f, 0.7f, 0.7f));
            page.sphereHighlightPressedMat = Mat("sphere pressed", new Color(0.3f, 0.5f, 1f));
            page.sphereHighlightCurMat = Mat("sphere current", new Color(1f, 0.6f, 0.8f));
            page.defaultBackMat = Mat("default material", Color.white);
            // Both pages share this sphere prefab and the two below, since the second call finds
            // them cached; only the materials are made anew for each page.
            page.spherePrefab = Cached(ref sphere_prefab, () =>
            {
                var rt = PrefabRect("Sphere", 0.07f, 0.07f, stretch: false);
                // On layer 11, with a 3.5 cm collider radius, half of its 7 cm size.
                rt.gameObject.layer = 11;
                Add<SphereCollider>(rt).radius = 0.035f;
                return Add<MaterialSphere>(rt);
            });
            page.sphereCurrentPrefab = Cached(ref sphere_current, () =>
            {
                var rt = PrefabRect("Current", 0.08f, 0.08f, stretch: false);
                Add<Image>(rt).color = new Color(1f, 0.6f, 0.8f);
                return rt;
            });
            page.sphereHighlightPrefab = Cached(ref sphere_highlight, () =>
            {
                var rt = PrefabRect("Highlight", 0.085f, 0.085f, stretch: false);
                Add<MaterialSphere>(rt);
                // A small knob with its icon and a + button, both 2.5 cm, up and to the right of
                // the highlight's centre, and a name label below it.
                var knob = Add<GraphicWithClick>(Rect("Knob", rt, 0.045f, 0.03f, 0.025f, 0.025f));
                Img("Icon", knob.transform, 0f, 0f, 0.02f, 0.02f, Color.white);
                Btn("ButtonPlus", rt, "+", 0.045f, 0.03f, 0.025f, 0.025f);
                Label("Name", rt, "", 0f, -0.055f, 0.2f, 0.03f, null, TextAnchor.MiddleCenter).fontSize = 1;
                return rt;
            });
            return scroll.gameObject;
        }

        static GameObject MessageBoxView()
        {
            var box = Root<MessageBoxDialog>("MessageBoxDialog", 700f, 400f, out var canvas);
            box.titleText = Label("Title", canvas, "", 0f, 150f, 640f, 60f, null, TextAnchor.MiddleCenter);
            box.messageText = Label("Message", canvas, "", 0f, 20f, 640f, 200f, null, TextAnchor.UpperLeft);
            // Yes/No and OK/Cancel share the same two places; none of them is wired here.
            box.yesButton = Btn("Yes", canvas, "Yes", -120f, -140f, 200f, 60f);
            box.noButton = Btn("No", canvas, "No", 120f, -140f, 200f, 60f);
            box.okButton = Btn("OK", canvas, "OK", -120f, -140f, 200f, 60f);
            box.cancelButton = Btn("Cancel", canvas, "Cancel", 120f, -140f, 200f, 60f);
            return box.gameObject;
        }

        static RectTransform file_entry;
        static Button extra_button;

        static GameObject FileOpenView()
        {
            var dlg = Root<FileOpenDialog>("FileOpenDialog", 800f, 760f, out var canvas);
            dlg.titleText = Label("Title", canvas, "", 0f, 340f, 680f, 50f, null, TextAnchor.MiddleCenter);
            CloseButton(dlg, canvas, 370f, 340f);
            dlg.folderText = Label("Folder", canvas, "", 0f, 285f, 760f, 50f);
            ScrollView("Files", canvas, 0f, -20f, 760f, 540f, out dlg.contentRtr);
            dlg.entryHeight = 40f;
            dlg.entryPrefab = Cached(ref file_entry, () =>
            {
                var row = PrefabRect("Entry", 0f, 40f);
                Add<GraphicWithClick>(row).color = Color.clear;
                // The entry's label, centred at 370 and 720 wide, spans 10 to 730 of the 740-unit
                // viewport, 10 units in from each side.
                Label("Label", row, "", 370f, 20f, 720f, 38f, BOTTOM_LEFT);
                return row;
            });
            dlg.extraButtonsRtr = Rect("ExtraButtons", canvas, 0f, -330f, 760f, 56f);
            // With the pivot at the left middle and the position at (-380, -330), the strip's left
            // edge is 20 units in from the left side of the 800-wide canvas.
            dlg.extraButtonsRtr.pivot = new Vector2(0f, 0.5f);
            dlg.extraButtonsRtr.localPosition = new Vector3(-380f, -330f, 0f);
            dlg.extraButtonPrefab = Cached(ref extra_button, () =>
            {
                var rt = PrefabRect("ExtraButton", 220f, 50f, stretch: false);
                rt.pivot = new Vector2(0f, 0.5f);
                Add<Image>(rt).color = Color.white;
                var b = Add<Button>(rt);
                Label("Text", rt, "", 110f, 25f, 210f, 50f, BOTTOM_LEFT, TextAnchor.MiddleCenter);
                return b;
            });
            return dlg.gameObject;
        }

        static GameObject ColorView()
        {
            var dlg = Root<ColorDialog>("ColorDialog", 600f, 420f, out var canvas);
            dlg.titleText = Label("Title", canvas, "", 0f, 170f, 500f, 50f, null, TextAnchor.MiddleCenter);
            CloseButton(dlg, canvas, 270f, 170f);
            // Ranges of 0 to 1, the scale of Color's channels, which ColorDialog reads straight
            // from the sliders.
            dlg.redSlider = Sld("Red", canvas, -60f, 100f, 360f, 0f, 1f);
            dlg.greenSlider = Sld("Green", canvas, -60f, 50f, 360f, 0f, 1f);
            dlg.blueSlider = Sld("Blue", canvas, -60f, 0f, 360f, 0f, 1f);
            dlg.preview = Img("Preview", canvas, 220f, 50f, 100f, 100f, Color.white);
            dlg.hexField = Input<InputField>("Hex", canvas, -60f, -70f, 240f, 50f, "#RRGGBB");
            // OK gets no listener here: OpenColorDialog adds the one that accepts the colour.
            dlg.okButton = Btn("OK", canvas, "OK", 160f, -160f, 180f, 56f);
            // Cancel only closes, leaving the dialog's accepted flag unset.
            Btn("Cancel", canvas, "Cancel", -60f, -160f, 180f, 56f, Closer(dlg));
            return dlg.gameObject;
        }
    }


    /// <summary>
    /// Names its object after its label (its first text), so that the rows built from one prefab
    /// can be told apart by path.
    /// </summary>
    public class NamedAfterLabel : MonoBehaviour
    {
        /// <summary>
        /// Runs every frame, so a row is renamed once its label is filled in after it was made;
        /// GetComponentInChildren finds the first active Text on the object or below it, and the
        /// name is set only when it differs.
        /// </summary>
        void LateUpdate()
        {
            var label = GetComponentInChildren<Text>();
            if (label != null && name != label.text)
                name = label.text;
        }
    }
}
