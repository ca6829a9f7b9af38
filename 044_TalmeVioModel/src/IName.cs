/*
 * A named reference with A1 and R1C1 forms, a resolved range, a value, visibility and deletion.
 */
using System;

namespace TalmeVio.Model
{
	public interface IName
	{
		string Name { get; }

		String RefersTo { get; set; }

		String RefersToR1C1 { get; set; }

		Range RefersToRange { get; }

		string Value { get; }

		void Delete();

		bool Visible { get; set; }
	}
}
