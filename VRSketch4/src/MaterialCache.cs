using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4 {

/// <summary>
/// Copies of a base material, one per colour, made on first request and kept. The optional
/// builder sets the colour on a new copy; without one the copy's colour is simply set.
/// </summary>
public class MaterialCache
{
    public delegate void Builder(Material material, Color color);

    readonly Material base_material;
    readonly Builder builder;
    readonly Dictionary<Color, Material> cache = new Dictionary<Color, Material>();

    public MaterialCache(Material base_material, Builder builder = null)
    {
        this.base_material = base_material;
        this.builder = builder;
    }

    public Material Get(Color color)
    {
        if (!cache.TryGetValue(color, out var material))
        {
            material = new Material(base_material);
            if (builder != null)
                builder(material, color);
            else
                material.color = color;
            cache[color] = material;
        }
        return material;
    }

    /// <summary>
    /// A see-through tint: the colour with its alpha.
    /// </summary>
    public static void BuildAlphaMaterial(Material material, Color color)
    {
        material.color = color;
    }

    /// <summary>
    /// An outline: the colour, fully opaque.
    /// </summary>
    public static void BuildHighlightMaterial(Material material, Color color)
    {
        color.a = 1f;
        material.color = color;
    }
}
}
