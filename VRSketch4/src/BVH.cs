using System;
using System.Collections.Generic;
using UnityEngine;

// A bounding-volume hierarchy over the rendered geometries (the leaves are the AbstractGeometry
// objects, which set their own 'bbox' before being added), for picking and nearest-point queries.
// The callers hold Geometry's locks: the tree itself is not thread-safe.
namespace BVH
{
    /// <summary>An axis-aligned box.</summary>
    public struct BBox
    {
        public Vector3 min, max;

        public BBox(Vector3 min, Vector3 max)
        {
            this.min = min;
            this.max = max;
        }

        /// <summary>True if the boxes overlap or touch.</summary>
        public bool Touches(BBox other)
        {
            return min.x <= other.max.x && other.min.x <= max.x &&
                   min.y <= other.max.y && other.min.y <= max.y &&
                   min.z <= other.max.z && other.min.z <= max.z;
        }

        /// <summary>Squared distance from the point to the box (0 inside).</summary>
        public float SqrDistance(Vector3 p)
        {
            float dx = Math.Max(Math.Max(min.x - p.x, p.x - max.x), 0);
            float dy = Math.Max(Math.Max(min.y - p.y, p.y - max.y), 0);
            float dz = Math.Max(Math.Max(min.z - p.z, p.z - max.z), 0);
            return dx * dx + dy * dy + dz * dz;
        }

        internal Vector3 Center => (min + max) * 0.5f;

        /// <summary>Half the surface area: the cost used to choose where subtrees go.</summary>
        internal float HalfArea
        {
            get
            {
                Vector3 d = max - min;
                return d.x * d.y + d.y * d.z + d.z * d.x;
            }
        }

        internal static BBox Union(BBox a, BBox b)
        {
            return new BBox(Vector3.Min(a.min, b.min), Vector3.Max(a.max, b.max));
        }

        public static explicit operator Bounds(BBox b)
        {
            var bounds = new Bounds();
            bounds.SetMinMax(b.min, b.max);
            return bounds;
        }
    }

    /// <summary>Grows a box around points and boxes. An empty builder gives a zero box.</summary>
    public class BBoxBuilder
    {
        Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        Vector3 max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);

        public bool IsEmpty => min.x > max.x;

        public void Add(Vector3 p)
        {
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }

        public void Add(BBox b)
        {
            min = Vector3.Min(min, b.min);
            max = Vector3.Max(max, b.max);
        }

        public BBox GetBBox() { return GetBBox(Vector3.zero); }

        /// <summary>The box grown by 'margin' on every side.</summary>
        public BBox GetBBox(Vector3 margin)
        {
            return IsEmpty ? new BBox() : new BBox(min - margin, max + margin);
        }
    }

    /// <summary>A node of the tree: an inner node, or a leaf object added by the caller.</summary>
    public abstract class BVHNodeBase
    {
        public BBox bbox;
        internal BVHNode parent;
    }

    sealed class BVHNode : BVHNodeBase
    {
        internal BVHNodeBase left, right;
    }

    public class BVH
    {
        /// <summary>
        /// For an inner node, a lower bound of the distance of anything below it; for a leaf, its
        /// distance. Both are compared with the best distance so far ('current_distance_max'),
        /// and may return anything not smaller than it to skip the node.
        /// </summary>
        public delegate float DistanceToNode(BVHNodeBase node, float current_distance_max);

        /// <summary>Returns true to visit the children of an inner node.</summary>
        public delegate bool SelectNode(BVHNodeBase node);

        /// <summary>Like SelectNode; null stops the whole search.</summary>
        public delegate bool? SelectNodeInterruptible(BVHNodeBase node);

        BVHNodeBase root;

        /// <summary>The box around everything, or null for an empty tree.</summary>
        public BBox? GetBounds()
        {
            return root == null ? (BBox?)null : root.bbox;
        }

        /// <summary>
        /// Best-first search: the leaf with the smallest distance below 'distance_max', or null.
        /// </summary>
        public BVHNodeBase Locate(float distance_max, DistanceToNode locator)
        {
            BVHNodeBase best = null;
            var heap = new HeapQ<BVHNode>();

            void Consider(BVHNodeBase node)
            {
                float d = locator(node, distance_max);
                if (!(d < distance_max))
                    return;
                if (node is BVHNode inner)
                    heap.Push(d, inner);
                else
                {
                    distance_max = d;
                    best = node;
                }
            }

            if (root != null)
                Consider(root);
            while (!heap.Empty && heap.FirstKey < distance_max)
            {
                var (_, node) = heap.PopItem();
                Consider(node.left);
                Consider(node.right);
            }
            return best;
        }

        public void LocateSelect(SelectNode locator)
        {
            LocateSelect(new SelectNodeInterruptible(node => locator(node)));
        }

        public void LocateSelect(SelectNodeInterruptible locator)
        {
            if (root == null)
                return;
            var stack = new Stack<BVHNodeBase>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                bool? answer = locator(node);
                if (answer == null)
                    return;
                if (answer.Value && node is BVHNode inner)
                {
                    stack.Push(inner.right);
                    stack.Push(inner.left);
                }
            }
        }

        /// <summary>Removes a leaf; does nothing if it is not in the tree.</summary>
        public void RemoveObject(BVHNodeBase obj)
        {
            if (obj == root)
            {
                root = null;
                return;
            }
            var parent = obj.parent;
            if (parent == null)
                return;
            obj.parent = null;
            var sibling = parent.left == obj ? parent.right : parent.left;
            var grand = parent.parent;
            sibling.parent = grand;
            if (grand == null)
                root = sibling;
            else
            {
                if (grand.left == parent)
                    grand.left = sibling;
                else
                    grand.right = sibling;
                Refit(grand);
            }
        }

        /// <summary>Inserts a subtree where it enlarges the boxes least (surface-area cost).</summary>
        void Insert(BVHNodeBase sub)
        {
            if (root == null)
            {
                root = sub;
                sub.parent = null;
                return;
            }
            BVHNodeBase node = root;
            while (node is BVHNode n)
            {
                float union_area = BBox.Union(n.bbox, sub.bbox).HalfArea;
                float cost_here = 2 * union_area;
                float inherited = 2 * (union_area - n.bbox.HalfArea);
                float cost_left = ChildCost(n.left, sub) + inherited;
                float cost_right = ChildCost(n.right, sub) + inherited;
                if (cost_here < cost_left && cost_here < cost_right)
                    break;
                node = cost_left < cost_right ? n.left : n.right;
            }
            var old_parent = node.parent;
            var new_parent = Join(node, sub);
            new_parent.parent = old_parent;
            if (old_parent == null)
                root = new_parent;
            else
            {
                if (old_parent.left == node)
                    old_parent.left = new_parent;
                else
                    old_parent.right = new_parent;
                Refit(old_parent);
            }
        }

        static float ChildCost(BVHNodeBase child, BVHNodeBase sub)
        {
            float union_area = BBox.Union(child.bbox, sub.bbox).HalfArea;
            return child is BVHNode ? union_area - child.bbox.HalfArea : union_area;
        }

        static BVHNode Join(BVHNodeBase a, BVHNodeBase b)
        {
            var node = new BVHNode { left = a, right = b, bbox = BBox.Union(a.bbox, b.bbox) };
            a.parent = node;
            b.parent = node;
            return node;
        }

        static void Refit(BVHNode node)
        {
            for (; node != null; node = node.parent)
                node.bbox = BBox.Union(node.left.bbox, node.right.bbox);
        }

        /// <summary>Adds objects by batches: each batch is built top-down into a subtree (median
        /// split along the longest axis of the centers), then inserted in the tree.</summary>
        public class ObjectsAdder
        {
            readonly BVH bvh;

            public ObjectsAdder(BVH bvh)
            {
                this.bvh = bvh;
            }

            public void AddObjects(int count, Func<int, BVHNodeBase> get_object)
            {
                var objects = new List<BVHNodeBase>(Math.Max(count, 0));
                for (int i = 0; i < count; i++)
                {
                    var obj = get_object(i);
                    if (obj != null)
                        objects.Add(obj);
                }
                if (objects.Count == 0)
                    return;
                var array = objects.ToArray();
                bvh.Insert(Build(array, new float[array.Length], 0, array.Length));
            }

            static BVHNodeBase Build(BVHNodeBase[] objects, float[] keys, int start, int stop)
            {
                if (stop - start == 1)
                    return objects[start];
                var centers = new BBoxBuilder();
                for (int i = start; i < stop; i++)
                    centers.Add(objects[i].bbox.Center);
                Vector3 size = centers.GetBBox().max - centers.GetBBox().min;
                int axis = size.x >= size.y ? (size.x >= size.z ? 0 : 2) : (size.y >= size.z ? 1 : 2);
                for (int i = start; i < stop; i++)
                {
                    Vector3 c = objects[i].bbox.Center;
                    keys[i] = axis == 0 ? c.x : axis == 1 ? c.y : c.z;
                }
                Array.Sort(keys, objects, start, stop - start);
                int middle = (start + stop) / 2;
                return Join(Build(objects, keys, start, middle), Build(objects, keys, middle, stop));
            }
        }
    }

    /// <summary>A min-heap of (key, item) pairs, like Python's heapq.</summary>
    public class HeapQ<T>
    {
        readonly List<(float key, T item)> heap = new List<(float, T)>();

        public int Count => heap.Count;
        public bool Empty => heap.Count == 0;

        /// <summary>The smallest key.</summary>
        public float FirstKey => heap[0].key;

        public void Push(float key, T item)
        {
            heap.Add((key, item));
            int i = heap.Count - 1;
            while (i > 0)
            {
                int up = (i - 1) / 2;
                if (heap[up].key <= key)
                    break;
                heap[i] = heap[up];
                i = up;
            }
            heap[i] = (key, item);
        }

        /// <summary>Removes and returns the pair with the smallest key.</summary>
        public (float, T) PopItem()
        {
            var top = heap[0];
            var last = heap[heap.Count - 1];
            heap.RemoveAt(heap.Count - 1);
            if (heap.Count > 0)
                SiftDown(last);
            return top;
        }

        /// <summary>Push then pop in one step: returns the smallest of the new pair and the heap.</summary>
        public (float, T) PushPop(float key, T item)
        {
            if (heap.Count == 0 || key <= heap[0].key)
                return (key, item);
            var top = heap[0];
            SiftDown((key, item));
            return top;
        }

        /// <summary>Puts 'entry' at the root and moves it down to its place.</summary>
        void SiftDown((float key, T item) entry)
        {
            int i = 0, n = heap.Count;
            while (true)
            {
                int child = 2 * i + 1;
                if (child >= n)
                    break;
                if (child + 1 < n && heap[child + 1].key < heap[child].key)
                    child++;
                if (entry.key <= heap[child].key)
                    break;
                heap[i] = heap[child];
                i = child;
            }
            heap[i] = entry;
        }
    }
}
