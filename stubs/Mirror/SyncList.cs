// Stand-in for Mirror's SyncList (Mirror): a list that reports each change to its listeners.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mirror
{
    public class SyncList<T> : IList<T>, IReadOnlyList<T>
    {
        public enum Operation : byte
        {
            OP_ADD,
            OP_SET,
            OP_INSERT,
            OP_REMOVEAT,
            OP_CLEAR
        }

        private readonly List<T> _items = new List<T>();
        private readonly IEqualityComparer<T> _comparer = EqualityComparer<T>.Default;

        public Action<Operation, int, T> OnChange;
        public Action<Operation, int, T, T> Callback;

        public int Count => _items.Count;

        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => _items[index];
            set
            {
                T old = _items[index];
                if (_comparer.Equals(old, value))
                {
                    return;
                }
                _items[index] = value;
                Raise(Operation.OP_SET, index, old, value, old);
            }
        }

        public void Add(T item)
        {
            _items.Add(item);
            Raise(Operation.OP_ADD, _items.Count - 1, default, item, item);
        }

        public void Insert(int index, T item)
        {
            _items.Insert(index, item);
            Raise(Operation.OP_INSERT, index, default, item, item);
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            T old = _items[index];
            _items.RemoveAt(index);
            Raise(Operation.OP_REMOVEAT, index, old, default, old);
        }

        public void Clear()
        {
            _items.Clear();
            Raise(Operation.OP_CLEAR, 0, default, default, default);
        }

        public int IndexOf(T item)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                if (_comparer.Equals(_items[i], item))
                {
                    return i;
                }
            }
            return -1;
        }

        public int FindIndex(Predicate<T> match)
        {
            return _items.FindIndex(match);
        }

        public bool Contains(T item)
        {
            return IndexOf(item) >= 0;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _items.CopyTo(array, arrayIndex);
        }

        public List<T>.Enumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        /// <summary>
        /// Listeners are called at once, on whichever side made the change. Unlike Mirror's
        /// SyncList, no change is recorded for sending to clients, so nothing here carries it to
        /// other peers.
        /// </summary>
        private void Raise(Operation op, int index, T oldItem, T newItem, T changeItem)
        {
            OnChange?.Invoke(op, index, changeItem);
            Callback?.Invoke(op, index, oldItem, newItem);
        }
    }
}
