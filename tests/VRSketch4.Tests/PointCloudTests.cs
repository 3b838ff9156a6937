using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BAPointCloudRenderer.ObjectCreation;
using UnityEngine;
using Valve.VR;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class PointCloudTests
{
    static List<T> Field<T>(ComputeBufMeshConfiguration cloud, string name) =>
        (List<T>)typeof(ComputeBufMeshConfiguration).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cloud);

    /// <summary>The right hand at a point of the model's space (the camera rig stands at (0, 0, -2)).</summary>
    static void Hand(Vector3 model_point) =>
        ScriptDevice.SetPose(SteamVR_Input_Sources.RightHand, SceneLoader.Get<Model>().transform.TransformPoint(model_point) + new Vector3(0, 0, 2), Quaternion.identity);

    [Fact]
    public void TheSampleCloudLoadsItsPointsAndTheToolHidesABoxInvertsAndShowsAll()
    {
        Scene.LoadModel("Plug/cloud_model.json");
        ComputeBufMeshConfiguration cloud = null;
        Assert.True(Scene.FramesUntil(() => (cloud = Object.FindObjectOfType<ComputeBufMeshConfiguration>()) != null && Field<Vector3>(cloud, "positions").Count == 40));
        // Centred on the cloud's box (1, 1, 1), z up: the root's circle of radius 0.8 at height 0 (positions in mm) and
        // r7's 4x4 grid at height 0.5 from (0.2, 0.2) to (0.8, 0.8), in the model's space.
        var points = Field<Vector3>(cloud, "positions");
        Assert.Same(SceneLoader.Get<Model>().transform, cloud.transform.parent);
        Assert.Equal(24, points.Count(p => Mathf.Abs(p.y) < 1e-4f && Mathf.Abs(new Vector2(p.x, p.z).magnitude - 0.8f) < 1e-3f));
        var grid = from x in new[] { 0.2f, 0.4f, 0.6f, 0.8f } from z in new[] { 0.2f, 0.4f, 0.6f, 0.8f } select new Vector3(x, 0.5f, z);
        Assert.All(grid, g => Assert.Contains(points, p => (p - g).magnitude < 1e-4f));

        // The point-cloud tool (bottom left of the tool box) drags a box around the grid's row x = 0.8.
        Scene.ChooseTool(-1, -1);
        Hand(new Vector3(0.7f, 0.4f, 0.1f));
        Scene.Do("frames 5\nright press Main\nframes 3");
        Hand(new Vector3(0.8f, 0.5f, 0.5f));
        Scene.Do("frames 5");
        Hand(new Vector3(0.9f, 0.6f, 0.9f));
        Scene.Do("frames 5\nright release Main\nframes 10");
        var visible = Field<bool>(cloud, "visible");
        Assert.Equal(36, visible.Count(v => v));
        Assert.All(Enumerable.Range(0, 40).Where(i => !visible[i]), i => Assert.True(points[i].x > 0.79f && Mathf.Abs(points[i].y - 0.5f) < 1e-4f));

        // The tool's menu: "invert points" shows only those 4, "show all points" all 40.
        foreach (var (y, count) in new[] { ("-0.4", 4), ("-0.8", 40) })
        {
            Scene.Do("right pose 0.3 1.0 0.3\nframes 3\nright press Menu\nframes 3\nright release Menu\nframes 5\n" +
                     $"right press TrackpadTouch\nright touchpad 0 {y}\nframes 3\nright press Main\nframes 3\nright release Main\nright release TrackpadTouch\nframes 20");
            Assert.Equal(count, visible.Count(v => v));
        }
    }
}
