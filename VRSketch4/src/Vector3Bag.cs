using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4 {

/// <summary>
/// A multimap from exact float positions to values: each position may hold several values, kept
/// in the order they were added.
/// </summary>
public class Vector3Bag<T>
{
    readonly Dictionary<Vector3, List<T>> items = new Dictionary<Vector3, List<T>>();

    public void Add(Vector3 position, T value)
    {
        if (!items.TryGetValue(position, out var list))
            items[position] = list = new List<T>();
        list.Add(value);
    }

    /// <summary>
    /// The values stored at exactly this position; an empty list if there are none.
    /// </summary>
    public List<T> Get(Vector3 position)
    {
        return items.TryGetValue(position, out var list) ? list : new List<T>();
    }
}
}
