/*
 * Declares, as an abstract class, a list of titles that can be reached by index or by name.
 * Enumeration is built only on Count and the integer indexer, so subclasses need not supply their
 * own.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TalmeVio.Model.Charting
{
	public abstract class TitleCollection : IEnumerable<Title>, IEquatable<TitleCollection>
	{
		public abstract Title Add(string Name);

		public abstract void Add(Title title);

		public abstract int Count { get; }

		public abstract Title this[int index] { get; }

		public abstract Title this[string name] { get; }

		public abstract void Clear();

		public abstract bool Equals(TitleCollection o);

		public IEnumerator<Title> GetEnumerator()
		{
			for (int i = 0; i < this.Count; i++)
				yield return this[i];
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

	}
}
