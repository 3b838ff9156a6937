using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class PlugUpdateTests
{
    const double I = 1 / 0.0254;        // inches a metre

    /// <summary>A message from the in-process Plug, on its connection to the program.</summary>
    static void Send(string json, byte[] raw = null) =>
        typeof(Plug.ModelEncoder).Assembly.GetType("Plug.Program").GetMethod("Send", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { JObject.Parse(json), raw });

    static void Entity(BinaryWriter w, int type, int flags, int id, params double[] entries)
    {
        foreach (int x in new[] { type, flags, id, 8 * entries.Length })
            w.Write(x);
        foreach (double d in entries)
            w.Write(d);
    }

    static List<FaceEdgeDefinition> ModelEntities()
    {
        using (var read = SceneLoader.Get<Model>().geometry.WaitReadAccess())
            return read.CurrentCDef().face_edge_definitions.ToList();
    }

    static List<Selection.Select> Selected() => SceneLoader.Get<Selection>().currently_selected.ToList();

    [Fact]
    public void AnAddEntitiesPatchRemovesAndAddsASelectionSelectsAnUnknownCommandIsSkipped()
    {
        Scene.LoadModel();
        // The sample model's loose edge from (-3, -3, 0) to (-3, -3, 2.5) is entity 1016.
        Assert.Contains(ModelEntities(), e => e.entity_id == 1016 && e is EdgeDefinition);

        // The patch of the model (definition 0): 1016 removed; a 1 m square face 5005 at z = 4 m
        // (lines 5001-5004, Brick) added.
        var raw = new MemoryStream();
        var w = new BinaryWriter(raw);
        w.Write(1.0);
        w.Write(1016.0);
        var sq = new[] { new[] { 0, 0, 4 * I }, new[] { I, 0, 4 * I }, new[] { I, I, 4 * I }, new[] { 0, I, 4 * I } };
        for (int i = 0; i < 4; i++)
            Entity(w, 1, 64, 5001 + i, sq[i].Concat(sq[(i + 1) % 4]).ToArray());
        Entity(w, 5, 0, 5005, 0, 0, 1, 0, -1, -4, 5001, 5002, 5003, 5004);
        Send("{cmd: 'start_update', transform: [1,0,0,0, 0,1,0,0, 0,0,1,0, 0,0,0,1], id_list: [0], v: [], history: ['edit 1'], undone_ops: 0}");
        Send("{cmd: 'addentities', id: 0, name: 'Sample model'}", raw.ToArray());
        Send("{cmd: 'updatecomplete'}");
        Assert.True(Scene.FramesUntil(() => ModelEntities().Any(e => e.entity_id == 5005)), "the patch's face did not come");
        var entities = ModelEntities();
        Assert.DoesNotContain(entities, e => e.entity_id == 1016);
        Assert.Contains(entities, e => e.entity_id == 1017);          // the other loose edge stays
        // The square in the program's metres, y up.
        var face = entities.OfType<FaceDefinition>().Single(f => f.entity_id == 5005);
        Assert.Equal(new[] { "(0.00, 4.00, 0.00)", "(0.00, 4.00, 1.00)", "(1.00, 4.00, 0.00)", "(1.00, 4.00, 1.00)" },
                     face.EnumVertices().Select(v => ((UnityEngine.Vector3)v).ToString("F2")).OrderBy(s => s));

        // The host's selection: the new face, the table 500 and the loose edge at the top (by its ends, inches).
        Send(System.FormattableString.Invariant($"{{cmd: 'selection', id: 0, id_list: [5005, 500], v: [{-3 * I}, {-3 * I}, {2.5 * I}, {-3 * I}, {3 * I}, {2.5 * I}]}}"));
        Assert.True(Scene.FramesUntil(() => Selected().Count == 3), "the selection did not come");
        var selected = Selected();
        Assert.Equal(5005, selected.OfType<Selection.SelectOnFace>().Single().face.entity_id);
        Assert.Equal(500, selected.OfType<Selection.SelectGroup>().Single().ggeom.gdef.group_id);
        var edge = selected.OfType<Selection.SelectAlongEdge>().Single();
        Assert.Equal("(-3.00, 2.50, -3.00) (-3.00, 2.50, 3.00)", $"{((UnityEngine.Vector3)edge.p1).ToString("F2")} {((UnityEngine.Vector3)edge.p2).ToString("F2")}");

        // An unknown command is logged; the next one, selecting the floor (1008), still works.
        Send("{cmd: 'frobnicate', id: 3}");
        Send("{cmd: 'selection', id: 0, id_list: [1008], v: []}");
        Assert.True(Scene.FramesUntil(() => Selected().Count == 1), "the selection after the unknown command did not come");
        Assert.Equal(1008, Selected().OfType<Selection.SelectOnFace>().Single().face.entity_id);
        lock (System.Console.Out)       // the Plug's thread writes to it meanwhile
            Assert.Contains("Unexpected local command: frobnicate", Scene.Output.ToString());
    }
}
