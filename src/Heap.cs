using System;

namespace Microsoft.Speech.Tools.AppDev
{
    public class Heap<T> where T : IComparable<T>
    {
        private T[] tarray;
        private int numElements;

        /// <summary>
        /// tArray[0] = numElements are the elements in the queue - Use tArray[0] as the scratch area
        /// </summary>
        /// <param name="tarray"></param>
        /// <param name="numElements"></param>
        public Heap(T[] tarray, int numElements)
        {
            if (tarray == null)
            {
                throw new ArgumentException("tArray == null");
            }
            if (numElements > tarray.Length)
            {
                throw new ArgumentException("numElements > tArray.Length");
            }
            this.tarray = tarray;
            this.numElements = numElements;
        }

        public int Count
        {
            get { return this.numElements; }
        }

        public T Min
        {
            // Not checked against Count, so on an empty heap this returns whatever is left in slot
            // 0.
            get { return tarray[0]; }
        }

        public void ReplaceRoot(T newRoot)
        {
            tarray[0] = newRoot;
            this.Heapify();
        }


        public void RemoveMin()
        {
            if (numElements <= 0)
            {
                throw new ToolsException("Heap has no elements left");
            }
            // Moves the last element into the root and shrinks the count before restoring heap
            // order.
            tarray[0] = tarray[numElements - 1];
            numElements--;
            this.Heapify();
        }

        /// <summary>
        /// Restores min-heap order over the first Count elements by sifting slot 0 down.
        /// </summary>
        private void Heapify()
        {
            T root = tarray[0];
            int parent = 0;
            int child = 1;
            while (child < numElements)
            {
                // The smaller of the two children moves up while it is smaller than the root.
                if (child + 1 < numElements && tarray[child + 1].CompareTo(tarray[child]) < 0)
                {
                    child++;
                }
                if (tarray[child].CompareTo(root) >= 0)
                {
                    break;
                }
                tarray[parent] = tarray[child];
                parent = child;
                child = 2 * parent + 1;
            }
            tarray[parent] = root;
        }
    }
}
