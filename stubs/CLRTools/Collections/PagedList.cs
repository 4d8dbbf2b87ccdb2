// Stand-in for the CLRTools library (not available): a list kept in fixed-size pages instead of one huge array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace CLRTools.Collections
{
    /// <summary>
    /// An <see cref="IList{T}"/> whose items live in pages of <see cref="PageSize"/> elements, so large voxel
    /// lists never need one contiguous array and growing never copies the items already stored.
    /// </summary>
    public class PagedList<T> : IList<T>
    {
        private const int PageBits = 16;
        private const int PageSize = 1 << PageBits;
        private const int PageMask = PageSize - 1;

        private readonly List<T[]> mPages = new List<T[]>();
        private int mCount;

        public PagedList()
        {
        }

        /// <summary>A list of <paramref name="initialCount"/> default items (0 gives an empty list).</summary>
        public PagedList(int initialCount)
        {
            if (initialCount < 0)
                throw new ArgumentOutOfRangeException(nameof(initialCount));
            Resize(initialCount);
        }

        public int Count => mCount;

        public bool IsReadOnly => false;

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return mPages[index >> PageBits][index & PageMask];
            }
            set
            {
                CheckIndex(index);
                mPages[index >> PageBits][index & PageMask] = value;
            }
        }

        public void Add(T item)
        {
            Resize(mCount + 1);
            this[mCount - 1] = item;
        }

        public void Insert(int index, T item)
        {
            if (index < 0 || index > mCount)
                throw new ArgumentOutOfRangeException(nameof(index));
            Resize(mCount + 1);
            for (int i = mCount - 1; i > index; i--)
                this[i] = this[i - 1];
            this[index] = item;
        }

        public void RemoveAt(int index)
        {
            CheckIndex(index);
            for (int i = index; i < mCount - 1; i++)
                this[i] = this[i + 1];
            this[mCount - 1] = default(T);
            Resize(mCount - 1);
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        public void Clear()
        {
            mPages.Clear();
            mCount = 0;
        }

        public int IndexOf(T item)
        {
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < mCount; i++)
                if (comparer.Equals(this[i], item))
                    return i;
            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void CopyTo(T[] array, int arrayIndex)
        {
            if (array == null)
                throw new ArgumentNullException(nameof(array));
            if (arrayIndex < 0 || array.Length - arrayIndex < mCount)
                throw new ArgumentException("Destination array is too small.");
            for (int page = 0, done = 0; done < mCount; page++)
            {
                int n = Math.Min(PageSize, mCount - done);
                Array.Copy(mPages[page], 0, array, arrayIndex + done, n);
                done += n;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < mCount; i++)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void CheckIndex(int index)
        {
            if ((uint)index >= (uint)mCount)
                throw new ArgumentOutOfRangeException(nameof(index));
        }

        /// <summary>Sets the count, adding pages as needed and dropping pages no longer used.</summary>
        private void Resize(int count)
        {
            int pagesNeeded = (count + PageMask) >> PageBits;
            while (mPages.Count < pagesNeeded)
                mPages.Add(new T[PageSize]);
            if (mPages.Count > pagesNeeded)
                mPages.RemoveRange(pagesNeeded, mPages.Count - pagesNeeded);
            mCount = count;
        }
    }
}
