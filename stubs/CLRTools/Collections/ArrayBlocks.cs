// Stand-in for the CLRTools library (not available): large shared scratch arrays, allocated once.
namespace CLRTools.Collections
{
    /// <summary>A shared scratch array; users serialise access with <c>lock (block.Lock)</c>.</summary>
    public interface IArrayBlock<T>
    {
        T[] Block { get; }

        object Lock { get; }
    }

    /// <summary>
    /// Allocates one block of 1 &lt;&lt; 24 (16,777,216) elements. Native code writes into
    /// the block without a length, so this size caps the largest mesh: at most 1 &lt;&lt; 24 grid cells and
    /// 3 * voxels &lt;= 1 &lt;&lt; 24. Allocation failure surfaces as OutOfMemoryException.
    /// </summary>
    public static class ArrayBlockFactory<T>
    {
        private const int BlockLength = 1 << 24;

        public static IArrayBlock<T> Create() => new ArrayBlock(new T[BlockLength]);

        private sealed class ArrayBlock : IArrayBlock<T>
        {
            public ArrayBlock(T[] block)
            {
                Block = block;
            }

            public T[] Block { get; }

            public object Lock { get; } = new object();
        }
    }
}
