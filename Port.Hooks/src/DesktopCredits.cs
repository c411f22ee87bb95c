/*
 * Returns a new credits array with one extra line inserted at index four, keeping the original
 * lines before and after it.
 */
using System;
using System.Text;

namespace Port.Hooks;

public static class DesktopCredits
{
    public static StringBuilder[] AddPortCredit(StringBuilder[] original)
    {
        var result = new StringBuilder[original.Length + 1];
        // The input needs at least four lines or the copy throws; for example, six lines become
        // seven, with originals 4 and 5 moved to 5 and 6.
        Array.Copy(original, 0, result, 0, 4);
        result[4] = new StringBuilder("Port made by Alex Sample");
        Array.Copy(original, 4, result, 5, original.Length - 4);
        return result;
    }
}
