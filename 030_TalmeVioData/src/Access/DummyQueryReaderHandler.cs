/*
 * A QueryReaderHandler that only answers the four read flags with values given at construction.
 * The parameterless constructor reads everything, and the single-bool constructor applies one
 * value to all four flags.
 */
namespace TalmeVio.Data.Access
{
	/// <summary></summary>
	public class DummyQueryReaderHandler : QueryReaderHandler
	{
		private bool _readAxesInfo, _readAxes, _readAxesFilters, _readCellData;

		/// <summary></summary>
		public DummyQueryReaderHandler() : this(true)
		{
		}
		/// <summary></summary>
		public DummyQueryReaderHandler(bool read)
			: this(read, read, read, read)
		{
		}
		/// <summary></summary>
		public DummyQueryReaderHandler(bool readAxesInfo, bool readAxes, bool readAxesFilters, bool readCellData)
		{
			_readAxesInfo = readAxesInfo;
			_readAxes = readAxes;
			_readAxesFilters = readAxesFilters;
			_readCellData = readCellData;
		}

		/// <summary></summary>
		public override bool ReadAxesInfo { get { return _readAxesInfo; } }
		/// <summary></summary>
		public override bool ReadAxes { get { return _readAxes; } }
		/// <summary></summary>
		public override bool ReadAxesFilters { get { return _readAxesFilters; } }
		/// <summary></summary>
		public override bool ReadCellData { get { return _readCellData; } }
	}

}
