// Stand-in helper for the AI Navigation package: the straight-line NavMesh updates at once, so its operations are already done.
using UnityEngine;

namespace Unity.AI.Navigation
{
    internal static class CompletedOperation
    {
        public static AsyncOperation Create()
        {
            var operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }
    }
}
