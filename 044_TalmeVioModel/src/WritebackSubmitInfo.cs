/*
 * A plain holder for the date of a writeback submission and the number of writes in it.
 */
using System;

namespace TalmeVio.Model
{
	public class WritebackSubmitInfo
	{
		public DateTimeOffset Date { get; set; }
		public int WriteCount { get; set; }
	}
}
