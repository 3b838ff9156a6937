using System;

namespace VRSketch4 {

/// <summary>
/// Keeps the huge sketch's mesh colliders (used by physics, e.g. a freely falling group or walking
/// outside) up to date: the background thread prepares the collider data, the main thread applies
/// it.
/// </summary>
public static class GeomColliders
{
    static Geometry CurrentGeometry()
    {
        var model = SceneLoader.Get<Model>();
        return model != null ? model.geometry : null;
    }

    /// <summary>
    /// Call every frame while colliders matter: asks for a preparation (one request is shared
    /// until the model changes) and applies whatever is ready.
    /// </summary>
    public static void LazilyUpdateAllVisibleMeshes()
    {
        var geometry = CurrentGeometry();
        if (geometry == null)
            return;
        geometry.bkgnd_thread.RUpdateColliders();
        foreach (var hs in geometry.large_sketches)
            hs.ApplyMeshColliderData();
    }

    /// <summary>
    /// Starts an update and returns a check, to call once per frame, that is true once the
    /// colliders reflect the model as it is now.
    /// </summary>
    public static Func<bool> MakeCollidersUpdateCheck()
    {
        var geometry = CurrentGeometry();
        if (geometry == null)
            return () => true;
        Func<bool> started = geometry.bkgnd_thread.RUpdateColliders();
        return () =>
        {
            if (!started())
                return false;
            bool done = true;
            foreach (var hs in geometry.large_sketches)
                done &= hs.ApplyMeshColliderData();
            return done;
        };
    }
}
}
