/*
 * Builds the drillthrough RETURN clause from the report's drillthrough result-set definition.
 * WriteMdx either copies a non-empty MDX override as it is, or turns each result column into an
 * MDX expression. Dimension and level columns use one of a member's key, name or unique name, and
 * measures use a measure reference. Captions become "as" aliases when the provider supports
 * drillthrough column aliases. Otherwise they are kept in Captions, indexed like the columns.
 */
using System;
using System.Linq;
using System.Text;

using TalmeVio.Data.ReportDefinition.Drillthrough;
using System.Globalization;

namespace TalmeVio.Data.AnalysisServices.Mdx {
    public class DrillthroughReturnClause {

        /// <summary>
        /// Supplies the report definition, data engine, connection and server type used for every
        /// column lookup.
        /// </summary>
        private Query _query;

        internal DrillthroughReturnClause(Query q) {
            _query = q;
        }

        public string[] Captions { get; private set; }
        /// <summary>
        /// Builds a new string on each read, so Captions is only filled in after this or WriteMdx
        /// has run.
        /// </summary>
        public string Mdx {
            get {
                StringBuilder sbMdx = new StringBuilder();
                WriteMdx(sbMdx);
                return sbMdx.ToString();
            }
        }

        internal void WriteMdx(StringBuilder sb) {
            ResultsetDefinition resultset = _query.Report.Drillthrough;

            // A non-empty override replaces the whole clause, so no columns are written and
            // Captions is not changed.
            if (resultset.MDXOverride != null && !resultset.MDXOverride.Value.IsNullOrEmpty()) {
                sb.Append(resultset.MDXOverride.Value);
                return;
            }

            // Add some columns to the 'Return' clause, which will much reduce the number of fields in the data fetched.
            if (resultset.Columns.Count > 0) {

                // Asked once per call; the answer decides whether captions go into the MDX or into
                // the Captions array.
                bool providerSupportsColumnCaptions = _query.DataEngine.GetProviderSupportsProp(_query.Report.Connection, "DRILLTHROUGH_COLUMN_ALIAS");
                string[] captions = null;
                if (!providerSupportsColumnCaptions) {
                    // Create space to store captions for each column
                    captions = new string[resultset.Columns.Count];
                }

                // The first clause gets the "return " prefix and later ones get ", ", e.g. two
                // columns give "return A, B". With no columns nothing is appended.
                string seperator = "return ";
                for (int i = 0; i < resultset.Columns.Count; i++) {

                    ResultColumn column = resultset.Columns[i];

                    string colClause = null;
                    if (column is DimensionColumn) {
                        colClause = GetColumnClause((DimensionColumn)column);
                    } else if (column is LevelColumn) {
                        colClause = GetColumnClause((LevelColumn)column);
                    } else if (column is MeasureColumn) {
                        colClause = GetColumnClause((MeasureColumn)column);
                    } else {
                        // Any result column type other than dimension, level or measure stops the
                        // build here.
                        throw new NotSupportedException();
                    }

                    // A null clause (part None) is skipped entirely, so its caption slot also
                    // stays null.
                    if (colClause != null) {
                        string captionClause = null;

                        if (!column.Caption.IsNullOrEmpty()) {
                            if (providerSupportsColumnCaptions) {
                                // Embedded quotes are doubled, so a caption a"b is written as
                                // "a""b".
                                captionClause = " as \"" + column.Caption.Replace("\"", "\"\"") + "\"";
                            } else {
                                captions[i] = column.Caption;
                            }
                        }

                        sb.Append(seperator + colClause + captionClause);
                        seperator = ", ";
                    }
                }

                // Captions is only assigned when at least one caption was held back; it is indexed
                // by column position, not by written clause.
                if (captions != null && captions.Any(c => c != null)) {
                    Captions = captions;
                }
            }
        }

        private string GetColumnClause(DimensionColumn dimCol) {
            if (dimCol.Part == MemberColumn.ColumnParts.None)
                return null;

            string partFunction = GetPartFunction(dimCol.Part);

            // A key index of 0 or more selects one part of a composite key, e.g. index 1 gives
            // Key(uniqueName, 1).
            if (dimCol.Part == MemberColumn.ColumnParts.Key && dimCol.KeyIndex > -1) {
                return partFunction + "(" + dimCol.UniqueName + ", " + dimCol.KeyIndex.ToString(CultureInfo.InvariantCulture) + ")";
            } else {
                return partFunction + "(" + dimCol.UniqueName + ")";
            }

        }

        /// <summary>
        /// Uses the level's SQL column-name property from the data engine instead of an MDX member
        /// function.
        /// </summary>
        private string GetColumnClause(LevelColumn lvlCol) {
            if (lvlCol.Part == MemberColumn.ColumnParts.None)
                return null;

            string partLevelProp = GetPartLevelProp(lvlCol.Part);

            string colClause = _query.DataEngine.GetLevelProp(_query.Report.Connection, lvlCol.UniqueName, partLevelProp);

            if (lvlCol.Part == MemberColumn.ColumnParts.Key && lvlCol.KeyIndex > -1) {
                // Remove the last bracket from the MDX, and put the key index in before it
                int lastBracketIndex = colClause.LastIndexOf(')');
                // For example, a property value F(x) with key index 2 becomes F(x, 2).
                colClause = colClause.Substring(0, lastBracketIndex) + ", " + lvlCol.KeyIndex.ToString(CultureInfo.InvariantCulture) + colClause.Substring(lastBracketIndex);
            }

            return colClause;
        }

        private string GetColumnClause(MeasureColumn measCol) {
            // On AS2008 the measure's unique name is used directly. Other servers get "[measure
            // group name].[measure SQL column name]" from the measure's properties.
            if (_query.ServerType == ServerTypes.AS2008) {
                return measCol.UniqueName;
            } else {

                var dataEngine = _query.DataEngine;
                var conn = _query.Report.Connection;

                var measProps = dataEngine.GetMeasureProps(conn, measCol.UniqueName);
                var mgProp = measProps["MEASUREGROUP_NAME"];
                var measProp = measProps["MEASURE_NAME_SQL_COLUMN_NAME"];

                return "[" + mgProp + "].[" + measProp + "]";
            }
        }

        /// <summary>
        /// Called only after part None has been excluded; any other unmapped part gives null.
        /// </summary>
        private string GetPartFunction(MemberColumn.ColumnParts part) {
            switch (part) {
                case MemberColumn.ColumnParts.Key:
                    return "Key";
                case MemberColumn.ColumnParts.Name:
                    return "Name";
                case MemberColumn.ColumnParts.UniqueName:
                    return "UniqueName";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Maps a part to the level property that holds its SQL column name; an unmapped part gives
        /// null.
        /// </summary>
        private string GetPartLevelProp(MemberColumn.ColumnParts part) {
            switch (part) {
                case MemberColumn.ColumnParts.Key:
                    return "LEVEL_KEY_SQL_COLUMN_NAME";
                case MemberColumn.ColumnParts.Name:
                    return "LEVEL_NAME_SQL_COLUMN_NAME";
                case MemberColumn.ColumnParts.UniqueName:
                    return "LEVEL_UNIQUE_NAME_SQL_COLUMN_NAME";
                default:
                    return null;
            }
        }

    }
}
