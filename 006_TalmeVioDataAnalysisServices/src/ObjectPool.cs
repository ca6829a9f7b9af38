using System;
using System.Threading;

namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Limits how many pooled objects (local cube connections) are in use at once: Get waits for
	/// a free slot and creates the object, Release frees the slot. Callers dispose the object
	/// themselves before releasing it, so objects are not handed out again.
	/// </summary>
	public class ObjectPool<T>
	{
		private readonly SemaphoreSlim _slots;

		internal ObjectPool(int size)
		{
			_slots = new SemaphoreSlim(size, size);
		}

		internal T Get(Func<T> create)
		{
			_slots.Wait();
			try
			{
				return create();
			}
			catch
			{
				_slots.Release();
				throw;
			}
		}

		internal void Release(T obj)
		{
			_slots.Release();
		}
	}
}
