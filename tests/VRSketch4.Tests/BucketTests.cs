/*
 * Paints with the bucket tool through scripted controller poses and trigger clicks. A first click
 * with the laser pointing up into the sky must record no edit_ or apply message. Wood is then
 * chosen in the materials dialog and two faces are clicked. The test checks the exact compact JSON
 * of the pick, paint and apply messages for each face, in order.
 */
using System.Linq;
using Xunit;

[Collection("Engine")]
public class BucketTests
{
    /// <summary>
    /// Ten frames before the press and ten after the release; every click in this test uses it.
    /// </summary>
    const string Trigger = "frames 10\nright press Main\nframes 3\nright release Main\nframes 10";

    [Fact]
    public void MaterialChosenInTheListPaintsTwoFacesAndTheSkySendsNothing()
    {
        Scene.LoadModel();
        Scene.ChooseTool(-0.5f, 0f);      // Paint bucket
        Scene.Do("right pose 0 0.61333 1.78667 -90 0 0\n" + Trigger + "\nframes 30");   // the laser up into the sky
        Assert.DoesNotContain(Scene.Received(), m => ((string)m["cmd"]).StartsWith("edit_") || (string)m["cmd"] == "apply");

        // Menu, "materials...": Wood, then the two faces (the laser along +y at wall 1012, down at the floor 1008).
        Scene.Do("right press Menu\nframes 3\nright release Menu\nframes 20\nclick Popup Menu/Items/Item 4\nframes 30\n" +
                 "click MaterialsDialog/Canvas/ModelPage/Viewport/Content/Wood\nframes 10\nclick MaterialsDialog/Canvas/Close\nframes 20");
        Scene.Do("right pose 0 0.66667 2 0 0 0\n" + Trigger);
        Assert.True(Scene.FramesUntilReceived("apply", "Paint"));
        Scene.Do("right pose 0.42667 0.61333 1.57333 90 0 0\n" + Trigger);
        // Waits for a count of two Paint applies instead of calling FramesUntilReceived again,
        // which the first apply could already satisfy.
        Assert.True(Scene.FramesUntil(() => Scene.Received().Count(m => (string)m["op_name"] == "Paint") == 2, 300));
        var edits = Scene.Received().Where(m => new[] { "edit_pick_face", "edit_paint", "apply" }.Contains((string)m["cmd"]))
                         .Select(m => m.ToString(Newtonsoft.Json.Formatting.None)).ToArray();
        Assert.Equal(new[] {
            "{\"id\":1012,\"cmd\":\"edit_pick_face\"}", "{\"cmd\":\"edit_paint\",\"name\":\"Wood\",\"front\":1,\"external_file_name\":\"\"}", "{\"cmd\":\"apply\",\"op_name\":\"Paint\",\"selected\":0}",
            "{\"id\":1008,\"cmd\":\"edit_pick_face\"}", "{\"cmd\":\"edit_paint\",\"name\":\"Wood\",\"front\":1,\"external_file_name\":\"\"}", "{\"cmd\":\"apply\",\"op_name\":\"Paint\",\"selected\":0}",
        }, edits);
    }
}
