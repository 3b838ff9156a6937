/*
 * Wraps a List<T> and exposes a Version object whose identity changes after any mutation made
 * through this class, so callers can keep the reference they read and compare it later. The object
 * is created lazily; ChangeVersion only drops it and the next read makes a new one.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace VRSketch4
{

    public class VersionedList<T> : IEnumerable<T>
    {
        List<T> contents = new List<T>();
        object version = null;      // changed only when the contents is logically different

        /// <summary>
        /// Example: v = Version; Add(x); Version is now another object, while two reads with no
        /// change between return the same one.
        /// </summary>
        public object Version { get { if (version == null) version = new object(); return version; } }
        public int Count { get { return contents.Count; } }
        /// <summary>
        /// Setting an element always changes the version, even to an equal value.
        /// </summary>
        public T this[int i] { get { return contents[i]; } set { contents[i] = value; ChangeVersion(); } }

        public IEnumerator<T> GetEnumerator() { return contents.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return contents.GetEnumerator(); }

        public void RemoveAt(int i) { contents.RemoveAt(i); ChangeVersion(); }
        public void RemoveRange(int i, int count) { contents.RemoveRange(i, count); ChangeVersion(); }
        /// <summary>
        /// Clearing an already empty list keeps the version.
        /// </summary>
        public void Clear() { if (contents.Count > 0) { contents.Clear(); ChangeVersion(); } }
        public void Add(T item) { contents.Add(item); ChangeVersion(); }
        public void AddRange(IEnumerable<T> items) { contents.AddRange(items); ChangeVersion(); }
        public T[] ToArray() { return contents.ToArray(); }

        public void ChangeVersion() { version = null; }
    }
}
