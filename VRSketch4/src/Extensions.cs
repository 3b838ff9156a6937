using System;
using UnityEngine;

/// <summary>
/// Colour helpers.
/// </summary>
public static class ColorExtension
{
    /// <summary>
    /// The same colour with another alpha.
    /// </summary>
    public static Color CustomizeAlpha(this Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }
}

/// <summary>
/// Destroying engine objects, null-safe: the deferred Destroy (end of frame) or DestroyImmediate.
/// </summary>
public static class DestroyExtensions
{
    public static void DestroyGameObject(this GameObject go)
    {
        if (go != null)
            UnityEngine.Object.Destroy(go);
    }

    public static void DestroyGameObjectImmediate(this GameObject go)
    {
        if (go != null)
            UnityEngine.Object.DestroyImmediate(go);
    }

    public static void DestroyComponent(this Component component)
    {
        if (component != null)
            UnityEngine.Object.Destroy(component);
    }

    public static void DestroyMesh(this Mesh mesh)
    {
        if (mesh != null)
            UnityEngine.Object.Destroy(mesh);
    }

    public static void DestroyMaterial(this Material material)
    {
        if (material != null)
            UnityEngine.Object.Destroy(material);
    }

    public static void DestroyTexture(this Texture texture)
    {
        if (texture != null)
            UnityEngine.Object.Destroy(texture);
    }

    /// <summary>
    /// Deactivates the object until the returned value is disposed, then restores its previous
    /// active state: `using (go.TemporarilyInactive()) { ... }`.
    /// </summary>
    public static IDisposable TemporarilyInactive(this GameObject go)
    {
        bool was_active = go.activeSelf;
        go.SetActive(false);
        return new Restore(() => go.SetActive(was_active));
    }

    sealed class Restore : IDisposable
    {
        Action action;
        public Restore(Action action) { this.action = action; }
        public void Dispose()
        {
            action?.Invoke();
            action = null;
        }
    }
}
