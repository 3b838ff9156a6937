using System.Collections.Generic;

namespace VRSketch4
{
    /// <summary>
    /// Enumeration helpers used by ToolBase and Selection.
    /// </summary>
    public static class MyEnum
    {
        /// <summary>An empty sequence of T.</summary>
        public static IEnumerable<T> Empty<T>()
        {
            yield break;
        }
    }
}
