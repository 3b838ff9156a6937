using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows an object greyed out, or back in its own materials: each material gets a grey copy
/// (same settings, grey colour, same alpha), made once and shared.
/// </summary>
public static class GrayedOutMaterials
{
    static readonly Color GREY = new Color(0.5f, 0.5f, 0.5f);
    static readonly Dictionary<Material, Material> grey_of = new Dictionary<Material, Material>();
    static readonly Dictionary<Material, Material> original_of = new Dictionary<Material, Material>();

    public static void SetGrayedOutMaterials(this GameObject go, bool grey)
    {
        foreach (var renderer in go.GetComponentsInChildren<Renderer>())
        {
            var mats = renderer.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
                if (mats[i] != null)
                    mats[i] = grey ? Grey(mats[i]) : Original(mats[i]);
            renderer.sharedMaterials = mats;
        }
    }

    static Material Grey(Material mat)
    {
        if (original_of.ContainsKey(mat))
            return mat;         // already grey
        if (!grey_of.TryGetValue(mat, out var grey))
        {
            grey = new Material(mat) { color = new Color(GREY.r, GREY.g, GREY.b, mat.color.a) };
            grey_of[mat] = grey;
            original_of[grey] = mat;
        }
        return grey;
    }

    static Material Original(Material mat)
    {
        return original_of.TryGetValue(mat, out var original) ? original : mat;
    }
}
