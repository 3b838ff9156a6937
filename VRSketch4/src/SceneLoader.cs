using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VRSketch4;


/// <summary>
/// The start object. Its Awake builds in code what the start scene holds, then it serves the
/// scene's singletons (Get), runs the actions queued from any thread at the next frame on the main
/// thread (OneShotEvent), and runs coroutines that don't belong to one tool (StartCustomCoroutine).
/// </summary>
public partial class SceneLoader : MonoBehaviour
{
    static SceneLoader instance;
    static readonly Dictionary<Type, UnityEngine.Object> singletons = new Dictionary<Type, UnityEngine.Object>();
    static readonly List<Action> one_shot_events = new List<Action>();

    public static T Get<T>() where T : UnityEngine.Object
    {
        if (typeof(T) == typeof(SceneLoader))
            return instance as T;
        if (singletons.TryGetValue(typeof(T), out var found) && found != null)
            return (T)found;
        var result = FindObjectOfType<T>(true);
        if (result != null)
            singletons[typeof(T)] = result;
        return result;
    }

    public static void OneShotEvent(Action action)
    {
        lock (one_shot_events)
            one_shot_events.Add(action);
    }

    public static GameObject FindObjectByName(string path)
    {
        return GameObject.Find(path);
    }

    public static Coroutine StartCustomCoroutine(IEnumerator routine)
    {
        return instance.StartCoroutine(routine);
    }

    public static void StopCustomCoroutine(Coroutine coroutine)
    {
        instance.StopCoroutine(coroutine);
    }

    void Awake()
    {
        instance = this;
        singletons.Clear();
        lock (one_shot_events)
            one_shot_events.Clear();
        scene_roots.Clear();
        BuildStartScene();
        BuildProgramScene();
        foreach (var root in scene_roots)
            root.SetActive(true);
        SceneActivated();
    }

    // The rest of the start scene, the program's own objects (Model, NetworkConn, the tools, the
    // dialogs...): StartScene.cs.
    partial void BuildProgramScene();
    partial void SceneActivated();

    void Update()
    {
        // Actions queued while these run wait for the next frame.
        Action[] actions;
        lock (one_shot_events)
        {
            actions = one_shot_events.ToArray();
            one_shot_events.Clear();
        }
        foreach (var action in actions)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    /* The start scene.  Its objects are built under inactive roots, with their components and the
     * fields that the scene would have serialized; then the roots are activated, so that every Awake
     * sees the whole scene. */
    static readonly List<GameObject> scene_roots = new List<GameObject>();
    void BuildStartScene()
    {
        Add<Light>("Static Lighting/Directional Light", light =>
        {
            light.type = LightType.Directional;
            light.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        });

        /* The VR camera rig: the tracking space, with the head (the main camera, which hears) and the two hands,
         * whose BaroqueUI.Controller follows the SteamVR actions each frame. */
        Add<CameraDefaultKeys>("Camera Rig/Main Camera", keys =>
        {
            keys.gameObject.tag = "MainCamera";
            keys.gameObject.AddComponent<Camera>();
            keys.gameObject.AddComponent<AudioListener>();
            keys.transform.parent.position = new Vector3(0f, 0f, -2f);
            keys.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        });

        Add<BaroqueUI.Controller>("Camera Rig/Controller (left)", ctrl => ctrl.index = 0);
        Add<BaroqueUI.Controller>("Camera Rig/Controller (right)", ctrl => ctrl.index = 1);

        Add<VRSketchVersion>("Canvas/Version", version =>
        {
            version.transform.parent.gameObject.AddComponent<Canvas>();
            version.gameObject.AddComponent<Text>();
        });

        Add<FloorGrid>("Floor Grid", grid =>
        {
            grid.gridPoint = new GameObject("Grid Point");
            grid.gridPoint.transform.SetParent(grid.transform, false);
            grid.numPoints = new Vector2Int(11, 11);
            grid.pointSpacing = 1f;
        });
    }

    internal static T Add<T>(string path, Action<T> setup) where T : Component
    {
        Transform parent = null;
        GameObject go = null;
        foreach (var name in path.Split('/'))
        {
            var found = parent == null ? scene_roots.Find(root => root.name == name) : parent.Find(name)?.gameObject;
            go = found != null ? found : new GameObject(name);
            if (found == null && parent == null)
            {
                go.SetActive(false);
                scene_roots.Add(go);
            }
            else if (found == null)
                go.transform.SetParent(parent, false);
            parent = go.transform;
        }
        var component = go.AddComponent<T>();
        setup?.Invoke(component);
        singletons[typeof(T)] = component;
        return component;
    }
}
