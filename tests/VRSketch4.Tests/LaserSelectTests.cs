/*
 * Three presses from one right-hand position, each at a new angle, change the selection in turn,
 * and each press sends a "selection" message to the Plug.
 */
using System.Linq;
using Xunit;

[Collection("Engine")]
public class LaserSelectTests
{
    [Fact]
    public void LaserPicksAGroupThenAFaceIntoTheSelectionAndAClickAtTheSkyClearsIt()
    {
        Scene.LoadModel();
        Scene.ChooseTool(0.11f, -0.5f);
        // From (0.32, 0.9, 1.5): down at table 500, then (a second later) at the floor, then up.
        foreach (var rot in new[] { "25.5 0 0", "70.2 0 0", "-60 0 0" })
            Scene.Do($"right pose 0.32 0.9 1.5 {rot}\nframes 10\nright press Main\nframes 3\nright release Main\nframes 60");
        // Joining each id_list with commas turns an empty list into "", so the third entry shows
        // that the selection was cleared.
        var selections = Scene.Received().Where(m => (string)m["cmd"] == "selection")
                              .Select(m => string.Join(",", m["id_list"])).ToList();
        Assert.Equal(new[] { "500", "500,1008", "" }, selections);
    }
}
