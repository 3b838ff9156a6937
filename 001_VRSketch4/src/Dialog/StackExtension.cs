using System.Collections.Generic;

/// <summary>
/// Stack.TryPop, which .NET Framework lacks.
/// </summary>
public static class StackExtension
{
    public static bool TryPop<T>(this Stack<T> stack, out T result)
    {
        if (stack.Count == 0)
        {
            result = default;
            return false;
        }
        result = stack.Pop();
        return true;
    }
}
