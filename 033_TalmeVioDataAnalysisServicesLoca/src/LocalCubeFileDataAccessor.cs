using System;
using System.Collections.Generic;
using System.Globalization;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.AnalysisServices.LocalCubes
{
	/// <summary>
	/// Accessor for the ADOMD Server OLEDB local cube file data provider.
	/// </summary>
	public class LocalCubeFileDataAccessor : AdomdDataAccessor
	{
		public LocalCubeFileDataAccessor(CultureInfo currentCulture) : base(currentCulture) { }

		#region Metadata Fixups

		//Missing Column Fixups
		protected override void FixCubeMetadata(Connection Conn, Dictionary<string, string> Row)
		{
			//Missing CUBE_CAPTION properties -- the BI Wizard will report the error: COM Exception - An expression was expected before ')'
			if (!Row.ContainsKey("CUBE_CAPTION"))
			{
				// Caption falls back to the cube name so code reading CUBE_CAPTION always finds a
				// value.
				Row["CUBE_CAPTION"] = Row["CUBE_NAME"];
			}
			if (!Row.ContainsKey("BASE_CUBE_NAME"))
			{
				// The key is added with a null value so lookups find the column instead of
				// throwing.
				Row["BASE_CUBE_NAME"] = null;
			}
			base.FixCubeMetadata(Conn, Row);
		}

		protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
		{
			try
			{
				return base.RetrieveOlapRowsetImpl(Conn, Schema, Restrictions);
			}
			catch (Exception ex)
			{
				// Member properties are optional for local cube files, so a failure gives an empty
				// rowset; every other schema still throws.
				if (Schema == Schemas.MemberProperties)
				{
					_logger.Warning(ex, "Ignoring exception while retrieving MemberProperties for local cube file.");
					return new List<Dictionary<string, string>>();
				}

				throw;
			}
		}

		#endregion
	}
}
