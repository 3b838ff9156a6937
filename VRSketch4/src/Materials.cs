using System;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4;

/// <summary>
/// The model's materials (a component of the start scene, got through SceneLoader.Get). The Plug
/// describes them with three commands:
///   "materials": names = the material names; their order gives the indices that the entity
///                stream uses (index i = names[i], -1 = the default material);
///   "material":  name, material_def = display name, colour, alpha (0 = special passthrough) and,
///                for a textured material, the tile width and height (feet) and pixel size;
///   "texture":   name, raw data = the image file (PNG or JPEG), material_def as above (optional).
/// Each SourceMaterial holds the HugeSketch material that faces draw with; changing a material
/// updates it in place when the huge sketch allows, or else replaces it and has the background
/// thread rebuild the faces that used the old one. Also keeps the paint bucket's selected
/// material and the quick palette (the most recently taken materials).
/// </summary>
public class Materials : MonoBehaviour
{
    public const int QUICK_ACCESS_MAX = 11;
    static readonly Color DEFAULT_FRONT_COLOR = Color.white;
    static readonly Color DEFAULT_BACK_COLOR = new Color(164 / 255f, 178 / 255f, 187 / 255f, 1f);

    SourceMaterial default_material;
    readonly List<SourceMaterial> model_materials = new List<SourceMaterial>();
    readonly Dictionary<string, SourceMaterial> by_name = new Dictionary<string, SourceMaterial>();
    readonly List<SourceMaterial> quick_access = new List<SourceMaterial>();
    SourceMaterial selected_material;
    readonly _MaterialUpdates updates = new _MaterialUpdates();

    /// <summary>
    /// Huge-sketch materials replaced since the background thread last rebuilt their faces. Lock
    /// the object itself to read or change it.
    /// </summary>
    public class _MaterialUpdates
    {
        public readonly HashSet<HugeSketch.HSMaterial> old_materials = new HashSet<HugeSketch.HSMaterial>();
        /// <summary>
        /// The faces using old_materials must be found and rebuilt (not only recoloured).
        /// </summary>
        public bool must_walk;

        public void ClearOldMaterials()
        {
            old_materials.Clear();
            must_walk = false;
        }
    }

    public SourceMaterial GetDefaultMaterial()
    {
        if (default_material == null)
        {
            default_material = new SourceMaterial {
                name = "", display_name = "Default", is_default_material = true,
                color = DEFAULT_FRONT_COLOR,
            };
            RefreshHSMaterial(default_material);
        }
        return default_material;
    }

    /// <summary>
    /// Index 0 is the default material, index i + 1 the i-th name of "materials": the table the
    /// entity stream's material indices refer to (shifted by one).
    /// </summary>
    public SourceMaterial[] GetAllModelMaterials()
    {
        var result = new SourceMaterial[model_materials.Count + 1];
        result[0] = GetDefaultMaterial();
        model_materials.CopyTo(result, 1);
        foreach (var srcmat in result)
            if (srcmat.hsmat == null)
                RefreshHSMaterial(srcmat);
        return result;
    }

    public SourceMaterial GetSourceMaterialByName(string name)
    {
        if (name == null)
            return null;
        if (name == "")
            return GetDefaultMaterial();
        return by_name.TryGetValue(name, out var srcmat) ? srcmat : null;
    }

    public SourceMaterial GetSelectedMaterial() => selected_material ?? GetDefaultMaterial();

    /// <summary>
    /// Forgets the previous model's materials (the default material stays).
    /// </summary>
    public void ClearMaterials()
    {
        model_materials.Clear();
        by_name.Clear();
        quick_access.Clear();
        selected_material = null;
        lock (updates)
            updates.ClearOldMaterials();
    }

    /// <summary>
    /// "materials": the model's material list, in the order of the entity stream's indices.
    /// </summary>
    public void SetNames(string[] names)
    {
        model_materials.Clear();
        if (names == null)
            return;
        foreach (var name in names)
            model_materials.Add(GetOrAdd(name));
        PageMatList();
    }

    SourceMaterial GetOrAdd(string name)
    {
        if (!by_name.TryGetValue(name, out var srcmat))
        {
            srcmat = new SourceMaterial { name = name, display_name = name };
            by_name[name] = srcmat;
        }
        return srcmat;
    }

    void ApplyDefinition(SourceMaterial srcmat, QMaterialDef def)
    {
        if (!string.IsNullOrEmpty(def.display_name))
            srcmat.display_name = def.display_name;
        Color color = QCommand.ColRGB(def.color);
        color.a = Mathf.Clamp01(def.alpha);
        srcmat.color = color;
        srcmat.SpecialPassthrough = def.alpha <= 0;
        if (def.width > 0 && def.height > 0)
        {
            srcmat.has_texture = true;
            srcmat.width_inches = (float)(def.width * 12);
            srcmat.height_inches = (float)(def.height * 12);
        }
    }

    /// <summary>
    /// "material": defines or changes one material.
    /// </summary>
    public void ImportMaterial(QCommand command)
    {
        if (string.IsNullOrEmpty(command.name))
            return;
        var srcmat = GetOrAdd(command.name);
        if (command.material_def != null)
        {
            bool had_texture = srcmat.has_texture;
            ApplyDefinition(srcmat, command.material_def);
            if (had_texture && !(command.material_def.width > 0))
            {
                srcmat.has_texture = false;
                srcmat.CurrentTexture = null;
                srcmat.hstexture = null;
            }
        }
        Changed(srcmat);
        PageMatList();
    }

    /// <summary>
    /// "texture": the image of a textured material.
    /// </summary>
    public void ImportTexture(QCommand command)
    {
        if (string.IsNullOrEmpty(command.name))
            return;
        var srcmat = GetOrAdd(command.name);
        if (command.material_def != null)
            ApplyDefinition(srcmat, command.material_def);
        var tex = new Texture2D(2, 2) { name = command.name };
        if (!tex.LoadImage(command._rawdata))
            Debug.LogWarning("texture '" + command.name + "': image not readable");
        srcmat.has_texture = true;
        srcmat.CurrentTexture = tex;

        var new_hstex = new HugeSketch.HSTexture(tex, new Vector2(srcmat.width_inches, srcmat.height_inches),
                                                 AnyTransparentPixels(tex));
        if (srcmat.hstexture != null && srcmat.hstexture.TryUpdateWith(new_hstex))
            MaterialsUpdatedInPlace();
        else
        {
            srcmat.hstexture = new_hstex;
            Changed(srcmat);
        }
    }

    static bool AnyTransparentPixels(Texture2D tex)
    {
        if (tex.width <= 0 || tex.height <= 0)
            return false;
        foreach (var c in tex.GetPixels())
            if (c.a < 0.99f)
                return true;
        return false;
    }

    /// <summary>
    /// "select_mat": the Plug's current material becomes the selected one, if the model has it.
    /// </summary>
    public bool TryReplaceMaterialByName(string name)
    {
        var srcmat = GetSourceMaterialByName(name);
        if (srcmat == null)
            return false;
        SelectMaterial(srcmat);
        return true;
    }

    /// <summary>
    /// The paint bucket's material: one of the model's, or one of the library's (a material file).
    /// </summary>
    public void SelectMaterial(SourceMaterial srcmat)
    {
        selected_material = srcmat;
        if (VRSketch4.Dialog.MaterialsDialog.TryGetMaterialBaseContent(out var page))
            page.UpdateCurrentMaterial();
    }

    /// <summary>
    /// The open materials dialog's page of the model's materials follows their list.
    /// </summary>
    static void PageMatList()
    {
        if (VRSketch4.Dialog.MaterialsDialog.TryGetMaterialBaseContent(out var page) && page is VRSketch4.Dialog.MaterialModelContent)
            page.UpdateMatList();
    }

    /// <summary>
    /// Puts the material first in the quick palette, which keeps the QUICK_ACCESS_MAX latest.
    /// </summary>
    public void AddQuickAccessMaterial(SourceMaterial srcmat)
    {
        quick_access.Remove(srcmat);
        quick_access.Insert(0, srcmat);
        if (quick_access.Count > QUICK_ACCESS_MAX)
            quick_access.RemoveRange(QUICK_ACCESS_MAX, quick_access.Count - QUICK_ACCESS_MAX);
        SelectMaterial(srcmat);
    }

    /// <summary>
    /// Shows srcmat.color and SpecialPassthrough on the faces using the material. The network
    /// side (telling the Plug) is the caller's; local_only changes nothing here.
    /// </summary>
    public void UpdateSolidColor(SourceMaterial srcmat, bool local_only = false)
    {
        Changed(srcmat);
    }

    /// <summary>
    /// The default material's colours are fixed (white front, grey-blue back); this restores them.
    /// </summary>
    public void AdjustDefaultMaterialColors()
    {
        var def = GetDefaultMaterial();
        if (def.color != DEFAULT_FRONT_COLOR)
        {
            def.color = DEFAULT_FRONT_COLOR;
            Changed(def);
        }
    }

    /// <summary>
    /// The display quality settings pick the shader variant (high quality or plain), the ambient
    /// light and the edge style that the huge sketches draw the materials with.
    /// </summary>
    public void AdjustShadersForQuality()
    {
        SceneLoader.Get<Model>().geometry?.UpdateEdgeStyle();
    }

    /// <summary>
    /// The ambient light of the faces, from the "ambient light" percentage setting, in the huge
    /// sketches' shaders.
    /// </summary>
    public void UpdateAmbientColor()
    {
        var geometry = SceneLoader.Get<Model>().geometry;
        if (geometry != null)
            foreach (var large_sketch in geometry.large_sketches)
                large_sketch.SetGlobalAmbientLight(VRSketch4.Dialog.SettingsRendering.AmbientLightPercentageSetting / 100f);
    }

    /* ---- keeping the huge sketch's materials in step ---- */

    static HugeSketch.HSMaterial BuildHSMaterial(SourceMaterial srcmat, Color color)
    {
        HugeSketch.HSMaterial.EFlags flags = 0;
        if (srcmat.SpecialPassthrough)
            flags |= HugeSketch.HSMaterial.EFlags.Passthrough;
        HugeSketch.HSTexture tex = null;
        if (srcmat.has_texture)
        {
            flags |= HugeSketch.HSMaterial.EFlags.UseTexcoordQ;
            if (srcmat.hstexture == null)
                srcmat.hstexture = new HugeSketch.HSTexture(null,
                    new Vector2(srcmat.width_inches, srcmat.height_inches), false);
            tex = srcmat.hstexture;
        }
        return new HugeSketch.HSMaterial(color, flags, tex);
    }

    /// <summary>
    /// A material gets its huge-sketch material when the model first uses it (start_update);
    /// later changes go through Refresh.
    /// </summary>
    void Changed(SourceMaterial srcmat)
    {
        if (srcmat.hsmat != null)
            RefreshHSMaterial(srcmat);
    }

    void RefreshHSMaterial(SourceMaterial srcmat)
    {
        srcmat.hsmat = Refresh(srcmat.hsmat, BuildHSMaterial(srcmat, srcmat.color));
        if (srcmat.is_default_material)
            srcmat.hsmat_back = Refresh(srcmat.hsmat_back, BuildHSMaterial(srcmat, DEFAULT_BACK_COLOR));
    }

    HugeSketch.HSMaterial Refresh(HugeSketch.HSMaterial old, HugeSketch.HSMaterial fresh)
    {
        if (old == null)
            return fresh;
        if (old.TryUpdateWith(fresh))
        {
            MaterialsUpdatedInPlace();
            return old;
        }
        var geometry = CurrentGeometry();
        if (geometry != null)
        {
            lock (updates)
            {
                updates.old_materials.Add(old);
                updates.must_walk = true;
            }
            geometry.bkgnd_thread.RApplyMaterialReplacements(updates);
        }
        return fresh;
    }

    static VRSketch4.Geometry CurrentGeometry()
    {
        var model = SceneLoader.Get<Model>();
        return model != null ? model.geometry : null;
    }

    static void MaterialsUpdatedInPlace()
    {
        var geometry = CurrentGeometry();
        if (geometry != null)
            foreach (var hs in geometry.large_sketches)
                hs.MaterialsHaveBeenUpdated();
    }


    /// <summary>
    /// The texture mapping of one side of a face, for measuring texture positions. Points are in
    /// the coordinates the Plug knows (before any native group opening); GetUV answers in texture
    /// tiles.
    /// </summary>
    public class SourceUV
    {
        readonly SourceMaterial material;
        readonly Vector3[] uv;
        readonly NativeTransform native;

        public SourceUV(FaceDefinition fdef, bool on_front, GroupGeometry ggeom)
        {
            material = fdef.GetSourceMaterial(on_front);
            uv = on_front ? fdef.uv1 : fdef.uv2;
            native = ggeom.gdef.cdef.native_transform;
        }

        /// <summary>
        /// True when this side has a texture and its own finite mapping.
        /// </summary>
        public bool Active()
        {
            return material != null && material.has_texture && uv != null && uv.Length >= 4
                && CheckFinite.IsFinite(uv[0]) && CheckFinite.IsFinite(uv[1])
                && CheckFinite.IsFinite(uv[2]) && CheckFinite.IsFinite(uv[3]);
        }

        public Vector2 GetUV(Vector3 point)
        {
            Vector3d p = point;
            if (native != null)
                p = native.transform.MultiplyPoint(p);
            // uvq = uv[0] + x uv[1] + y uv[2] + z uv[3], in inches of texture; divided by q and
            // by the tile size it gives tiles.
            Vector3d uvq = (Vector3d)uv[0] + p.x * (Vector3d)uv[1] + p.y * (Vector3d)uv[2] + p.z * (Vector3d)uv[3];
            double q = uvq.z == 0 ? 1 : uvq.z;
            return new Vector2((float)(uvq.x / q / material.width_inches),
                               (float)(uvq.y / q / material.height_inches));
        }
    }
}
