namespace VRSketch4
{
    /// <summary>
    /// The ghost of another user's headset or controller (NetworkConn's ghostHeadset and
    /// ghostController), shown at the pose they have in the model: an overlay placed like a
    /// pointer.
    /// </summary>
    public class O_HeadSetAndController : O_Pointer
    {
    }
}
