using System;
using CLRTools.Collections;

namespace App.Analysis
{
	/// <summary>
	/// Provides memory blocks for different data types
	/// </summary>
	internal static class MemoryBlocks
	{
		/// <summary>
		/// All public methods must call this first to
		/// determine if memory has been allocated or if
		/// any allocated memory has been released due to
		/// low memory conditions
		/// </summary>
		public static void Allocate()
		{
			if (floatBlock != null)
				return;

			try
			{
				try
				{
					floatBlock = ArrayBlockFactory<float>.Create();
					byteBlock = ArrayBlockFactory<byte>.Create();
					uintBlockA = ArrayBlockFactory<uint>.Create();
					uintBlockB = ArrayBlockFactory<uint>.Create();
				}
				catch (OverflowException e)
				{
					throw new InsufficientMemoryException(KryptonRes.Properties.Resources.CantPreallocateMemory, e);
				}
				catch (OutOfMemoryException e)
				{
					throw new InsufficientMemoryException(KryptonRes.Properties.Resources.CantPreallocateMemory, e);
				}
			}
			catch (InsufficientMemoryException e)
			{
				floatBlock = null;
				byteBlock = null;
				uintBlockB = null;
				uintBlockA = null;
				throw e;
			}
		}

		private static IArrayBlock<float> floatBlock;

		/// <summary>
		/// Gets a pointer to a memory block for
		/// storing floating point values
		/// </summary>
		public static IArrayBlock<float> FloatBlock => floatBlock;

		private static IArrayBlock<byte> byteBlock;

		/// <summary>
		/// Gets a pointer to a memory block for
		/// storing byte values
		/// </summary>
		public static IArrayBlock<byte> ByteBlock => byteBlock;

		private static IArrayBlock<uint> uintBlockA;

		/// <summary>
		/// Gets a pointer to a memory block for
		/// storing uint values
		/// </summary>
		public static IArrayBlock<uint> UIntBlockA => uintBlockA;

		private static IArrayBlock<uint> uintBlockB;

		/// <summary>
		/// Gets a pointer to a memory block for
		/// procedural refinement passes (Queue model)
		/// </summary>
		public static IArrayBlock<uint> UIntBlockB => uintBlockB;
	}
}
