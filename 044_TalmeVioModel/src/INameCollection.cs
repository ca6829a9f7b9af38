/*
 * Enumerable names, looked up by index, by name, or by name under a chosen string comparison.
 */
using System;
using System.Collections.Generic;

namespace TalmeVio.Model
{
	public interface INameCollection : System.Collections.Generic.IEnumerable<IName>
	{
		/// <summary>
		/// Formula is read as A1 unless RefStyle says otherwise.
		/// </summary>
		IName Add(string Name, string Formula, ReferenceStyles RefStyle = ReferenceStyles.A1);
		int Count { get; }
		IName this[Int32 Index] { get; }
		IName this[string Name] { get; }
		IName this[String Name, StringComparison comparer] { get; }
	}
}
