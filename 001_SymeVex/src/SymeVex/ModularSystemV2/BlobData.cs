using System;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Detected blobs, each with an id, center, size, area and age.
    /// Shared by reference: downstream modules must treat it as read-only.
    /// </summary>
    public sealed class BlobData
    {
        public struct Blob
        {
            public int id;
            public Vector2 center;
            public Vector2 size;
            public float area;
            public float age;
        }

        /// <summary>
        /// Length is capacity; only the first Count entries are valid.
        /// </summary>
        public Blob[] Blobs = Array.Empty<Blob>();
        public int Count;

        /// <summary>Producer bumps this on rebuild; consumers rebuild derived state only on change</summary>
        public int Version;

        public void EnsureCapacity(int n)
        {
            if (Blobs.Length >= n)
            {
                return;
            }
            // Array.Resize copies into a new array, so references to the old Blobs array no longer
            // see updates.
            Array.Resize(ref Blobs, n);
        }

        public void Clear()
        {
            // Entries are left in place and only the Count changes, so the buffer can be refilled
            // without reallocating.
            Count = 0;
        }
    }
}
