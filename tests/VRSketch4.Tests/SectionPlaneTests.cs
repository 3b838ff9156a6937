using VRSketch4;
using Xunit;

[Collection("Engine")]
public class SectionPlaneTests
{
    const string Trigger = "frames 10\nright press Main\nframes 3\nright release Main\nframes 10";

    static double DistanceTo(Vector3d point)
    {
        Assert.True(T_SectionPlane.TryGetSectionPlane(out var plane), "no section plane");
        return plane.SignedDistanceToPoint(point);
    }

    [Fact]
    public void SectionPlaneMadeOnAWallIsMovedAndRemovedFromTheMenu()
    {
        Scene.LoadModel();
        Scene.ChooseTool(-0.5f, -0.5f);   // Section plane
        Scene.Do("right pose 0 1.25333 1.78667\n" + Trigger);     // empty space: no face
        Assert.False(T_SectionPlane.TryGetSectionPlane(out _));
        Scene.Do("right pose 0.64 0.66667 2\n" + Trigger);        // wall 1015, x = 3 (the front-end's (x, z, y))
        Assert.Equal(0, DistanceTo(new Vector3d(3, 1, 0)), 6);
        Assert.Equal(0, DistanceTo(new Vector3d(3, 2, -2)), 6);

        // The Move tool takes the plane above the wall and drops it 1 m closer.
        Scene.ChooseTool(-0.5f, 1f);
        Scene.Do("right pose 0.64 1.25333 2\n" + Trigger + "\nright pose 0.53333 1.25333 2\nframes 10\nright pose 0.42667 1.25333 2\n" + Trigger);
        Assert.Equal(0, DistanceTo(new Vector3d(2, 1, 0)), 3);
        Assert.Equal(0, DistanceTo(new Vector3d(2, 2, -2)), 3);
        Assert.DoesNotContain(Scene.Received(), m => (string)m["cmd"] == "apply");    // the plane is the front-end's own

        Scene.Do("right pose 0 1.68 1.78667\nright press Menu\nframes 3\nright release Menu\nframes 20\nclick Popup Menu/Items/Item 0\nframes 10");
        Assert.False(T_SectionPlane.TryGetSectionPlane(out _));
    }
}
