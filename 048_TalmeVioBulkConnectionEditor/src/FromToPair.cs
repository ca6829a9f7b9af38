/*
 * Pairs a value to find with the value replacing it.
 */
namespace TalmeVio.BulkConnectionEditor
{
	public class FromToPair<T>
	{
		public T From = default!;
		public T To = default!;
	}
}
