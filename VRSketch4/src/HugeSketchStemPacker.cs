using System.Collections.Generic;

/// <summary>
/// Edge display on face meshes ("stems"). Each face vertex carries a TColor: r, g and b tell
/// whether the triangle edges leaving that vertex are drawn, and a is the edge opacity (0-255).
/// </summary>
public static class HugeSketchStemPacker
{
    public struct TColor
    {
        public bool r, g, b;
        public byte a;
    }

    /// <summary>
    /// Marks each loop vertex whose outgoing loop edge is visible (r set, full opacity).
    /// edge_visible(i) tells whether the edge from vertex i to vertex i+1 is drawn.
    /// </summary>
    public static void PackLoop(List<TColor> output, int count, System.Func<int, bool> edge_visible)
    {
        for (int i = 0; i < count; i++)
        {
            bool visible = edge_visible(i);
            output.Add(new TColor { r = visible, a = visible ? (byte)255 : (byte)0 });
        }
    }
}
