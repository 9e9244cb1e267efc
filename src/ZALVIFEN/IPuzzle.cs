/*
 * A puzzle that reports its type and raises an event when completed.
 */
using System;

namespace ZALVIFEN
{
    public interface IPuzzle
    {
        bool IsCompleted { get; }
        string PuzzleType { get; }
        event Action<IPuzzle> OnCompleted;
    }
}
