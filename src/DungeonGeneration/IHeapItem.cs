/*
 * A comparable item that stores its own heap position.
 */
using System;

namespace DungeonGeneration
{
    public interface IHeapItem<T> : IComparable<T>
    {
        int HeapIndex { get; set; }
    }
}
