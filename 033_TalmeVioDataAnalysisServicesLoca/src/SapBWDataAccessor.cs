/*
 * Adapts the OLE DB for OLAP accessor to the MDrmSap provider. Hierarchy, level and
 * member-property metadata rows get missing columns filled in. Captions are resolved by a
 * case-insensitive contains search that must match exactly one member. The connection string gains
 * fixed provider settings plus client and language extended properties.
 */
using Db = System.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using OleDb = System.Data.OleDb;

using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using BrateVia;

namespace TalmeVio.Data.AnalysisServices.LocalCubes
{
	public class SapBWDataAccessor : OdboDataAccessor
	{
        /// <summary>
        /// The rowset overload runs the base fixes after its own; the single-row overload below
        /// does not call the base.
        /// </summary>
        protected override void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset)
        {
            if (Schema == Schemas.Hierarchies)
            {
                this.FixHierarchyOrdinals(Conn, Rowset);
            }
            else if (Schema == Schemas.Levels)
            {
                FixMetadataList(Conn, Rowset, FixLevelMetadata);
            }
            else if (Schema == Schemas.MemberProperties)
            {
                FixMetadataList(Conn, Rowset, FixMemberPropertiesMetadata);
            }
            base.FixMetadata(Conn, Schema, Rowset);
        }
        protected override void FixMetadata(Connection Conn, Guid Schema, Dictionary<string, string> Row)
        {
            if (Schema == Schemas.Hierarchies)
            {
                this.FixHierarchyOrdinals(Conn, Row);
            }
            else if (Schema == Schemas.Levels)
            {
                FixLevelMetadata(Conn, Row);
            }
            else if (Schema == Schemas.MemberProperties)
            {
                FixMemberPropertiesMetadata(Conn, Row);
            }
        }

        private void FixLevelMetadata(Connection Conn, Dictionary<string, string> row)
        {
            // A row without LEVEL_ORIGIN is marked explicit, written as the enum's integer in
            // invariant culture; an existing value is kept.
            if (!row.ContainsKey("LEVEL_ORIGIN"))
                row["LEVEL_ORIGIN"] = ((int)ODBOLevelOriginEnum.Explicit).ToString(CultureInfo.InvariantCulture);
        }

        private void FixMemberPropertiesMetadata(Connection conn, Dictionary<string, string> Row)
        {
            this.AddDefault(Row, "PROPERTY_TYPE", ((int)ODBOPropertyType.MDPROP_MEMBER).ToString(CultureInfo.InvariantCulture));
            this.AddDefault(Row, "PROPERTY_IS_VISIBLE", bool.TrueString);
        }

        /// <summary>
        /// A cached hit returns at once, but a cached miss (found with a null name) falls through
        /// to a new search here.
        /// </summary>
        public override string GetMemberUniqueNameFromCaptionOrKey(Connection Conn, string Hierarchy, string CaptionOrKey)
		{
			//if there is no "[" and such like then it is not likely to be a unique name
            if (TryGetMemberUniqueNameFromCaptionOrKeyFromCache(Conn, Hierarchy, CaptionOrKey, out var uniqueName, out bool found))
                return uniqueName;

            if (IsMemberUniqueName(CaptionOrKey))
				return CaptionOrKey;

			string[] idColumns = { "MEMBER_CAPTION" };

			// A contains search can match several members. Only a single match is accepted and
			// cached; otherwise the base resolution decides. Searching "North" that hits "North"
			// and "Northeast" returns two rows and falls back.
			var parameters = new MemberSearchParameters(CaptionOrKey, SearchStringTypes.Contains, CaseSensitivities.Insensitive);
			foreach (string idColumn in idColumns)
			{
				parameters.Property = idColumn;

				List<Dictionary<string, string>> members = this.SearchMembers(Conn, Hierarchy, parameters, null);

				if (members.Count == 1)
				{
					uniqueName = members[0]["MEMBER_UNIQUE_NAME"];

                    TryCacheMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey, uniqueName);
					return uniqueName;
				}
			}

			return base.GetMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey);
		}

        public SapBWDataAccessor(CultureInfo currentCulture) : base(currentCulture) { }

        protected override BrateVia.DataAccessor CreateAccessor()
        {
            // The inner accessor is given this instance's identity, sessions, metadata factory,
            // aliases and re-registration callback.
            return new BrateVia.OdboDataAccessor(this._ident, this.m_Sessions, this.CreateMetadataDictionary, this.Aliases, ReRegisterMdxObjects);
        }

        protected override void AddStandardConnectionProperties(Connection Conn, StringBuilder sb)
        {
            base.AddStandardConnectionProperties(Conn, sb);

            TryAddPropToConnectionString(Conn, sb, "Provider", "MDrmSap");
            TryAddPropToConnectionString(Conn, sb, "Location", "");
            TryAddPropToConnectionString(Conn, sb, "Integrated Security", "");
            TryAddPropToConnectionString(Conn, sb, "Persist Security Info", "True");
            TryAddPropToConnectionString(Conn, sb, "Impersonation Level", "Anonymous");
            TryAddPropToConnectionString(Conn, sb, "Mode", "Read");
            TryAddPropToConnectionString(Conn, sb, "Protection Level", "None");
            // Catalog is removed so that the database is passed only as Initial Catalog.
            RemoveProperty(sb, "Catalog");
            TryAddPropToConnectionString(Conn, sb, "Initial Catalog", Conn.Database.Value);

            // Extended Properties holds semicolon-terminated pairs: SFC_CLIENT only when
            // XL3_CLIENT is set, and always SFC_LANGUAGE from the current culture's upper-cased
            // two-letter code. Client 100 under a German culture gives
            // SFC_CLIENT=100;SFC_LANGUAGE=DE;.
            var extendedProps = "";
            if (Conn.Properties.TryGetValue("XL3_CLIENT", out var client))
            {
                extendedProps = $"{extendedProps}SFC_CLIENT={client};";
            }
            extendedProps = $"{extendedProps}SFC_LANGUAGE={this.CurrentCulture.TwoLetterISOLanguageName.ToUpper()};";
            TryAddPropToConnectionString(Conn, sb, "Extended Properties", extendedProps);
        }
    }
}
