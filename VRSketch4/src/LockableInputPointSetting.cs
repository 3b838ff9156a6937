using System.Collections.Generic;
using UnityEngine;
using VRSketch4.AffineSpace;

namespace VRSketch4
{
    /// <summary>
    /// Locking the direction of the current operation (like the shift key in the CAD host). Each
    /// frame the alignment guides drawn from input points are recorded (Start, Add,
    /// SetFinalPosition). A guide can then be locked, from the popup menu or by clicking on it
    /// with the other controller; while locked, the point of the operation stays on that guide
    /// (a SelectLocked wraps the tool's selection). Clicking anywhere with the other controller,
    /// or the menu again, removes the lock. Every new operation starts unlocked (Reset).
    /// </summary>
    public static class LockableInputPointSetting
    {
        public enum LockResult
        {
            None,
            Unlocked,       // the other controller is on a guide that a click would lock
            Locked,
        }

        struct Guide
        {
            internal InputPoint ip;
            internal AffineSubspace line;
        }

        static readonly List<KeyValuePair<InputPoint, AffineSubspace>> added =
            new List<KeyValuePair<InputPoint, AffineSubspace>>();
        static readonly List<Guide> guides = new List<Guide>();
        static InputPoint base_ip;
        static Guide? locked;

        public static void Reset()
        {
            added.Clear();
            guides.Clear();
            base_ip = null;
            locked = null;
        }

        /// <summary>
        /// A new alignment starts; 'ip' is the point the operation started from, if any.
        /// </summary>
        public static void Start(InputPoint ip)
        {
            base_ip = ip;
            added.Clear();
        }

        /// <summary>
        /// The guide from 'ip' was drawn, the final point lying on 'subspace'.
        /// </summary>
        public static void Add(InputPoint ip, AffineSubspace subspace)
        {
            added.Add(new KeyValuePair<InputPoint, AffineSubspace>(ip, subspace));
        }

        /// <summary>
        /// The guides of this frame are the lines from their input points to the final point.
        /// </summary>
        public static void SetFinalPosition(Selection.Select closest)
        {
            if (added.Count == 0 && guides.Count == 0)
                return;
            guides.Clear();
            var final = closest.GetPoint();
            foreach (var kv in added)
            {
                var origin = kv.Key.GetPosition();
                var direction = final - origin;
                if (direction.magnitude < Selection.EPSILON)
                    continue;
                guides.Add(new Guide { ip = kv.Key, line = new Line(origin, direction.normalized) });
            }
            added.Clear();
        }

        public static bool CurrentlyLocked()
        {
            return locked.HasValue;
        }

        /// <summary>
        /// The guide that the menu locks: the one from the starting point, else the first.
        /// </summary>
        static Guide? DefaultGuide()
        {
            foreach (var g in guides)
                if (g.ip == base_ip)
                    return g;
            return guides.Count > 0 ? guides[0] : (Guide?)null;
        }

        /// <summary>
        /// The text of the lock item of the popup menu, or null if there is nothing to lock.
        /// </summary>
        public static string GetDefaultLockMenuText()
        {
            if (locked.HasValue)
                return "unlock direction";
            var g = DefaultGuide();
            if (!g.HasValue)
                return null;
            int dim;
            switch (ToolBase.AlignmentOfEdge(((Line)g.Value.line).axis, out dim))
            {
                case 1: return "lock to red axis";
                case 2: return "lock to blue axis";
                case 4: return "lock to green axis";
                default: return "lock direction";
            }
        }

        public static void LockMenuSelected()
        {
            if (locked.HasValue)
                locked = null;
            else
                locked = DefaultGuide();
        }

        /// <summary>
        /// 'other_pos' is the other controller (null if it is not free to hover). While locked,
        /// gives Locked (with the lock's position), and a click unlocks. Otherwise, with the
        /// other controller on one of the guides of the last frame, gives Unlocked (with the
        /// point of the guide), and a click locks that guide.
        /// </summary>
        public static LockResult HoverOverAlignmentGuide(Vector3d? other_pos, Selection selection,
                InputPoint initial_ip, out Vector3d guide_position, bool click)
        {
            guide_position = Vector3d.zero;
            if (locked.HasValue)
            {
                if (click && other_pos.HasValue)
                {
                    locked = null;
                    return LockResult.None;
                }
                guide_position = locked.Value.ip.GetPosition();
                return LockResult.Locked;
            }
            if (!other_pos.HasValue)
                return LockResult.None;

            Guide? best = null;
            double best_distance = selection.DistanceEdgeMin();
            foreach (var g in guides)
            {
                double d = g.line.AbsoluteDistanceToPoint(other_pos.Value);
                // At equal distance, the guide from the starting point wins.
                if (d < best_distance || (d == best_distance && g.ip == initial_ip))
                {
                    best_distance = d;
                    best = g;
                }
            }
            if (!best.HasValue)
                return LockResult.None;
            guide_position = best.Value.line.ProjectPointInside(other_pos.Value);
            if (click)
            {
                locked = best;
                return LockResult.Locked;
            }
            return LockResult.Unlocked;
        }

        /// <summary>
        /// The tool's selection held on the locked guide: where the guide crosses what was
        /// pointed at if that is near, else the point of the guide nearest to it.
        /// </summary>
        public class SelectLocked : Selection.Select
        {
            public readonly Selection.Select original;
            readonly AffineSubspace subspace;
            readonly bool crossing;
            Vector3d position;

            public SelectLocked(Selection.Select original)
            {
                this.original = original;
                var line = locked.HasValue ? locked.Value.line : original.GetSubspace();
                var point = original.GetPoint();
                AffineSubspace crossed = line;
                if (AffineSubspace.TryIntersect(ref crossed, original.GetSubspace())
                        && crossed.Dimension() < line.Dimension()
                        && crossed.AbsoluteDistanceToPoint(point) < SceneLoader.Get<Selection>().DistanceEdgeMin())
                {
                    subspace = crossed;
                    crossing = true;
                }
                else
                    subspace = line;
                position = subspace.ProjectPointInside(point);
            }

            public override Vector3d GetPoint() { return position; }
            public override AffineSubspace GetSubspace() { return subspace; }
            public override void Adjust(Vector3d target) { position = subspace.ProjectPointInside(target); }

            public override string _GetText(string prefix = "")
            {
                return crossing ? original._GetText(prefix) : prefix + "locked direction";
            }
        }
    }
}
