// Stand-in for Unity.Collections (NativeArray, NativeSlice): native buffers held as a managed array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal T[] m_Buffer;

        /// <summary>
        /// The allocator and options are ignored, so an array made with UninitializedMemory still
        /// starts zeroed, and Allocator.Invalid or None are accepted, unlike Unity, which throws an
        /// ArgumentException for those two allocators.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            m_Buffer = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            m_Buffer = (T[])array.Clone();
        }

        // The stand-in's own constructor: wraps an array without copying (readback and texture data).
        internal NativeArray(T[] wrapped) { m_Buffer = wrapped; }

        public int Length => m_Buffer?.Length ?? 0;
        public bool IsCreated => m_Buffer != null;

        public T this[int index]
        {
            get => Buffer[index];
            set => Buffer[index] = value;
        }

        private T[] Buffer => m_Buffer ?? throw new ObjectDisposedException("NativeArray", "The NativeArray has been deallocated.");

        /// <summary>
        /// Only this copy of the struct loses its buffer: other copies, and any NativeSlice made
        /// from it, keep reading and writing the same data, unlike Unity, where with safety checks
        /// on every copy throws after Dispose.
        /// </summary>
        public void Dispose() { m_Buffer = null; }
        public T[] ToArray() => (T[])Buffer.Clone();
        public void CopyTo(T[] array) => Copy(this, array);

        public static void Copy(NativeArray<T> src, NativeArray<T> dst) => CheckedCopy(src.Buffer, 0, dst.Buffer, 0, src.Length, dst.Length);
        public static void Copy(T[] src, NativeArray<T> dst) => CheckedCopy(src, 0, dst.Buffer, 0, src.Length, dst.Length);
        public static void Copy(NativeArray<T> src, T[] dst) => CheckedCopy(src.Buffer, 0, dst, 0, src.Length, dst.Length);
        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) => Array.Copy(src.Buffer, dst.Buffer, length);
        public static void Copy(T[] src, NativeArray<T> dst, int length) => Array.Copy(src, dst.Buffer, length);
        public static void Copy(NativeArray<T> src, T[] dst, int length) => Array.Copy(src.Buffer, dst, length);
        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) => Array.Copy(src.Buffer, srcIndex, dst.Buffer, dstIndex, length);
        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) => Array.Copy(src, srcIndex, dst.Buffer, dstIndex, length);
        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length) => Array.Copy(src.Buffer, srcIndex, dst, dstIndex, length);

        private static void CheckedCopy(T[] src, int si, T[] dst, int di, int srcLength, int dstLength)
        {
            // Unity copies whole arrays only when both lengths match.
            if (srcLength != dstLength) throw new ArgumentException("source and destination length must be the same");
            Array.Copy(src, si, dst, di, srcLength);
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Buffer).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct NativeSlice<T> where T : struct
    {
        private readonly T[] buffer;
        private readonly int start;

        public NativeSlice(NativeArray<T> array) : this(array, 0, array.Length) { }
        public NativeSlice(NativeArray<T> array, int start, int length)
        {
            if (start < 0 || length < 0 || start + length > array.Length) throw new ArgumentOutOfRangeException(nameof(start));
            buffer = array.m_Buffer;
            this.start = start;
            Length = length;
        }

        public int Length { get; }

        public T this[int index]
        {
            get { if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException(); return buffer[start + index]; }
            set { if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException(); buffer[start + index] = value; }
        }
    }
}
