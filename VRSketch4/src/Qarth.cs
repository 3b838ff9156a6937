using System.Collections.Generic;

namespace Qarth
{
    /// <summary>Collection helpers missing from .NET Framework.</summary>
    public static class StackExtensions
    {
        /// <summary>Pops the top item if there is one (Stack.TryPop of later .NET).</summary>
        public static bool TryPop<T>(this Stack<T> stack, out T result)
        {
            if (stack.Count == 0)
            {
                result = default(T);
                return false;
            }
            result = stack.Pop();
            return true;
        }
    }
}
