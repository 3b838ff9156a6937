/*
 * Starts the in-process Plug and waits until Model holds new geometry, loading has ended and the
 * tools are active. It then reads the sample model's definitions under read access and checks its
 * faces, edges, the transform of group 500 and its text, all converted to Y-up metres. A second
 * Plug connection must replace the geometry. Through reflection, the test then checks that every
 * background thread of the old geometry has stopped. Loaded takes the previous geometry, so the
 * same wait serves for both the first load (null) and the replacement.
 */
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class ModelLoadTests
{
    const double EPS = 1e-6;

    static void AssertClose(Vector3d expected, Vector3d actual)
    {
        Assert.True(Vector3d.Distance(expected, actual) < EPS, $"expected {expected}, got {actual}");
    }

    /// <summary>
    /// Any non-null geometry counts when before is null; otherwise only a geometry other than
    /// before does.
    /// </summary>
    static bool Loaded(Model model, Geometry before) =>
        model.geometry != null && model.geometry != before && !SceneLoader.Get<CreateBase>().IsLoadingModel()
        && SceneLoader.Get<ToolSelectionUI>().tools_activated;

    [Fact]
    public void SampleModelLoadsFromThePlugAndASecondClearModelReplacesIt()
    {
        Scene.Run("frames 2");
        var model = SceneLoader.Get<Model>();
        Scene.StartPlug();
        Assert.True(Scene.FramesUntil(() => Loaded(model, null)), "the model did not load");

        // The sample model, in metres with Y up: (x, y, z) of the CAD host becomes (x, z, y).
        var geometry = model.geometry;
        ComponentDefinition top, table;
        // Only the lookups need the read lock; the definitions are read after it is released.
        using (var read = geometry.WaitReadAccess())
        {
            top = geometry.Th_FindComponentDefinitionFromId(0, default(ComponentDefinitionReadyFlag));
            table = geometry.Th_FindComponentDefinitionFromId(1, default(ComponentDefinitionReadyFlag));
        }
        var faces = top.face_edge_definitions.OfType<FaceDefinition>().ToList();
        Assert.Equal(3, faces.Count);
        // Single also asserts that the floor is the only face with exactly one hole, and (0.5, 0,
        // 0.5) lies on that hole.
        var floor = faces.Single(f => f.holes != null && f.holes.Length == 1);
        Assert.Contains(floor.loop.EnumVertices(), v => Vector3d.Distance(v, new Vector3d(-3, 0, -3)) < EPS);
        Assert.Contains(floor.holes[0].EnumVertices(), v => Vector3d.Distance(v, new Vector3d(0.5, 0, 0.5)) < EPS);
        // The precision 6 compares to six decimals: the whole outer loop lies at y = 0.
        Assert.All(floor.loop.EnumVertices(), v => Assert.Equal(0, v.y, 6));

        var edges = top.face_edge_definitions.OfType<EdgeDefinition>().ToList();
        // The edge can be stored in either direction: it is the vertical corner edge, from host z
        // 0 to 2.5, which becomes y.
        Assert.Contains(edges, e => (Vector3d.Distance(e.v1, new Vector3d(-3, 0, -3)) < EPS && Vector3d.Distance(e.v2, new Vector3d(-3, 2.5, -3)) < EPS)
                                 || (Vector3d.Distance(e.v2, new Vector3d(-3, 0, -3)) < EPS && Vector3d.Distance(e.v1, new Vector3d(-3, 2.5, -3)) < EPS));

        var table_instance = top.subgroups[500];
        Assert.Same(table, table_instance.cdef);
        var m = table_instance.original_matrix;
        // The translation is column 3 of the matrix; the host's (1.5, 1, 0) becomes (1.5, 0, 1)
        // after the y/z swap.
        AssertClose(new Vector3d(1.5, 0, 1), new Vector3d(m.m03, m.m13, m.m23));

        var text = top.text_definitions.Single();
        Assert.Equal("Entrance", text.text);
        AssertClose(new Vector3d(0, 0, -3), text.v1);

        // A second connection sends clearmodel again: the old geometry's threads are shut down.
        var old_thread = geometry.bkgnd_thread;
        Scene.StartPlug();
        Assert.True(Scene.FramesUntil(() => Loaded(model, geometry)), "the model was not replaced");
        // bkgnd_threads is a private instance field of the old GeomBkgndThread, read here through
        // reflection.
        var threads = (System.Collections.IEnumerable)typeof(GeomBkgndThread)
            .GetField("bkgnd_threads", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(old_thread);
        Assert.All(threads.Cast<Thread>(), t => Assert.False(t.IsAlive));
    }
}
