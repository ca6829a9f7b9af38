namespace TalmeVio.Model.SpreadsheetFunctions
{	
// ReSharper disable InconsistentNaming
	public static class XL3SpyType
	{
		/// <summary>
		/// String values identifying the writeback kind; compare as plain strings, so renaming
		/// changes what stored values match.
		/// </summary>
		public const string XL3SpyGridWriteback = "gridwriteback";
		public const string XL3SpyFreestyleWriteback = "freestylewriteback";
	}
// ReSharper restore InconsistentNaming
}
