using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4 {

/// <summary>
/// Triangulates a 2D polygon with holes by ear clipping, after joining each hole to the outer
/// boundary with a bridge. GetPoints() is the outer loop followed by every hole, in the order
/// given, and Triangulate() returns indices into that list, three per triangle. The triangles keep
/// the orientation of the outer loop (clockwise input gives clockwise triangles).
/// </summary>
public class Triangulator4
{
    readonly List<Vector2> points = new List<Vector2>();
    readonly int outer_count;
    readonly List<(int start, int count)> holes = new List<(int, int)>();

    public Triangulator4(IList<Vector2> outer)
    {
        points.AddRange(outer);
        outer_count = outer.Count;
    }

    public void AddHole(IList<Vector2> hole)
    {
        holes.Add((points.Count, hole.Count));
        points.AddRange(hole);
    }

    public List<Vector2> GetPoints() => points;

    double Cross(int o, int a, int b)
    {
        Vector2 po = points[o], pa = points[a], pb = points[b];
        return ((double)pa.x - po.x) * ((double)pb.y - po.y) - ((double)pa.y - po.y) * ((double)pb.x - po.x);
    }

    double SignedArea(List<int> ring)
    {
        double area = 0;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            Vector2 a = points[ring[j]], b = points[ring[i]];
            area += ((double)a.x - b.x) * ((double)a.y + b.y);
        }
        return area * 0.5;
    }

    static List<int> Range(int start, int count)
    {
        var r = new List<int>(count);
        for (int i = 0; i < count; i++)
            r.Add(start + i);
        return r;
    }

    public List<int> Triangulate()
    {
        var result = new List<int>();
        if (outer_count < 3)
            return result;

        // Work counter-clockwise internally; the outer loop's own direction decides the output.
        var poly = Range(0, outer_count);
        bool clockwise = SignedArea(poly) < 0;
        if (clockwise)
            poly.Reverse();

        var rings = new List<List<int>>();
        foreach (var (start, count) in holes)
            if (count >= 3)
            {
                var ring = Range(start, count);
                if (SignedArea(ring) > 0)
                    ring.Reverse();        // holes run clockwise
                rings.Add(ring);
            }
        // Bridge the hole reaching furthest right first, so later bridges never cross it.
        rings.Sort((a, b) => MaxX(b).CompareTo(MaxX(a)));
        for (int h = 0; h < rings.Count; h++)
            Bridge(poly, rings[h], rings, h + 1);

        EarClip(poly, result);

        if (clockwise)
            for (int i = 0; i < result.Count; i += 3)
            {
                int t = result[i + 1]; result[i + 1] = result[i + 2]; result[i + 2] = t;
            }
        return result;
    }

    float MaxX(List<int> ring)
    {
        float m = float.NegativeInfinity;
        foreach (int i in ring)
            m = Mathf.Max(m, points[i].x);
        return m;
    }

    bool SegmentsCross(int a, int b, int c, int d)
    {
        // Proper crossing only; segments sharing an endpoint position do not count.
        Vector2 pa = points[a], pb = points[b], pc = points[c], pd = points[d];
        if (pa == pc || pa == pd || pb == pc || pb == pd)
            return false;
        double d1 = Cross(a, b, c), d2 = Cross(a, b, d), d3 = Cross(c, d, a), d4 = Cross(c, d, b);
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    bool RingCrosses(List<int> ring, int a, int b)
    {
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            if (SegmentsCross(a, b, ring[j], ring[i]))
                return true;
        return false;
    }

    /// <summary>
    /// Joins the hole to poly through the closest pair (hole's rightmost vertex, visible polygon
    /// vertex): poly becomes ..., P, M, hole..., M, P, ...
    /// </summary>
    void Bridge(List<int> poly, List<int> hole, List<List<int>> rings, int later_rings)
    {
        int mi = 0;
        for (int i = 1; i < hole.Count; i++)
            if (points[hole[i]].x > points[hole[mi]].x)
                mi = i;
        int m = hole[mi];

        var candidates = new List<int>();
        for (int i = 0; i < poly.Count; i++)
            candidates.Add(i);
        candidates.Sort((x, y) => (points[poly[x]] - points[m]).sqrMagnitude
                                  .CompareTo((points[poly[y]] - points[m]).sqrMagnitude));
        int best = candidates[0];
        foreach (int c in candidates)
        {
            int p = poly[c];
            if (RingCrosses(poly, p, m) || RingCrosses(hole, p, m))
                continue;
            bool blocked = false;
            for (int r = later_rings; r < rings.Count && !blocked; r++)
                blocked = RingCrosses(rings[r], p, m);
            if (!blocked)
            {
                best = c;
                break;
            }
        }

        var insert = new List<int>(hole.Count + 2);
        for (int i = 0; i <= hole.Count; i++)
            insert.Add(hole[(mi + i) % hole.Count]);
        insert.Add(poly[best]);
        poly.InsertRange(best + 1, insert);
    }

    bool PointInTriangle(int p, int a, int b, int c)
    {
        // Points at the same position as a corner (bridge duplicates) are not inside.
        Vector2 pp = points[p];
        if (pp == points[a] || pp == points[b] || pp == points[c])
            return false;
        return Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;
    }

    void EarClip(List<int> poly, List<int> result)
    {
        var ring = new List<int>(poly);
        int guard = 0;
        int i = 0;
        while (ring.Count > 3 && guard < ring.Count)
        {
            int n = ring.Count;
            int a = ring[(i + n - 1) % n], b = ring[i % n], c = ring[(i + 1) % n];
            bool ear = Cross(a, b, c) > 0;
            for (int k = 0; ear && k < n; k++)
            {
                int p = ring[k];
                if (p != a && p != b && p != c && PointInTriangle(p, a, b, c))
                    ear = false;
            }
            if (ear)
            {
                result.Add(a); result.Add(b); result.Add(c);
                ring.RemoveAt(i % n);
                guard = 0;
                i = i % ring.Count;
            }
            else
            {
                i = (i + 1) % n;
                guard++;
            }
        }
        // Degenerate leftovers (collinear or self-touching): close them as a fan so that every
        // vertex is still covered.
        for (int k = 1; k + 1 < ring.Count; k++)
        {
            if (ring.Count > 3 && Cross(ring[0], ring[k], ring[k + 1]) == 0)
                continue;
            result.Add(ring[0]); result.Add(ring[k]); result.Add(ring[k + 1]);
        }
    }
}
}
