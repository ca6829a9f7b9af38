/*
 * Adds defaults for columns the provider omits: LEVEL_ORIGIN on level rows, and false drillthrough
 * and write flags on cube rows. The ODBO accessor's own fixups run afterwards. Existing values are
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.AnalysisServices.LocalCubes
{
	public class OlationDataAccessor : OdboDataAccessor
	{
		public OlationDataAccessor(CultureInfo currentCulture) : base(currentCulture) { }

		#region Metadata Fixups

		protected override void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset)
		{
			if (Schema == Schemas.Levels)
			{
				FixMetadataList(Conn, Rowset, FixLevelMetadata);
			}

			base.FixMetadata(Conn, Schema, Rowset);
		}

		protected override void FixMetadata(Connection Conn, Guid Schema, Dictionary<string, string> Row)
		{
			if (Schema == Schemas.Levels)
			{
				FixLevelMetadata(Conn, Row);
			}

			base.FixMetadata(Conn, Schema, Row);
		}

		protected override void FixCubeMetadata(Connection Conn, Dictionary<string, string> Row)
		{
			if (!Row.ContainsKey("IS_DRILLTHROUGH_ENABLED"))
			{
				Row["IS_DRILLTHROUGH_ENABLED"] = AccessorBase.BoolToSchemaString(false);
			}

			if (!Row.ContainsKey("IS_WRITE_ENABLED"))
			{
				Row["IS_WRITE_ENABLED"] = AccessorBase.BoolToSchemaString(false);
			}

			base.FixCubeMetadata(Conn, Row);
		}

		private void FixLevelMetadata(Connection Conn, Dictionary<string, string> Row)
		{
			if (!Row.ContainsKey("LEVEL_ORIGIN"))
			{
				// Missing LEVEL_ORIGIN is stored as the text "1".
				Row["LEVEL_ORIGIN"] = ((int)1).ToString();
			}
		}

		#endregion
	}
}
