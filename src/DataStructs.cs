/*
 * List extensions: an in-place random shuffle using the caller's System.Random, an element swap,
 * and an index bounds check.
 */
using System.Collections;
using System.Collections.Generic;

public static class DMListExtensions
{
    public static void Shuffle<T>(this IList<T> list, System.Random rnd)
    {
        for (var i = 0; i < list.Count; i++)
        {
            // Next's upper bound is exclusive, so each slot swaps with itself or a later slot.
            list.Swap(i, rnd.Next(i, list.Count));
        }
    }

    public static void Swap<T>(this IList<T> list, int i, int j)
    {
        T temp = list[i];
        list[i] = list[j];
        list[j] = temp;
    }

    public static bool WithinRange<T>(this IList<T> list, int index)
    {
        return (index >= 0 && index < list.Count);
    }
}
