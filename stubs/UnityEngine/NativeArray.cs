// A stand-in for the game engine: NativeArray<T> and the Allocator kinds, over a managed array.
using System;

namespace Unity.Collections
{
    /// <summary>Where a native container's memory comes from. The stand-in always uses the managed heap.</summary>
    public enum Allocator
    {
        /// <summary>Memory that lives until disposed.</summary>
        Persistent = 4
    }

    /// <summary>
    /// A fixed-length array that jobs share by value. Every copy of the struct refers to the same storage;
    /// after Dispose the disposing copy reads IsCreated false and any access through another copy throws.
    /// </summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        /// <summary>The shared storage, so that Dispose on one copy is seen by the others.</summary>
        private sealed class Storage
        {
            public T[] items;
        }

        private Storage storage;

        /// <summary>Allocates an array of the given length, cleared to default values.</summary>
        public NativeArray(int length, Allocator allocator)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            }
            storage = new Storage { items = new T[length] };
        }

        /// <summary>Whether this copy refers to allocated storage.</summary>
        public bool IsCreated
        {
            get { return storage != null; }
        }

        /// <summary>The number of elements.</summary>
        public int Length
        {
            get { return Items.Length; }
        }

        /// <summary>Reads or writes one element.</summary>
        public T this[int index]
        {
            get { return Items[index]; }
            set { Items[index] = value; }
        }

        private T[] Items
        {
            get
            {
                T[] items = storage?.items;
                if (items == null)
                {
                    throw new ObjectDisposedException("NativeArray", "The NativeArray has been deallocated or was never allocated.");
                }
                return items;
            }
        }

        /// <summary>Copies every element into a managed array of the same length.</summary>
        public void CopyTo(T[] array)
        {
            T[] items = Items;
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            if (array.Length != items.Length)
            {
                throw new ArgumentException("source and destination length must be the same");
            }
            Array.Copy(items, array, items.Length);
        }

        /// <summary>Copies the first <paramref name="length"/> elements of one array into another.</summary>
        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length)
        {
            T[] from = src.Items;
            T[] to = dst.Items;
            if (length < 0 || length > from.Length || length > to.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "length is out of range of the source or destination array");
            }
            Array.Copy(from, to, length);
        }

        /// <summary>Frees the storage; this copy then reads IsCreated false.</summary>
        public void Dispose()
        {
            if (storage == null)
            {
                throw new InvalidOperationException("The NativeArray can not be Disposed because it was not allocated with a valid allocator.");
            }
            if (storage.items == null)
            {
                throw new ObjectDisposedException("NativeArray", "The NativeArray has already been deallocated.");
            }
            storage.items = null;
            storage = null;
        }
    }
}
