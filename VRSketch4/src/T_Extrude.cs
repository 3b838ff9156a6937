using System;

namespace VRSketch4
{
    /// <summary>
    /// The extrude tool's edit commands: KAddFace adds one face (T_CopyAlongSpline builds its tube
    /// with it).
    /// </summary>
    public static class T_Extrude
    {
        /// <summary>
        /// Adds one face through the points of v_list (native coordinates, three doubles each).
        /// </summary>
        [Serializable]
        public class KAddFace : KBase
        {
            public string cmd = "edit_add_face";
            public double[] v_list;
        }
    }
}
