/*
 * Binary heap over a fixed array in which each item stores its own slot index, so Contains checks
 * one slot and UpdateItem sifts from the item's place. The item that compares greatest sits at
 * index 0.
 */
using System;

namespace DungeonGeneration {
    public partial class VoxelHeap<T> where T : IHeapItem<T> {
        private T[] items;
        private int currentItemCount;

        public int Count => currentItemCount;

        public VoxelHeap( int maxHeapSize ) {
            items = new T[maxHeapSize];
        }

        /// <summary>
        /// The index is set before sifting and the count raised afterwards, so SortUp only reads
        /// filled slots.
        /// </summary>
        public void Add( T item ) {
            item.HeapIndex = currentItemCount;
            items[currentItemCount] = item;
            SortUp( item );
            currentItemCount++;
        }

        public T RemoveFirst() {
            T firstItem = items[0];
            currentItemCount--;
            items[0] = items[currentItemCount];
            items[0].HeapIndex = 0;
            SortDown( items[0] );
            return firstItem;
        }

        public void UpdateItem( T item ) {
            SortUp( item );
        }

        public bool Contains( T item ) {
            return Equals( items[item.HeapIndex], item );
        }

        void SortUp( T item ) {
            // At index 0 the parent computes as 0, so the root compares with itself, gets 0, and
            // stops.
            int parentIndex = ( item.HeapIndex - 1 ) / 2;
            while( true ) {
                T parentItem = items[parentIndex];
                if( item.CompareTo( parentItem ) > 0 ) {
                    Swap( item, parentItem );
                    parentIndex = ( item.HeapIndex - 1 ) / 2;
                }
                else {
                    break;
                }
            }
        }

        void Swap( T itemA, T itemB ) {
            items[itemA.HeapIndex] = itemB;
            items[itemB.HeapIndex] = itemA;
            int itemAIndex = itemA.HeapIndex;
            itemA.HeapIndex = itemB.HeapIndex;
            itemB.HeapIndex = itemAIndex;
        }
    }
}
