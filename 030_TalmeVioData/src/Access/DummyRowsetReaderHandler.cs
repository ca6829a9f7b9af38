namespace TalmeVio.Data.Access
{
	/// <summary></summary>
	public class DummyRowsetReaderHandler : RowsetReaderHandler
	{
		/// <summary></summary>
		public override bool ReadHeaders { get { return true; } }
		/// <summary></summary>
		public override bool ReadData { get { return true; } }
	}
}
