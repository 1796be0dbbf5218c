/*
 * Swaps the elements at two indices in place, and does nothing when either index is at or beyond
 * Count.
 */
using System.Collections.Generic;

public static class ListUtil
{
    public static void Replace<T>(this IList<T> self, int index1, int index2)
    {
        if (self.Count <= index1 || self.Count <= index2)
        {
            return;
        }

        var temp = self[index1];
        self[index1] = self[index2];
        self[index2] = temp;
    }
}
