/*
 * Gives each schema rowset and each of the accessors' own metadata caches a fixed Guid. Accessor
 * code passes these as the Schema argument, as in AccessorBase's cache calls, where the schema
 * picks the cache policy and goes into every lookup along with the connection and unique name. The
 * fields are static readonly, so each value is set once when the class initializes. The nested
 * enum holds the column-usage values of the Columns rowset.
 */
using System;

namespace TalmeVio.Data.Access
{
    /// <summary>
    /// Schema rowset identifiers. The OLE DB for OLAP and XMLA rowsets use their published GUIDs;
    /// the rest name the accessor's own metadata caches.
    /// </summary>
    public static class Schemas
    {
        /// <summary>
        /// Keep these values exactly as written; a changed digit makes the field name a different
        /// rowset, or none at all.
        /// </summary>
        public static readonly Guid Catalogs = new Guid("C8B52211-5CF3-11CE-ADE5-00AA0044773D");
        public static readonly Guid Tables = new Guid("C8B52229-5CF3-11CE-ADE5-00AA0044773D");
        public static readonly Guid Columns = new Guid("C8B52214-5CF3-11CE-ADE5-00AA0044773D");
        /// <summary>
        /// Cubes through Members differ only in the last two hex digits of the first group (D8 to
        /// DE), so a one-character slip turns one rowset's Guid into another's.
        /// </summary>
        public static readonly Guid Cubes = new Guid("C8B522D8-5CF3-11CE-ADE5-00AA0044773D");
        public static readonly Guid Dimensions = new Guid("C8B522D9-5CF3-11CE-ADE5-00AA0044773D");
        public static readonly Guid Hierarchies = new Guid("C8B522DA-5CF3-11CE-ADE5-00AA0044773D");
        public static readonly Guid Levels = new Guid("C8B522DB-5CF3-11CE-ADE5-00AA0044773D");
        public static readonly Guid Measures = new Guid("C8B522DC-5CF3-11CE-ADE5-00AA0044773D");
        public static readonly Guid MemberProperties = new Guid("C8B522DD-5CF3-11CE-ADE5-00AA0044773D");
        public static readonly Guid Members = new Guid("C8B522DE-5CF3-11CE-ADE5-00AA0044773D");
        public static readonly Guid Functions = new Guid("A07CCD07-8148-11D0-87BB-00C04FC33942");
        public static readonly Guid Actions = new Guid("A07CCD08-8148-11D0-87BB-00C04FC33942");
        public static readonly Guid Sets = new Guid("A07CCD0B-8148-11D0-87BB-00C04FC33942");
        public static readonly Guid MeasureGroupDimensions = new Guid("A07CCD33-8148-11D0-87BB-00C04FC33942");
        public static readonly Guid Kpis = new Guid("2AE44109-ED3D-4842-B16F-B694D1CB0E3F");
        public static readonly Guid MeasureGroups = new Guid("E1625EBF-FA96-42FD-BEA6-DB90ADAFD96B");
        public static readonly Guid DataSources = new Guid("06C03D41-F66D-49F3-B1B8-987F7AF4CF18");
        public static readonly Guid DiscoverProperties = new Guid("4B40ADFB-8B09-4758-97BB-636E8AE97BCF");
        public static readonly Guid Keywords = new Guid("1426C443-4CDD-4A40-8F45-572FAB9BBAA1");
        public static readonly Guid XmlMetadata = new Guid("3444B255-171E-4CB9-AD98-19E57888A75F");

        // The accessors' own caches (no server rowset behind them).
        public static readonly Guid Variables = new Guid("6E3C8A51-2B7D-4F0A-9C21-5D84E0B3A701");
        public static readonly Guid Csdl = new Guid("6E3C8A51-2B7D-4F0A-9C21-5D84E0B3A702");
        public static readonly Guid Alias = new Guid("6E3C8A51-2B7D-4F0A-9C21-5D84E0B3A703");
        public static readonly Guid Server = new Guid("6E3C8A51-2B7D-4F0A-9C21-5D84E0B3A704");
        public static readonly Guid LevelsPerUserInfo = new Guid("6E3C8A51-2B7D-4F0A-9C21-5D84E0B3A705");
        public static readonly Guid UserInfo = new Guid("6E3C8A51-2B7D-4F0A-9C21-5D84E0B3A706");
        public static readonly Guid Dictionaries = new Guid("6E3C8A51-2B7D-4F0A-9C21-5D84E0B3A707");
        public static readonly Guid Segments = new Guid("6E3C8A51-2B7D-4F0A-9C21-5D84E0B3A708");
        public static readonly Guid Views = new Guid("6E3C8A51-2B7D-4F0A-9C21-5D84E0B3A709");
        public static readonly Guid CubeViews = new Guid("6E3C8A51-2B7D-4F0A-9C21-5D84E0B3A70A");
        public static readonly Guid MembersByCaptionOrKey = new Guid("6E3C8A51-2B7D-4F0A-9C21-5D84E0B3A70B");
        public static readonly Guid MemberByProperty = new Guid("6E3C8A51-2B7D-4F0A-9C21-5D84E0B3A70C");
        /// <summary>
        /// The own-cache values run from ...A701 to ...A70D; a new cache should take an unused
        /// value, since a repeated Guid would make two caches indistinguishable in every call that
        /// takes a Schema.
        /// </summary>
        public static readonly Guid Tenants = new Guid("6E3C8A51-2B7D-4F0A-9C21-5D84E0B3A70D");

        /// <summary>
        /// Values of the XL3_COLUMN_USAGE column of the Columns rowset (as TableColumnTypes).
        /// </summary>
        public enum Columns_COLUMN_USAGE
        {
            /// <summary>
            /// Numbered explicitly so the members do not depend on declaration order; no member has
            /// 0, so a default-initialized value is neither KEY nor BODY.
            /// </summary>
            KEY = 1,
            BODY = 2,
        }
    }
}
