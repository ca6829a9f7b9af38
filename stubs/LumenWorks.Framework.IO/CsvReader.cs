// Stand-in for LumenWorks.Framework.IO.Csv.CsvReader: reads delimited text record by record through CsvHelper.
using System;
using System.Globalization;
using System.IO;
using CsvHelper.Configuration;

namespace LumenWorks.Framework.IO.Csv
{
	public class CsvReader : IDisposable
	{
		readonly CsvHelper.CsvReader _reader;
		readonly bool _hasHeaders;
		string[] _headers;

		public CsvReader(TextReader reader, bool hasHeaders, char delimiter)
		{
			_hasHeaders = hasHeaders;
			_reader = new CsvHelper.CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
			{
				HasHeaderRecord = hasHeaders,
				Delimiter = delimiter.ToString(),
				BadDataFound = null,
				MissingFieldFound = null,
			});
		}

		public CsvReader(TextReader reader, bool hasHeaders) : this(reader, hasHeaders, ',') { }

		/// <summary>Moves to the next record; false at the end of the data. The header row, if any, is read first.</summary>
		public bool ReadNextRecord()
		{
			GetFieldHeaders();
			return _reader.Read();
		}

		/// <summary>The names in the header row (read on first use); empty when the data has no headers.</summary>
		public string[] GetFieldHeaders()
		{
			if (_headers == null)
			{
				_headers = new string[0];
				if (_hasHeaders && _reader.Read() && _reader.ReadHeader())
					_headers = _reader.HeaderRecord;
			}
			return _headers;
		}

		public int FieldCount { get { return _headers != null && _headers.Length > 0 ? _headers.Length : _reader.Parser.Count; } }

		public string this[int field] { get { return _reader.GetField(field); } }

		public string this[string field] { get { return _reader.GetField(field); } }

		public void Dispose() { _reader.Dispose(); }
	}
}
