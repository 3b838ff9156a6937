// Stand-in for the Unity engine (UnityEngine.Transform, RectTransform): a real hierarchy with local/world transforms and rect layout.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        internal Transform parent_tr;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 local_position;
        internal Quaternion local_rotation = Quaternion.identity;
        internal Vector3 local_scale = Vector3.one;

        internal Transform() { }

        internal virtual Vector3 LocalPosition { get => local_position; set => local_position = value; }
        internal virtual void CopyFrom(Transform src)
        {
            local_position = src.local_position;
            local_rotation = src.local_rotation;
            local_scale = src.local_scale;
        }

        public Vector3 localPosition { get => LocalPosition; set => LocalPosition = value; }
        public Quaternion localRotation { get => local_rotation; set => local_rotation = value; }
        public Vector3 localScale { get => local_scale; set => local_scale = value; }
        public Vector3 localEulerAngles { get => local_rotation.eulerAngles; set => local_rotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parent_tr == null ? LocalPosition : parent_tr.TransformPoint(LocalPosition);
            set => LocalPosition = parent_tr == null ? value : parent_tr.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent_tr == null ? local_rotation : parent_tr.rotation * local_rotation;
            set => local_rotation = parent_tr == null ? value : Quaternion.Inverse(parent_tr.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parent_tr == null ? local_scale : Vector3.Scale(parent_tr.lossyScale, local_scale);

        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(LocalPosition, local_rotation, local_scale);
                return parent_tr == null ? m : parent_tr.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        static Vector3 Unscale(Vector3 v, Vector3 s) =>
            new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = LocalPosition + local_rotation * Vector3.Scale(local_scale, p);
            return parent_tr == null ? v : parent_tr.TransformPoint(v);
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = parent_tr == null ? p : parent_tr.InverseTransformPoint(p);
            return Unscale(Quaternion.Inverse(local_rotation) * (v - LocalPosition), local_scale);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            var r = local_rotation * Vector3.Scale(local_scale, v);
            return parent_tr == null ? r : parent_tr.TransformVector(r);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            var r = parent_tr == null ? v : parent_tr.InverseTransformVector(v);
            return Unscale(Quaternion.Inverse(local_rotation) * r, local_scale);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { local_rotation = r; LocalPosition = p; }
        public void Translate(Vector3 t, Space relativeTo = Space.Self) => position += relativeTo == Space.Self ? TransformDirection(t) : t;
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
                local_rotation = local_rotation * q;
            else
                rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) => rotation = Quaternion.LookRotation(worldPosition - position, worldUp);

        public Transform parent { get => parent_tr; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parent_tr != null) t = t.parent_tr; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parent_tr)
                if (t == p)
                    return true;
            return false;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parent_tr)
                return;
            if (p != null && p.IsChildOf(this))
            {
                Debug.LogError("Cannot make " + name + " a child of its own descendant " + p.name);
                return;
            }
            var wp = position;
            var wr = rotation;
            var ws = lossyScale;
            var rt = this as RectTransform;
            var old_size = rt != null ? rt.rect.size : default;
            bool was = go.activeInHierarchy;
            Siblings().Remove(Entry);
            parent_tr = p;
            if (p != null)
                go.is_asset = false;
            if (p != null || !go.is_asset)
                Siblings().Add(Entry);
            if (worldPositionStays)
            {
                rotation = wr;
                local_scale = p == null ? ws : Unscale(ws, p.lossyScale);
                position = wp;
            }
            EngineLoop.ActiveChanged(go, was);
            rt?.Notify(old_size);
        }

        // The list this transform sits in: its parent's children, or the scene roots.
        IList Siblings() => parent_tr != null ? (IList)parent_tr.children : (IList)EngineLoop.roots;
        object Entry => parent_tr != null ? (object)this : go;

        public int GetSiblingIndex() => Siblings().IndexOf(Entry);
        public void SetSiblingIndex(int index)
        {
            var list = Siblings();
            var e = Entry;
            list.Remove(e);
            list.Insert(System.Math.Max(0, System.Math.Min(index, list.Count)), e);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // A path of child names "a/b/c", inactive children included.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children)
                    if (c.go.name == part)
                    {
                        next = c;
                        break;
                    }
                if (next == null)
                    return null;
                t = next;
            }
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }

        Vector2 anchor_min = new Vector2(0.5f, 0.5f), anchor_max = new Vector2(0.5f, 0.5f);
        Vector2 anchored_position, size_delta = new Vector2(100f, 100f), pivot_point = new Vector2(0.5f, 0.5f);

        internal RectTransform() { }

        internal override void CopyFrom(Transform src)
        {
            base.CopyFrom(src);
            if (src is RectTransform r)
            {
                anchor_min = r.anchor_min;
                anchor_max = r.anchor_max;
                anchored_position = r.anchored_position;
                size_delta = r.size_delta;
                pivot_point = r.pivot_point;
            }
        }

        Rect ParentRect => parent_tr is RectTransform p ? p.rect : default;

        // The point the anchors give inside the parent's rect, from which anchoredPosition counts.
        Vector2 AnchorReference
        {
            get
            {
                var pr = ParentRect;
                var a = anchor_min + Vector2.Scale(anchor_max - anchor_min, pivot_point);
                return pr.min + Vector2.Scale(pr.size, a);
            }
        }

        internal override Vector3 LocalPosition
        {
            get
            {
                var r = AnchorReference + anchored_position;
                return new Vector3(r.x, r.y, local_position.z);
            }
            set
            {
                anchored_position = new Vector2(value.x, value.y) - AnchorReference;
                local_position.z = value.z;
            }
        }

        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(ParentRect.size, anchor_max - anchor_min) + size_delta;
                return new Rect(-pivot_point.x * size.x, -pivot_point.y * size.y, size.x, size.y);
            }
        }

        public Vector2 anchorMin { get => anchor_min; set => Change(() => anchor_min = value); }
        public Vector2 anchorMax { get => anchor_max; set => Change(() => anchor_max = value); }
        public Vector2 sizeDelta { get => size_delta; set => Change(() => size_delta = value); }
        public Vector2 pivot { get => pivot_point; set => Change(() => pivot_point = value); }
        public Vector2 anchoredPosition { get => anchored_position; set => anchored_position = value; }
        public Vector2 offsetMin
        {
            get => anchored_position - Vector2.Scale(size_delta, pivot_point);
            set
            {
                var max = offsetMax;
                Change(() => size_delta = max - value);
                anchored_position = value + Vector2.Scale(size_delta, pivot_point);
            }
        }
        public Vector2 offsetMax
        {
            get => anchored_position + Vector2.Scale(size_delta, Vector2.one - pivot_point);
            set
            {
                var min = offsetMin;
                Change(() => size_delta = value - min);
                anchored_position = min + Vector2.Scale(size_delta, pivot_point);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var sd = size_delta;
            sd[i] = size - ParentRect.size[i] * (anchor_max[i] - anchor_min[i]);
            sizeDelta = sd;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int i = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool far = edge == Edge.Top || edge == Edge.Right;
            Change(() =>
            {
                anchor_min[i] = anchor_max[i] = far ? 1f : 0f;
                size_delta[i] = size;
            });
            anchored_position[i] = far ? -inset - size * (1f - pivot_point[i]) : inset + size * pivot_point[i];
        }

        void Change(System.Action set)
        {
            var old = rect.size;
            set();
            Notify(old);
        }

        // Sends OnRectTransformDimensionsChange where the size changed, here and in the children it resizes.
        internal void Notify(Vector2 old_size)
        {
            var size = rect.size;
            if (size.x == old_size.x && size.y == old_size.y)
                return;
            if (go.activeInHierarchy)
                foreach (var c in go.components.ToArray())
                    EngineLoop.SendMessage(c, "OnRectTransformDimensionsChange", null);
            foreach (var child in children.ToArray())
                if (child is RectTransform rc)
                    rc.Notify(Vector2.Scale(old_size, rc.anchor_max - rc.anchor_min) + rc.size_delta);
        }
    }
}
