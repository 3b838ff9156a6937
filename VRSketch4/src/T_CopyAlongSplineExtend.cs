using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VRSketch4
{
    public partial class T_CopyAlongSpline
    {
        /// <summary>
        /// Extends the path at its last point by the one unused edge that starts or ends there,
        /// and takes that edge out of the unused ones. Stops (false) at a free end, or at a
        /// junction where several unused edges meet, since the path would be ambiguous there.
        /// </summary>
        static bool ExtendSpline(List<Vector3d> pts, HashSet<SymEdge> edges, Vector3Bag<SymEdge> pts_to_edge)
        {
            var end = pts[pts.Count - 1];
            var next = pts_to_edge.Get((Vector3)end).Where(edges.Contains).Distinct().ToList();
            if (next.Count != 1)
                return false;
            var edge = next[0];
            edges.Remove(edge);
            pts.Add(Vector3d.Distance2(edge.v1, end) <= Vector3d.Distance2(edge.v2, end) ? edge.v2 : edge.v1);
            return true;
        }
    }
}
