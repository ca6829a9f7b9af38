using System;
using System.Collections.Generic;

using TalmeVio.Data.Access;

namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Adjusts the metadata rowsets of a back-end after they are read (connection property
	/// XL3_METADATA_ADAPTER, see Properties.MetadataAdapters).
	/// </summary>
	internal abstract class MetadataAdapter
	{
		protected readonly DataAccessorBase _de;
		protected readonly Connection _conn;

		protected MetadataAdapter(DataAccessorBase de, Connection conn)
		{
			_de = de;
			_conn = conn;
		}

		internal void Update(Guid schema, List<Dictionary<string, string>> rowset)
		{
			foreach (var row in rowset)
				Update(schema, row);
		}

		internal abstract void Update(Guid schema, Dictionary<string, string> row);
	}

	/// <summary>
	/// Lordanor models name their columns by convention (Region_Key, Region_Name, with the
	/// caption in Region_Caption, see LordanorNamingConventionTranslator): hierarchy and level
	/// captions are shown without those suffixes.
	/// </summary>
	internal class LordanorMetadataAdapter : MetadataAdapter
	{
		private static readonly string[] _suffixes = { "_Key", "_Name", "_Caption" };

		internal LordanorMetadataAdapter(DataAccessorBase de, Connection conn) : base(de, conn)
		{
		}

		internal override void Update(Guid schema, Dictionary<string, string> row)
		{
			string captionColumn = schema == Schemas.Hierarchies ? "HIERARCHY_CAPTION" : schema == Schemas.Levels ? "LEVEL_CAPTION" : null;
			if (captionColumn == null || !row.TryGetValue(captionColumn, out string caption) || caption == null)
				return;
			foreach (var suffix in _suffixes)
			{
				if (caption.Length > suffix.Length && caption.EndsWith(suffix, StringComparison.Ordinal))
				{
					row[captionColumn] = caption.Substring(0, caption.Length - suffix.Length);
					break;
				}
			}
		}
	}
}
