/*
 * Adapts the ADOMD accessor to SAP BW. It fills defaults missing from level and member-property
 * rows, fixes hierarchy ordinals, resolves member captions by exact search, and reshapes schema
 * restrictions that target level 0. ExecuteQueryReader caches the hierarchies per session key in
 * _hierCache before the query runs. CreateQueryReader hands that list to a reader that maps axis
 * hierarchy names, unbracketed unique names or captions back to unique names. Because
 * CreateQueryReader indexes the cache directly, the entry for the session must be filled first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml;

using Microsoft.AnalysisServices.AdomdClient;

using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Xmla;
using TalmeVio.Data.ReportDefinition;

using static TalmeVio.Data.Access.Schemas;

namespace TalmeVio.Data.XmlaDataAccessors
{
	public class SapBWDataAccessor : AdomdDataAccessor
	{
		private const int MaxMemberRequestCount = 1000000;

		/// <summary>
		/// Hierarchies, Levels and MemberProperties rows are patched first, and then the base pass
		/// runs for every schema.
		/// </summary>
		protected override void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset)
		{
			if (Schema == Hierarchies)
			{
				this.FixHierarchyOrdinals(Conn, Rowset);
			}
			else if (Schema == Levels)
			{
				FixMetadataList(Conn, Rowset, FixLevelMetadata);
			}
			else if (Schema == MemberProperties)
			{
				FixMetadataList(Conn, Rowset, FixMemberPropertiesMetadata);
			}

			base.FixMetadata(Conn, Schema, Rowset);
		}

		/// <summary>
		/// Applies the same patches to a single row for the three schemas; this method leaves rows
		/// of other schemas as they are.
		/// </summary>
		protected override void FixMetadata(Connection Conn, Guid Schema, Dictionary<string, string> Row)
		{
			if (Schema == Hierarchies)
			{
				this.FixHierarchyOrdinals(Conn, Row);
			}
			else if (Schema == Levels)
			{
				FixLevelMetadata(Conn, Row);
			}
			else if (Schema == MemberProperties)
			{
				FixMemberPropertiesMetadata(Conn, Row);
			}
		}

		/// <summary>
		/// An existing LEVEL_ORIGIN is kept; only a missing one is set to "1".
		/// </summary>
		private void FixLevelMetadata(Connection Conn, Dictionary<string, string> row)
		{
			if (!row.ContainsKey("LEVEL_ORIGIN"))
				row["LEVEL_ORIGIN"] = 1.ToString(CultureInfo.InvariantCulture);
		}

		private void FixMemberPropertiesMetadata(Connection conn, Dictionary<string, string> Row)
		{
			//1 = MDPROP_MEMBER
			AddDefault(Row, "PROPERTY_TYPE", 1.ToString(CultureInfo.InvariantCulture));
			// true.ToString() yields "True".
			AddDefault(Row, "PROPERTY_IS_VISIBLE", true.ToString());
		}

		/// <summary>
		/// Checks the cache first, then returns input that is already a unique name, then searches
		/// MEMBER_CAPTION for an exact, case-insensitive match. Only a single hit is cached and
		/// returned; zero or several hits fall through to base.
		/// </summary>
		public override string GetMemberUniqueNameFromCaptionOrKey(Connection Conn, string Hierarchy, string CaptionOrKey)
		{
			string result;
			if (TryGetMemberUniqueNameFromCaptionOrKeyFromCache(Conn, Hierarchy, CaptionOrKey, out result, out bool cachedErrorResult))
				return result;

			if (IsMemberUniqueName(CaptionOrKey))
				return CaptionOrKey;

			string[] propNames = { "MEMBER_CAPTION" };

			var searchParam = new MemberSearchParameters(CaptionOrKey, SearchStringTypes.Exact, CaseSensitivities.Insensitive);

			foreach (var pn in propNames)
			{
				searchParam.Property = pn;
				var members = this.SearchMembers(Conn, Hierarchy, searchParam, null);

				if (members.Count == 1)
				{
					result = members[0]["MEMBER_UNIQUE_NAME"];

					TryCacheMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey, result);

					return result;
				}
			}

			return base.GetMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey);
		}

		public SapBWDataAccessor(CultureInfo currentCulture, IXmlaProviderFactory factory)
			: base(currentCulture, factory)
		{
			_hierCache = new Dictionary<string, List<Dictionary<string, string>>>();
		}

		/// <summary>
		/// Any failure while reading the Variables rowset yields an empty list instead of an
		/// exception.
		/// </summary>
		public override List<Dictionary<string, string>> GetVariables(Connection Conn)
		{
			try
			{
				return GetOlapRowset(Conn, Variables, "VARIABLE_NAME", 3);
			}
			catch { return new List<Dictionary<string, string>>(); }
		}

		protected override DataSet GetSchemaDataSet(Connection conn, IXmlaConnection connection, Guid Schema, object[] Restrictions)
		{
			string schema;
			IXmlaRestrictionCollection restrictions;

			//Restrictions must support being accessed by name,
			//so we cannot copy it around and it so we must determine if
			//we need to change it ourselves
			if (!TryConvertRestrictions(Schema, Restrictions, out schema, out restrictions))
			{
				return base.GetSchemaDataSet(conn, connection, Schema, Restrictions);
			}

			// When TryConvertRestrictions supplies a schema name and restriction collection, they
			// go straight to the connection and bypass base.
			return connection.GetSchemaDataSet(schema, restrictions);
		}

		/// <summary>
		/// Index 6 holds the level number, 5 the level unique name and 4 the hierarchy unique name.
		/// A level number of 0 is cleared in a copy. Otherwise the level named at index 5 is looked
		/// up, and if its number is 0, the copy restricts by that level's hierarchy and clears the
		/// level. For example, length 7 with [6]=2 skips the first branch and checks the level at
		/// [5]. The input array is only copied, never changed.
		/// </summary>
		private bool IsAllLevel(Connection conn, object[] restrictions, out object[] newRestrictions)
		{
			int levelNumber;

			//if we are restricted by Level Number
			if ((restrictions.Length > 6) && (restrictions[6] != null) && ((int)restrictions[6] == 0))
			{
				newRestrictions = new object[restrictions.Length];
				Array.Copy(restrictions, newRestrictions, restrictions.Length);
				newRestrictions[6] = null; //Level number
				return true;
			}
			else if (restrictions.Length > 5)
			{
				var levelProps = GetLevelProps(conn, ((string)restrictions[5]));
				levelNumber = (int.Parse(levelProps[Properties.Level.Number.ToString()]));
				if (levelNumber == 0)
				{
					newRestrictions = new object[restrictions.Length];
					Array.Copy(restrictions, newRestrictions, restrictions.Length);
					newRestrictions[4] = levelProps[Properties.Hierarchy.UniqueName.ToString()]; //Hierarchy unique name
					newRestrictions[5] = null; //Level unique name
					return true;
				}
			}

			newRestrictions = null;
			return false;
		}

		/// <summary>
		/// Resolves a level unique name. When a level number is given, it searches the levels of
		/// hierarchy [4] and returns null if none has that number. Otherwise it takes [5], and
		/// arrays of five or fewer entries give null.
		/// </summary>
		private string GetLevel(Connection conn, object[] restrictions)
		{
			//if we are restricted by Level Number
			if ((restrictions.Length > 6) && (restrictions[6] != null))
			{
				string hier = restrictions[4] as string;
				int lnum = (int)restrictions[6];

				var lewl = GetHierLevels(conn, hier)
						.Where(l => int.Parse(l[Properties.Level.Number.ToString()]) == lnum)
						.FirstOrDefault();

				if (lewl != null)
					return lewl[Properties.Level.UniqueName.ToString()];
				else
					return null;
			}
			else if (restrictions.Length > 5)
			{
				return (string)restrictions[5];
			}

			return null;
		}

		/// <summary>
		/// Keyed by connection session key; each entry is filled once and only read afterwards.
		/// </summary>
		private Dictionary<string, List<Dictionary<string, string>>> _hierCache;
		protected override void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, MdxCommandPropertyCollection commandProperties = null)
		{
			var connSessKey = GetConnectionSessionKey(Conn);
			// Hierarchies are fetched once per session, and later queries reuse the list.
			if (!_hierCache.ContainsKey(connSessKey))
			{
				_hierCache[connSessKey] = GetHierarchies(Conn);
			}

			base.ExecuteQueryReader(Conn, Mdx, Handler, commandProperties);
		}

		/// <summary>
		/// SAP BW returns captions for Hierarchies randomly
		/// This is a huge problem so we need this class to replace the caption with the unique name where required
		/// </summary>
		class HierarchyCaptionConvertingQueryReader : QueryReader
		{
			/// <summary>
			/// Set by CreateQueryReader from _hierCache.
			/// </summary>
			public List<Dictionary<string, string>> Hierarchies { get; set; }

			public HierarchyCaptionConvertingQueryReader(CultureInfo currentCulture, XmlReader reader, Connection conn, TalmeVio.Data.Alias.IConnectionAliasCollection aliases)
				: base(currentCulture, reader, conn, aliases)
			{
			}

			/// <summary>
			/// The first hierarchy that matches by Name, by UniqueName equal to the bracketed
			/// value, or by Caption wins, so "Region" matches the unique name "[Region]"; an
			/// unmatched value passes through unchanged.
			/// </summary>
			protected override void OnAxesInfo(int axis, string un, List<string> props)
			{
				var hier = Hierarchies
						.FirstOrDefault(h =>
							(h[Properties.Hierarchy.Name.ToString()] == un)
							|| (h[Properties.Hierarchy.UniqueName.ToString()] == "[" + un + "]")
							|| (h[Properties.Hierarchy.Caption.ToString()] == un)
							)
						;

				if (hier != null)
				{
					un = hier[Properties.Hierarchy.UniqueName.ToString()];
				}

				base.OnAxesInfo(axis, un, props);
			}
		}

		protected override QueryReader CreateQueryReader(Connection Conn, XmlReader reader)
		{
			var rd = new HierarchyCaptionConvertingQueryReader(CurrentCulture, reader, Conn, Aliases);
			var sesskey = GetConnectionSessionKey(Conn);
			// The Dictionary indexer throws KeyNotFoundException if ExecuteQueryReader has not yet
			// cached this session's hierarchies.
			rd.Hierarchies = _hierCache[sesskey];
			return rd;
		}
	}
}
