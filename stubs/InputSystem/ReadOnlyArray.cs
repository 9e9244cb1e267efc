// Stand-in for the Input System's ReadOnlyArray (UnityEngine.InputSystem.Utilities).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] _array;
        private readonly int _start;
        private readonly int _length;

        public ReadOnlyArray(TValue[] array)
        {
            _array = array;
            _start = 0;
            _length = array?.Length ?? 0;
        }

        public ReadOnlyArray(TValue[] array, int index, int length)
        {
            _array = array;
            _start = index;
            _length = length;
        }

        public int Count => _length;

        public TValue this[int index]
        {
            get
            {
                if (index < 0 || index >= _length)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }

                return _array[_start + index];
            }
        }

        public int IndexOf(Predicate<TValue> predicate)
        {
            for (int i = 0; i < _length; i++)
            {
                if (predicate(_array[_start + i]))
                {
                    return i;
                }
            }

            return -1;
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            for (int i = 0; i < _length; i++)
            {
                yield return _array[_start + i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
