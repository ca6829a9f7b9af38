/*
 * Extends the ODBO accessor so that report and MDX queries on one instance run one at a time under
 * a lock. Each query is wrapped by Before and After calls on the BrateVia accessor, with the After
 * call placed in finally. It also fills a missing HIERARCHY_ORDINAL column in hierarchy metadata,
 * taking the ordinals from the connection's full hierarchy list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using BrateVia;

namespace TalmeVio.Data.AnalysisServices.LocalCubes
{
	public class OdboDataAccessor : OdboDataAccessorBase
	{
		public OdboDataAccessor(CultureInfo currentCulture) : base(currentCulture) { }

		/// <summary>
		/// Set while FixHierarchiesRowset runs, so a nested call, such as one reached through
		/// GetHierarchies, returns at once instead of recursing.
		/// </summary>
		private bool _fixingRowsets = false;

		private object _queryLock = new object();

		protected override DataAccessor CreateAccessor()
		{
			// Builds the BrateVia subclass, which the casts in both ExecuteQueryReader overrides
			// depend on.
			return new BrateVia.OdboDataAccessor(_ident, m_Sessions, () => CreateMetadataDictionary(), Aliases, ReRegisterMdxObjects);
		}

		public override void ExecuteQueryReader(Report Report, QueryReaderHandler Handler)
		{
			lock (_queryLock)
			{
				((BrateVia.OdboDataAccessor)Accessor).BeforeExecuteReport(Report);

				try
				{
					base.ExecuteQueryReader(Report, Handler);
				}
				finally
				{
					((BrateVia.OdboDataAccessor)Accessor).AfterExecuteReport();
				}
			}
		}
		protected override void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, MdxCommandPropertyCollection? commandProperties = null)
		{
			lock (_queryLock)
			{
				((BrateVia.OdboDataAccessor)Accessor).BeforeExecuteQueryReader(GetHierarchies(Conn));

				try
				{
					base.ExecuteQueryReader(Conn, Mdx, Handler, null);
				}
				finally
				{
					((BrateVia.OdboDataAccessor)Accessor).AfterExecuteQueryReader();
				}
			}
		}

		#region Metadata Fixups

		protected override void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset)
		{
			if (Schema == Schemas.Hierarchies)
			{
				FixHierarchiesRowset(Conn, Rowset);
			}

			base.FixMetadata(Conn, Schema, Rowset);
		}

		protected override void FixHierarchyMetadata(Connection Conn, Dictionary<string, string> Row)
		{
			FixHierarchiesRowset(Conn, new[] { Row });
			base.FixHierarchyMetadata(Conn, Row);
		}

		/// <summary>
		/// SSAS needs the HIERARCHY_ORDINAL column.  The BI Wizard's MDX_Cache_Pump initially does a select * on the hierarchies rowset.
		/// </summary>
		private void FixHierarchiesRowset(Connection Conn, IList<Dictionary<string, string>> rowset)
		{
			if (_fixingRowsets) return;

			try
			{
				_fixingRowsets = true;

				// Only the first row is checked, and an empty rowset or one that already has
				// ordinals is left unchanged.
				if (rowset.Count == 0 || rowset[0].ContainsKey("HIERARCHY_ORDINAL"))
				{
					return;
				}

				var referenceRowset = GetHierarchies(Conn);

				if (referenceRowset.Count == 0)
				{
					return;
				}

				if (!referenceRowset[0].ContainsKey("HIERARCHY_ORDINAL"))
				{
					// Reference rows without ordinals are numbered by position, so the third
					// hierarchy gets "2". The numbers are written into the reference rows
					// themselves.
					for (int i = 0; i < referenceRowset.Count; i++)
						referenceRowset[i]["HIERARCHY_ORDINAL"] = i.ToString();
				}

				foreach (Dictionary<string, string> Row in rowset)
				{
					string un = Row["HIERARCHY_UNIQUE_NAME"];
					// First throws InvalidOperationException when a row's unique name has no match
					// in the reference list.
					Row["HIERARCHY_ORDINAL"] = referenceRowset.First(h => h["HIERARCHY_UNIQUE_NAME"] == un)["HIERARCHY_ORDINAL"];
				}
			}
			finally
			{
				_fixingRowsets = false;
			}
		}

		#endregion
	}
}
