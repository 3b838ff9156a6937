namespace VRSketch4
{
    /// <summary>
    /// Geometry shown for another user (NetworkConn's o_geometry): an overlay owning a mesh in
    /// model coordinates, serialized like O_Mesh.
    /// </summary>
    public class O_Geometry : O_Mesh
    {
    }
}
