using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// The materials dialog: pages of material spheres (the model's materials, the library of
    /// material files), one shown at a time, and the icons of its menus.
    /// </summary>
    public class MaterialsDialog : MonoBehaviour
    {
        public Sprite duplicateIcon, changeColorIcon, quickPaletteIcon;
        public GameObject[] pages;

        /// <summary>
        /// The page shown in the open materials dialog, if one is open.
        /// </summary>
        public static bool TryGetMaterialBaseContent(out MaterialBaseContent content)
        {
            var dlg = PopupDialogsContainer.GetDialog<MaterialsDialog>();
            content = dlg != null ? dlg.GetComponentInChildren<MaterialBaseContent>() : null;
            return content != null;
        }

        public void ShowPage(int index)
        {
            for (int i = 0; i < pages.Length; i++)
                pages[i].SetActive(i == index);
        }
    }


    /// <summary>
    /// One sphere of a materials page, for the material 'materialIndex' of the page; the pointer on
    /// it highlights, presses and takes that material. Its copies used as borders (no _srcmat)
    /// pass the pointer on to the sphere they border. A sphere is named after its material, so
    /// that a path reaches it.
    /// </summary>
    public class MaterialSphere : MaskableGraphic, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerClickHandler
    {
        public int materialIndex;
        public Texture materialTexture;
        internal SourceMaterial _srcmat;
        internal Transform _border_current, _border_highlight;

        void Report(MaterialBaseContent.EState state)
        {
            var sphere = _srcmat != null ? this : transform.parent != null ? transform.parent.GetComponentInParent<MaterialSphere>() : null;
            var page = GetComponentInParent<MaterialBaseContent>();
            if (sphere != null && page != null && PopupDialog.AcceptsInput(this))
                page.SetState(sphere.materialIndex, state);
        }

        void LateUpdate()
        {
            if (_srcmat != null && name != _srcmat.display_name)
                name = _srcmat.display_name;
        }

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData) => Report(MaterialBaseContent.EState.Entered);
        void IPointerExitHandler.OnPointerExit(PointerEventData eventData) => Report(MaterialBaseContent.EState.Left);
        void IPointerDownHandler.OnPointerDown(PointerEventData eventData) => Report(MaterialBaseContent.EState.Pressed);
        void IPointerClickHandler.OnPointerClick(PointerEventData eventData) => Report(MaterialBaseContent.EState.Clicked);
    }


    /// <summary>
    /// The model's materials, the default material first; the current one is the paint bucket's.
    /// </summary>
    public class MaterialModelContent : MaterialBaseContent
    {
        protected override SourceMaterial[] PageFetchMats() => materials.GetAllModelMaterials();

        protected override void GetMaterialThumbnail(SourceMaterial srcmat, out Color color, out Texture texture)
        {
            color = srcmat.color;
            texture = srcmat.CurrentTexture;
        }

        protected override int PageCurrentIndex() =>
            srcmats_dict.TryGetValue(materials.GetSelectedMaterial(), out int index) ? index : -1;
    }


    /// <summary>
    /// The library of material files (.skm): those found in the folders the host named
    /// (LocalFilesSkmReader) and those the host sent (RemoteSkmReader). Read once, until
    /// ClearCache. Their materials aren't the model's, so none is the current one.
    /// </summary>
    public class MaterialSkmContent : MaterialBaseContent
    {
        static SourceMaterial[] cache;
        static readonly Dictionary<SourceMaterial, Texture2D> thumbnails = new Dictionary<SourceMaterial, Texture2D>();

        public static void ClearCache()
        {
            foreach (var tex in thumbnails.Values)
                tex.DestroyTexture();
            thumbnails.Clear();
            cache = null;
            if (MaterialsDialog.TryGetMaterialBaseContent(out var page) && page is MaterialSkmContent)
                page.UpdateMatList();
        }

        protected override SourceMaterial[] PageFetchMats()
        {
            if (cache == null)
            {
                var list = new List<SourceMaterial>();
                foreach (var path in LocalFilesSkmReader.Files)
                    Add(list, path, File.ReadAllBytes(path));
                foreach (var kv in RemoteSkmReader.Received)
                    Add(list, kv.Key, kv.Value);
                cache = list.ToArray();
            }
            return cache;
        }

        static void Add(List<SourceMaterial> list, string path, byte[] data)
        {
            var skm = SkmFile.Read(data);
            if (skm == null)
            {
                Debug.LogWarning("Not a material file: " + path);
                return;
            }
            string name = Path.GetFileNameWithoutExtension(path);
            var srcmat = new SourceMaterial
            {
                name = name, display_name = name, color = skm.color,
                has_texture = skm.has_texture, external_file_name = path,
            };
            if (skm.thumbnail_png != null)
            {
                var tex = new Texture2D(1, 1);
                if (tex.LoadImage(skm.thumbnail_png))
                    thumbnails[srcmat] = tex;
            }
            list.Add(srcmat);
        }

        protected override void GetMaterialThumbnail(SourceMaterial srcmat, out Color color, out Texture texture)
        {
            color = srcmat.color;
            texture = thumbnails.TryGetValue(srcmat, out var tex) ? tex : null;
        }

        protected override int PageCurrentIndex() => -1;
    }
}
