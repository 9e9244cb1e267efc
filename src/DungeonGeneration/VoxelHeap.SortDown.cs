/*
 * Sift-down step of the binary heap. It moves an item toward the leaves, swapping it with its
 * higher-ranked child until neither child ranks above it.
 */
namespace DungeonGeneration
{
    public partial class VoxelHeap<T>
    {
        void SortDown(T item)
        {
            while (true)
            {
                // Children of slot i sit at 2i+1 and 2i+2; slot 1 has children 3 and 4.
                int childIndexLeft = item.HeapIndex * 2 + 1;
                int childIndexRight = item.HeapIndex * 2 + 2;
                if (childIndexLeft >= currentItemCount)
                {
                    return;
                }

                int swapIndex = childIndexLeft;
                // Picks the right child only when both children exist and the right one ranks
                // higher.
                if (childIndexRight < currentItemCount && items[childIndexLeft].CompareTo(items[childIndexRight]) < 0)
                {
                    swapIndex = childIndexRight;
                }

                if (item.CompareTo(items[swapIndex]) >= 0)
                {
                    return;
                }

                Swap(item, items[swapIndex]);
            }
        }
    }
}
