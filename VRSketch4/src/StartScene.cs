using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BAPointCloudRenderer.CloudController;
using BAPointCloudRenderer.ObjectCreation;
using VRSketch4;
using VRSketch4.Dialog;
using VRSketchCloud;
using VRSketchTutorial;


/// <summary>
/// The rest of the start scene: the program's own objects, as the engine's scene file holds them.
/// The art that the scene's serialized fields point to (materials, meshes, textures, prefabs) is
/// missing: each unset one gets a blank placeholder (see FillPlaceholders).
/// </summary>
public partial class SceneLoader
{
    partial void BuildProgramScene()
    {
        Add<Model>("Model", model =>
        {
            // The model's axes; SetAxesTransform turns its children along axes 0, 2 and 1.
            var referential = Child(model.gameObject, "Referential");
            foreach (var axis in new[] { "Red Axis", "Blue Axis", "Green Axis" })
                Child(referential, axis).AddComponent<MeshRenderer>();
            var sketch = Prefab<HugeSketch>("Large Sketch");
            sketch.meshCollidersPrefab = Prefab<MeshCollider>("Mesh Colliders").gameObject;
            sketch.meshCollidersPrefab.layer = 10;
            model.largeSketchPrefab = sketch;
        });
        Add<Materials>("Materials", null);
        var selection = ScriptableObject.CreateInstance<Selection>();
        // The distance hints: a canvas with the text and its see-through copy; colour schemes 1
        // (plain), 2 (highlighted) and 4 (darker) are used.
        var hint = Prefab<O_TextHint>("Text Hint");
        var hint_canvas = Child(hint.gameObject, "Canvas");
        hint_canvas.AddComponent<Canvas>();
        hint.ui_text = Child(hint_canvas, "Text").AddComponent<Text>();
        hint.ui_seethrough_text = Child(hint_canvas, "See-through Text").AddComponent<Text>();
        hint.colors = new[] { Color.white, Color.white, Color.yellow, Color.red, Color.gray };
        selection.textHintPrefab = hint;
        Register(selection);
        Add<SplashScreen>("Splash Screen", splash =>
        {
            splash.gameObject.AddComponent<Canvas>();
            splash.splashRoot = Child(splash.gameObject, "Panel");
            splash.splashRoot.SetActive(false);
            splash.titleText = Child(splash.splashRoot, "Title").AddComponent<Text>();
            splash.progressText = Child(splash.splashRoot, "Progress").AddComponent<Text>();
            splash.progressBar = Child(splash.splashRoot, "Bar").AddComponent<Image>();
            splash.progressBar.type = Image.Type.Filled;
        });
        Add<TutorialStand>("Tutorial/Stand", stand =>
        {
            // One page per lesson; their art is missing: blank placeholder pages.
            for (int lesson = 1; lesson <= 3; lesson++)
                Child(stand.gameObject, "Lesson " + lesson);
            stand.gameObject.SetActive(false);
        });
        Add<LessonManager1>("Tutorial/Lesson Manager", lessons => lessons.tutorialStand = Get<TutorialStand>());
        Add<NetworkConn>("NetworkConn", null);
        Add<TextOnController>("Text On Controller", toc =>
        {
            // SetText writes into the child Text and schedules the dialog's rendering.
            toc.gameObject.AddComponent<BaroqueUI.Dialog>();
            Child(toc.gameObject, "Text").AddComponent<Text>();
        });
        Add<TextNotes>("Text Notes", notes =>
        {
            notes.textNotePrefab = Prefab<TextNoteDisplay>("Text Note");
            notes.textNotePrefab.mesh = notes.textNotePrefab.gameObject.AddComponent<TextMeshPro>();
            notes.textNotePrefab.gameObject.AddComponent<BoxCollider>();
            notes.textNotePrefab.gameObject.layer = 9;
            notes.dotPrefab = Prefab<MeshRenderer>("Text Dot");
            notes.loudspeakerInactive = Loudspeaker("Loudspeaker", 2);
            notes.loudspeakerOnText = Loudspeaker("Loudspeaker On Text", 1);
        });
        Add<NoteLines>("Note Lines", lines => lines.materialPrefab = new Material(Shader.Find("VRSketch/NoteLine")));
        var clouds = ScriptableObject.CreateInstance<PointCloudStarter>();
        var cloud = Prefab<PointCloudLoader>("Point Cloud");
        cloud.gameObject.AddComponent<DynamicPointCloudSet>();
        cloud.gameObject.AddComponent<ComputeBufMeshConfiguration>();
        clouds.modelPointCloudPrefab = cloud.transform;
        Register(clouds);
        Add<Teleporter>("Teleporter", null);
        Add<VSM_VRSketch>("VSM", vsm => Child(vsm.gameObject, "Shadow Map").AddComponent<ShadowVSM>());
        Add<StaticGroupFrames>("Static Group Frames", frames =>
        {
            frames.gameObject.AddComponent<O_InstancedBoxEdges>();   // the groups' frames
            frames.gameObject.AddComponent<O_InstancedBoxEdges>();   // the components' frames
        });
        Add<CreateBase>("Create Base", null);
        Add<WaitAnimation>("Wait Animation", null);
        Add<ScalerRotater>("Scaler Rotater", null);
        Add<RecognizeNumbers>("Recognize Numbers", null);
        Add<CustomizeController>("Customize Controller", null);
        Add<CustomSceneData>("Custom Scene Data", null);
        Add<MouseReporter>("Mouse Reporter", null);
        Add<TableauChanger>("Tableau", tableau =>
        {
            tableau.warehouse = new GameObject("Warehouse");
            tableau.standardWarehouse = Child(tableau.warehouse, "Standard");
            tableau.standardWarehouse.AddComponent<MeshFilter>();
            tableau.standardWarehouse.AddComponent<MeshRenderer>();
        });
        Add<SkyboxPicker>("Skybox", null);
        Add<FPSDisplay>("FPS Display", null);
        Add<PopupDialogsContainer>("PopupDialogsContainer", container =>
        {
            DialogViews.Register(container);
            container.SetView<PopupMenu>(PopupMenu.BuildView);
        });
        AddTools();

        // The art that the scene points to.
        foreach (var target in new List<UnityEngine.Object>(singletons.Values))
            FillPlaceholders(target);
        foreach (var prefab in prefabs_to_fill)
            FillPlaceholders(prefab);
        prefabs_to_fill.Clear();
        foreach (var root in scene_roots)
            foreach (var component in root.GetComponentsInChildren<MonoBehaviour>(true))
                FillPlaceholders(component);
    }

    // Once every object of the scene is awake: the selection, then the tools' statics.
    partial void SceneActivated()
    {
        Get<Selection>().Setup();
        ToolBase.InitializeAfterLoading();
    }

    /* The tool box: one child per tool, in the order of the tool indices, laid out on a grid of
     * five columns (the touchpad points at the nearest one). The tools that other tools start are
     * there too, inactive. */
    static readonly Type[] box_tools =
    {
        typeof(T_Select), typeof(T_Move), typeof(T_Rotate), typeof(T_Pencil), typeof(T_Circle), typeof(T_Circle),
        typeof(T_PushPull), typeof(T_Offset), typeof(T_Eraser), typeof(T_FreeHand), typeof(T_TapeMeasure),
        typeof(T_Bucket), typeof(T_Text), typeof(T_Note), typeof(T_Photo), typeof(T_Teleport),
        typeof(T_SectionPlane), typeof(T_LaserSelect), typeof(T_CopyAlongSpline), typeof(T_MoveFreehand),
    };
    static readonly Type[] started_tools = { typeof(T_EditUV), typeof(T_EditAnimation), typeof(T_FixingModel), typeof(T_Animation) };

    void AddTools()
    {
        var box = Add<ToolSelectionUI>("Tool Selection", null).transform;
        int index = 0;
        foreach (var type in box_tools)
        {
            var tool = AddTool(box, type, new Vector3(0.1f * (index % 5 - 2), 0.2f - 0.1f * (index / 5), 0f), true);
            if (tool is T_Circle circle)
            {
                // The same tool twice: smooth circles, then polygons.
                circle.smoothed = box.GetComponentsInChildren<T_Circle>(true).Length == 1;
                circle.nsides = circle.smoothed ? 24 : 6;
                circle.hintName = circle.smoothed ? "circle" : "polygon";
                circle.operationName = circle.smoothed ? "Circle" : "Polygon";
                tool.name = circle.operationName;
            }
            index++;
        }
        // The point-cloud tool, next on the grid: the tool box adds it (PointCloudStarter.AddGrayTool).
        var cloud_tool = Prefab<T_PointCloud>("T_PointCloud");
        cloud_tool.transform.localPosition = new Vector3(0.1f * (index % 5 - 2), 0.2f - 0.1f * (index / 5), 0f);
        prefabs_to_fill.Add(Get<PointCloudStarter>().pointCloudGrayPrefab = cloud_tool.gameObject.AddComponent<GrayTool>());
        foreach (var type in started_tools)
            AddTool(box, type, Vector3.zero, false);
        var note = Get<T_Note>();
        note.allColors = new[] { Color.black, Color.red, new Color(1f, 0.5f, 0f), Color.yellow, Color.green, Color.cyan, Color.blue, Color.magenta };
        // The camera's frame (its camera, label and visual) and the icon of a fixed camera (its
        // child 0 is what the controller grabs to move it).
        var photo = Get<T_Photo>();
        photo.imageFramePrefab = Prefab<O_Pointer>("Image Frame");
        var frame = photo.imageFramePrefab.gameObject.AddComponent<PhotoImageFrame>();
        frame.photoCamera = Child(frame.gameObject, "Camera").AddComponent<Camera>();
        frame.label = Child(frame.gameObject, "Label").AddComponent<TextMeshPro>();
        frame.frameVisual = Child(frame.gameObject, "Frame");
        photo.cameraIconPrefab = Prefab<O_Pointer>("Camera Icon");
        var icon = Child(photo.cameraIconPrefab.gameObject, "Icon");
        icon.AddComponent<BoxCollider>().size = new Vector3(0.06f, 0.04f, 0.04f);
        icon.AddComponent<LocalTool>();
        prefabs_to_fill.Add(photo.cameraIconPrefab.gameObject.AddComponent<PhotoDragCamera>());
        Get<T_CopyAlongSpline>().maximumNumberOfCopies = 60;
    }

    static Component AddTool(Transform box, Type type, Vector3 position, bool in_box)
    {
        var go = new GameObject(type.Name);
        go.transform.SetParent(box, false);
        go.transform.localPosition = position;
        go.SetActive(in_box);
        var tool = go.AddComponent(type);
        singletons[type] = tool;
        go.AddComponent<GrayTool>();
        return tool;
    }

    /* Text notes' loudspeakers: the pointer, its renderers (TextNoteDisplay counts them), and the
     * local tool that plays the voice note. */
    static O_Pointer Loudspeaker(string name, int renderers)
    {
        var pointer = Prefab<O_Pointer>(name);
        pointer.gameObject.AddComponent<SphereCollider>().radius = 0.0075f;
        pointer.gameObject.layer = 9;
        for (int i = 0; i < renderers; i++)
            Child(pointer.gameObject, "Renderer " + i).AddComponent<MeshRenderer>();
        pointer.gameObject.AddComponent<T_Loudspeaker>();
        var local_tool = Child(pointer.gameObject, "Local Tool");
        local_tool.AddComponent<LocalToolForLoudspeaker>();
        local_tool.AddComponent<BoxCollider>().size = new Vector3(0.015f, 0.015f, 0.015f);
        return pointer;
    }

    static void Register(UnityEngine.Object singleton)
    {
        singletons[singleton.GetType()] = singleton;
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static readonly List<Component> prefabs_to_fill = new List<Component>();

    static T Prefab<T>(string name) where T : Component
    {
        var go = EngineLoop.MakePrefab(new GameObject(name));
        var component = go.AddComponent<T>();
        prefabs_to_fill.Add(component);
        return component;
    }

    /* Blank placeholders for the unset serialized fields (public, or [SerializeField]) that hold
     * art: a material named after the field, an empty mesh, a blank texture or sprite, a shader or compute shader,
     * or a prefab holding the component that the field asks for (filled the same way). A field
     * whose component type the scene holds gets the scene's object. Overlays get distinct ids. */
    static int next_overlay_id = 1;
    const int PLACEHOLDER_ARRAY_LENGTH = 8;

    static void FillPlaceholders(UnityEngine.Object target, int depth = 0)
    {
        if (target is Overlay overlay && overlay.overlay_id == 0)
            overlay.overlay_id = next_overlay_id++;
        for (var type = target.GetType(); type != null && IsOwn(type); type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!(field.IsPublic || field.IsDefined(typeof(SerializeField), false)) || field.IsNotSerialized || field.IsInitOnly)
                    continue;
                var value = field.GetValue(target);
                var element = field.FieldType.IsArray ? field.FieldType.GetElementType() : null;
                if (element != null && (value == null || ((Array)value).Length == 0))
                {
                    var array = Array.CreateInstance(element, PLACEHOLDER_ARRAY_LENGTH);
                    for (int i = 0; i < array.Length; i++)
                        array.SetValue(Placeholder(element, field.Name + " " + i, depth), i);
                    if (array.GetValue(0) != null)
                        field.SetValue(target, array);
                }
                else if (element == null && (value == null || (value is UnityEngine.Object obj && obj == null)))
                {
                    var placeholder = Placeholder(field.FieldType, field.Name, depth);
                    if (placeholder != null)
                        field.SetValue(target, placeholder);
                }
            }
    }

    // A prefab whose art is one blank mesh, its first child.
    static GameObject PlaceholderPrefab(string name)
    {
        var go = EngineLoop.MakePrefab(new GameObject(name));
        var icon = Child(go, "Icon");
        icon.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        icon.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        return go;
    }

    static bool IsOwn(Type type)
    {
        var ns = type.Namespace;
        return ns == null ? type.Assembly == typeof(SceneLoader).Assembly : ns.StartsWith("VRSketch") || ns == "HugeSketchInternal";
    }

    static UnityEngine.Object Placeholder(Type type, string name, int depth)
    {
        if (type == typeof(Material))
            return new Material(Shader.Find("Standard")) { name = name };
        if (type == typeof(Shader))
            return Shader.Find(name);
        if (type == typeof(ComputeShader))
            return new ComputeShader { name = name };
        if (type == typeof(Mesh))
            return new Mesh { name = name };
        if (type == typeof(Texture) || type == typeof(Texture2D))
            return new Texture2D(1, 1) { name = name };
        if (type == typeof(Sprite))
            return Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
        if (depth > 2 || type.IsAbstract)
            return null;
        if (singletons.TryGetValue(type, out var scene_object))
            return scene_object;
        if (type == typeof(GameObject) || type == typeof(Transform))
        {
            var go = PlaceholderPrefab(name);
            return type == typeof(GameObject) ? (UnityEngine.Object)go : go.transform;
        }
        if (typeof(Component).IsAssignableFrom(type))
        {
            var go = PlaceholderPrefab(name);
            if (typeof(O_Mesh).IsAssignableFrom(type))
            {
                // An overlay mesh owns the mesh of the filter on its own object.
                go.AddComponent<MeshFilter>();
                go.AddComponent<MeshRenderer>();
            }
            else if (type == typeof(MeshFilter))
                // A mesh prefab: the filter with its renderer of one material.
                go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
            var component = go.GetComponent(type) ?? go.AddComponent(type);
            FillPlaceholders(component, depth + 1);
            return component;
        }
        return null;
    }
}
