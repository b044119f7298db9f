using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Stream to array utility functions.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class StreamableArray<T> where T: IStreamable, IMergeable<T>
    {
        MemoryChunk<byte> memoryChunk;
        int objectSize;
        int capacity;
        int count = 0;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="memoryChunk"></param>
        /// <param name="objectSize"></param>
        public StreamableArray(MemoryChunk<byte> memoryChunk, int objectSize)
        {
            if (memoryChunk == null)
            {
                throw new ToolsException("memoryChunk is null");
            }
            if (objectSize <= 0)
            {
                throw new ToolsException("objectSize <= 0");
            }
            // The chunk must hold at least one object, so capacity is never zero.
            if (objectSize > memoryChunk.TArray.Length)
            {
                throw new ToolsException("objectSize > memoryChunk.ByteBuffer.Length");
            }
            this.objectSize = objectSize;
            this.memoryChunk = memoryChunk;
            int chunkSize = memoryChunk.TArray.Length;
            // Trailing bytes that cannot hold a whole object are unused, e.g. 1000 bytes with
            // 12-byte objects gives 83 objects in 996 bytes.
            chunkSize -= chunkSize % objectSize;
            // Calculate the capacity for this chunk
            capacity = chunkSize / objectSize;
            // The stream length tracks count times objectSize, so a reused chunk starts empty.
            memoryChunk.StreamOnBuffer.SetLength(0);
        }

        /// <summary>
        /// Get capacity of this array.
        /// </summary>
        public int Capacity
        {
            get
            {
                return capacity;
            }
        }

        /// <summary>
        /// Get/set the count of this array.
        /// </summary>
        public int Count
        {
            get
            {
                return count;
            }
            set
            {
                if (value > capacity)
                {
                    throw new ArgumentException("count > this.capacity");
                }
                count = value;
                // Keeping the stream length equal to the used bytes lets readers of the stream see
                // only live objects.
                memoryChunk.StreamOnBuffer.SetLength(count * objectSize);
            }
        }

        /// <summary>
        /// Gets the underlying memory chunk.
        /// </summary>
        public MemoryChunk<byte> MemoryChunk
        {
            get
            {
                return memoryChunk;
            }
        }

        /// <summary>
        /// Adds an object to this array.
        /// </summary>
        /// <param name="obj"></param>
        public void Add(T obj)
        {
            if (count >= capacity)
            {
                throw new IndexOutOfRangeException(
                    "Index was out of range. Must be non-negative and less than the size of the collection");
            }
            // Objects sit at fixed offsets of index times objectSize; WriteToStream must write
            // exactly objectSize bytes or neighbours are overwritten.
            memoryChunk.StreamOnBuffer.Position = count * objectSize;
            obj.WriteToStream(memoryChunk.StreamOnBuffer);
            count++;
        }

        /// <summary>
        /// Reads an object from the underlying array. This method
        /// can be used usually as a more efficient way to access the array.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public T ReadObject(int index, T obj)
        {
            if (index >= count || index < 0)
            {
                throw new IndexOutOfRangeException(
                    "Index was out of range. Must be non-negative and less than the size of the collection");
            }
            memoryChunk.StreamOnBuffer.Position = index * objectSize;
            obj.ReadFromStream(memoryChunk.StreamOnBuffer);
            return obj;
        }

        /// <summary>
        /// Writes an object into the designated position of the underlying array.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="obj"></param>
        public void WriteObject(int index, T obj)
        {
            if (index >= count || index < 0)
            {
                throw new IndexOutOfRangeException(
                    "Index was out of range. Must be non-negative and less than the size of the collection");
            }
            memoryChunk.StreamOnBuffer.Position = index * objectSize;
            obj.WriteToStream(memoryChunk.StreamOnBuffer);
        }

        #region QuickSort

        /// <summary>
        /// Does a quick sort.
        /// </summary>
        /// <param name="sortCompleteCallBack">Callback method for sort complete.</param>
        /// <param name="getTmpObjInstance">Gets an instance of T that is don't care.</param>
        /// <param name="comparer">Comparer for T objects.</param>
        /// <param name="state">State object that is passed to the completed callback.</param>
        public void QuickSortAndMakeUnique(Action<StreamableArray<T>, Exception, object> sortCompleteCallBack,
            Func<T> getTmpObjInstance, IComparer<T> comparer, object state)
        {
            try
            {
                // Three scratch objects are reused for every read so sorting creates no new
                // objects per comparison.
                T this_i = getTmpObjInstance();
                T this_j = getTmpObjInstance();
                T this_m = getTmpObjInstance();
                QuickSort(0, count - 1, this_i, this_j, this_m, comparer);
                MakeSortedArrayUnique(this_i, this_j, comparer);
            }
            catch (Exception e)
            {
                // Without a callback the error is thrown to the caller.
                if (sortCompleteCallBack == null)
                {
                    throw;
                }
                sortCompleteCallBack(this, e, state);
                return;
            }
            // Called after the try, so an exception from the callback itself is not passed back
            // to it.
            if (sortCompleteCallBack != null)
            {
                sortCompleteCallBack(this, null, state);
            }
        }

        /// <summary>
        /// Makes a sorted array unique
        /// Assumes that a sorted array and assumes that generally this array will 
        /// have only a minimal amount of duplicates
        /// </summary>
        private void MakeSortedArrayUnique(T this_i, T this_j, IComparer<T> comparer)
        {
            if (count < 2)
            {
                return;
            }
            int uniqueIndex = 0;
            int index;
            // First pass only scans for the first duplicate; if none, no write happens.
            for (index = 1; index < count; index++)
            {
                this.ReadObject(uniqueIndex, this_i);
                this.ReadObject(index, this_j);
                if (comparer.Compare(this_i, this_j) == 0)
                {
                    break;
                }
                uniqueIndex++;
            }
            if (index == this.count)
            {
                // no duplicates
                return;
            }
            // The index'th element is a duplicate of i'th element
            for (; index < count; index++)
            {
                // this_i holds the current unique group; equal records are merged into it, and it
                // is written back only when a different record starts the next group.
                this.ReadObject(index, this_j);
                if (comparer.Compare(this_i, this_j) == 0)
                {
                    // Merge the 2
                    this_i.Merge(this_j);
                }
                else
                {
                    this.WriteObject(uniqueIndex, this_i);
                    uniqueIndex++;
                    this.ReadObject(index, this_i);
                }
            }
            // Copy the last obj
            this.WriteObject(uniqueIndex, this_i);
            // Shrinks the array to the merged records and also shrinks the stream length.
            this.Count = uniqueIndex + 1;
        }

        /// <summary>
        /// Sorts this array using quick sort
        /// </summary>
        /// <param name="left">Left most index of array</param>
        /// <param name="right">Right most index of array</param>
        private void QuickSort(int left, int right, 
            T this_i, T this_j, T this_m, IComparer<T> comparer)
        {
            if (count < 2)
            {
                return;
            }
            // Optimize for recursion
            do
            {
                int i = left;
                int j = right;
                // Middle index without overflowing int on large ranges.
                int m = i + ((j - i) >> 1);
                // Median-of-three: orders the left, middle and right records so the pivot is the
                // middle value and the outer scans stop at the ends.
                if (comparer.Compare(this.ReadObject(i, this_i), this.ReadObject(m, this_m)) > 0)
                {
                    this.WriteObject(i, this_m);
                    this.WriteObject(m, this_i);
                }
                if (comparer.Compare(this.ReadObject(i, this_i), this.ReadObject(j, this_j)) > 0)
                {
                    this.WriteObject(i, this_j);
                    this.WriteObject(j, this_i);
                }
                if (comparer.Compare(this.ReadObject(m, this_m), this.ReadObject(j, this_j)) > 0)
                {
                    this.WriteObject(m, this_j);
                    this.WriteObject(j, this_m);
                }
                // The middle record is reread because the swaps above may have changed what this_m
                // holds relative to the array.
                this.ReadObject(m, this_m); // used as a center reference
                do
                {
                    while (comparer.Compare(this.ReadObject(i, this_i), this_m) < 0)
                    {
                        i++; // optimize comparing
                    }
                    while (comparer.Compare(this_m, this.ReadObject(j, this_j)) < 0)
                    {
                        j--; // optimize comparing
                    }
                    if (i > j)
                    {
                        break;
                    }
                    if (i < j)
                    {
                        // this_i and this_j still hold the records read at i and j, so writing
                        // them crossed swaps them.
                        this.WriteObject(i, this_j);
                        this.WriteObject(j, this_i);
                    }
                    i++;
                    j--;
                }
                while (i <= j);
                // optimize recursion
                if (j - left <= right - i)
                {
                    if (left < j)
                    {
                        this.QuickSort(left, j, this_i, this_j, this_m, comparer);
                    }
                    left = i;
                }
                else
                {
                    if (i < right)
                    {
                        this.QuickSort(i, right, this_i, this_j, this_m, comparer);
                    }
                    right = j;
                }
            }
            while (left < right);
        }
        #endregion
    }
}
