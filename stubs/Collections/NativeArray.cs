// Stand-in for Unity.Collections' NativeArray, Allocator and NativeArrayOptions: a NativeArray is backed by a managed array.
using System;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1
    }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        public struct ReadOnly
        {
            private readonly T[] _array;

            internal ReadOnly(T[] array)
            {
                _array = array;
            }

            public int Length => _array?.Length ?? 0;

            public T this[int index] => _array[index];
        }

        private T[] _array;

        /// <summary>
        /// options is ignored, so UninitializedMemory still gives zeroed elements, unlike Unity,
        /// where that memory keeps whatever it held.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            }

            if (allocator <= Allocator.None)
            {
                throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            }

            _array = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
            : this(array.Length, allocator)
        {
            Array.Copy(array, _array, array.Length);
        }

        public int Length => _array?.Length ?? 0;

        public bool IsCreated => _array != null;

        public T this[int index]
        {
            get { return Checked()[index]; }
            set { Checked()[index] = value; }
        }

        public void Dispose()
        {
            if (_array == null)
            {
                throw new ObjectDisposedException("The NativeArray is already disposed or was never created.");
            }

            // Only this copy of the struct is cleared, so other copies keep the array and stay
            // usable. In Unity, the Editor's safety checks make them throw after Dispose.
            _array = null;
        }

        public ReadOnly AsReadOnly()
        {
            return new ReadOnly(Checked());
        }

        public T[] ToArray()
        {
            return (T[])Checked().Clone();
        }

        public void CopyFrom(T[] array)
        {
            CheckSameLength(array.Length, Length);
            Array.Copy(array, Checked(), array.Length);
        }

        public void CopyTo(T[] array)
        {
            CheckSameLength(Length, array.Length);
            Array.Copy(Checked(), array, Length);
        }

        public void CopyTo(NativeArray<T> array)
        {
            CheckSameLength(Length, array.Length);
            Array.Copy(Checked(), array.Checked(), Length);
        }

        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length)
        {
            Array.Copy(src.Checked(), srcIndex, dst, dstIndex, length);
        }

        private T[] Checked()
        {
            if (_array == null)
            {
                throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it.");
            }

            return _array;
        }

        private static void CheckSameLength(int srcLength, int dstLength)
        {
            if (srcLength != dstLength)
            {
                throw new ArgumentException("source and destination length must be the same");
            }
        }
    }
}
