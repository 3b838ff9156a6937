using UnityEngine;

/// <summary>
/// One material of the model, as the Plug describes it ("materials", "material" and "texture"
/// commands; see Materials). Faces, groups and the material dialogs share these objects. hsmat is
/// what the huge sketch draws with; Materials replaces it when the material changes.
/// </summary>
public class SourceMaterial
{
    /// <summary>
    /// The model's name of the material, its key in the Plug; "" for the default material.
    /// </summary>
    public string name;
    public string display_name;
    public Color color = Color.white;
    public bool is_default_material;
    /// <summary>
    /// Set when the material has a texture, from its "material" command on; the image itself may
    /// arrive later ("texture"), until then CurrentTexture is null.
    /// </summary>
    public bool has_texture;
    /// <summary>
    /// The texture file for materials imported from outside the model (not used for the model's
    /// own materials, which keep null).
    /// </summary>
    public string external_file_name;
    /// <summary>
    /// Size of one texture tile, in inches. Face UVs are stored multiplied by these, so that
    /// dividing by them gives tiles.
    /// </summary>
    public float width_inches = 1, height_inches = 1;
    public float width_meters => width_inches * 0.0254f;
    public float height_meters => height_inches * 0.0254f;
    /// <summary>
    /// Faces and groups that referred to this material while the model was parsed.
    /// </summary>
    public int usage_count;
    /// <summary>
    /// Faces with this material show the passthrough camera image (their colour alpha is 0).
    /// </summary>
    public bool SpecialPassthrough;

    public Texture CurrentTexture { get; internal set; }

    internal HugeSketch.HSTexture hstexture;
    internal HugeSketch.HSMaterial hsmat;
    /// <summary>
    /// Only on the default material: what back faces with the default material show.
    /// </summary>
    internal HugeSketch.HSMaterial hsmat_back;

    public override string ToString() => $"SourceMaterial({name})";
}
