using System.Collections.Generic;

/// <summary>
/// Small collection helpers used across the program.
/// </summary>
public static class ArrayExtension
{
    /// <summary>
    /// array[index], or default_value when the array is null or too short.
    /// </summary>
    public static T GetValueOrDefault<T>(this T[] array, int index, T default_value = default)
    {
        if (array == null || index < 0 || index >= array.Length)
            return default_value;
        return array[index];
    }

    /// <summary>
    /// Lets `foreach (var (key, value) in dictionary)` deconstruct the pairs.
    /// </summary>
    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
    {
        key = pair.Key;
        value = pair.Value;
    }

    /// <summary>
    /// Removes and returns the last item, using the list as a stack.
    /// </summary>
    public static T Pop<T>(this List<T> list)
    {
        int last = list.Count - 1;
        T item = list[last];
        list.RemoveAt(last);
        return item;
    }

    /// <summary>
    /// The last item of a non-empty list.
    /// </summary>
    public static T Last<T>(this List<T> list) => list[list.Count - 1];
}
