// Stand-in for the CLRTools library (not available): lends a list's items to a shared array for native calls.
using System;
using System.Collections.Generic;

namespace CLRTools.Collections
{
    /// <summary>
    /// Copies <c>target[0..Count)</c> into <c>block</c> on construction and <c>block[0..Count)</c> back into
    /// <c>target</c> (through its indexer, Count unchanged) on Dispose. When the block is shorter than the list, the
    /// constructor throws a new instance of <c>exceptionType</c>. The caller holds the block's lock.
    /// </summary>
    public sealed class SwapBuffer<T> : IDisposable
    {
        private readonly T[] mBlock;
        private IList<T> mTarget;

        public SwapBuffer(T[] block, IList<T> target, Type exceptionType)
        {
            if (block == null)
                throw new ArgumentNullException(nameof(block));
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            if (block.Length < target.Count)
                throw (Exception)Activator.CreateInstance(exceptionType);

            mBlock = block;
            mTarget = target;
            target.CopyTo(block, 0);
        }

        public void Dispose()
        {
            if (mTarget == null)
                return;
            int count = mTarget.Count;
            for (int i = 0; i < count; i++)
                mTarget[i] = mBlock[i];
            mTarget = null;
        }
    }
}
