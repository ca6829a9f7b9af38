/*
 * Builds display items for tabular model objects shown in the UI. CreateControlObjectItem takes an
 * incoming control and returns a new private item of the matching kind. It copies the control's
 * identifying names and, in some branches, reloads the caption and display folder from data engine
 * metadata. The Create...Item methods build column and hierarchy items from names alone, and
 * GetColumnIcon picks an icon by data type. Each item type reports IsExistingSelection as false
 * and returns Caption from ToString, so list controls show the caption.
 */
using System;

using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.View.Tabular
{
    /// <summary>
    /// Helper functions related to UI for model objects
    /// </summary>
    public class UIInterfaceHelper
    {
        #region class DaxTableM

        /// <summary>
        /// A user interface item for an table in dax
        /// </summary>
        private class DaxTable : ITable
        {
            /// <summary>
            /// Items built by this helper are new objects and never count as existing selections.
            /// </summary>
            public bool IsExistingSelection
            {
                get { return false; }
            }

            public string TableName { get; set; }
            public string DaxName { get; set; }
            public string Caption { get; set; }

            public override string ToString()
            {
                return Caption;
            }
        }

        #endregion

        #region class DaxTableColumn

        /// <summary>
        /// A user interface item for a column in a dax table
        /// </summary>
        private class DaxTableColumn : ITableColumn, IObjectWithDisplayFolder
        {
            public bool IsExistingSelection
            {
                get { return false; }
            }

            public string TableName { get; set; }
            public string ColumnName { get; set; }
            public string DaxName { get; set; }
            public string Caption { get; set; }
            public string DisplayFolder { get; set; }

            public override string ToString()
            {
                return Caption;
            }
        }

        #endregion

        #region class DaxMeasureGroup

        /// <summary>
        /// A user interface item for a measure group (table in dax)
        /// </summary>
        private class DaxMeasureGroup : IMeasureGroup
        {
            public bool IsExistingSelection
            {
                get { return false; }
            }

            public string TableName { get; set; }
            public string DaxName { get; set; }
            public string Caption { get; set; }

            public override string ToString()
            {
                return Caption;
            }
        }

        #endregion

        #region class DaxMeasure

        /// <summary>
        /// A user interface item for a Measure in Dax
        /// </summary>
        private class DaxMeasure : IMeasure, IObjectWithDisplayFolder
        {
            public bool IsExistingSelection
            {
                get { return false; }
            }

            public string TableName { get; set; }
            public string ColumnName { get; set; }
            public string DaxName { get; set; }
            public string Caption { get; set; }
            public string DisplayFolder { get; set; }

            public override string ToString()
            {
                return Caption;
            }
        }

        #endregion

        #region class DaxColumnAggregation

        /// <summary>
        /// A user interface item for a column with aggregation in Dax
        /// </summary>
        private class DaxColumnAggregation : IColumnAggregation
        {
            public bool IsExistingSelection
            {
                get { return false; }
            }

            public string TableName { get; set; }
            public string ColumnName { get; set; }
            public TabularAggregateTypes Aggregate { get; set; }
            public string Caption { get; set; }

            public override string ToString()
            {
                return Caption;
            }

            /// <summary>
            /// This aggregation item has no query name; reading DaxName throws
            /// NotSupportedException, so callers must not read it for this type or for DaxMetric.
            /// </summary>
            public string DaxName
            {
                get { throw new NotSupportedException(); }
            }
        }

        #endregion

        #region Class DaxMetric

        /// <summary>
        /// A user interface item for a metric in Dax
        /// </summary>
        private class DaxMetric : DaxColumnAggregation
        {
        }
        #endregion

        #region class DaxMemberM

        /// <summary>
        /// A user interface item for an Dax Member
        /// </summary>
        private class DaxMember : IMember
        {
            public bool IsExistingSelection
            {
                get { return false; }
            }

            public string TableName { get; set; }
            public string ColumnName { get; set; }
            public string Caption { get; set; }
            public object Value { get; set; }
            public string DaxName { get; set; }

            public override string ToString()
            {
                return Caption;
            }
        }

        #endregion

        #region class DaxHierarchyM

        /// <summary>
        /// A user interface item for a Dax Hierarchy
        /// </summary>
        private class DaxHierarchy : IHierarchy, IObjectWithDisplayFolder
        {
            public bool IsExistingSelection
            {
                get { return false; }
            }

            public string TableName { get; set; }
            public string HierarchyName { get; set; }
            public string Caption { get; set; }
            public string DaxName { get; set; }
            public string DisplayFolder { get; set; }

            public override string ToString()
            {
                return Caption;
            }
        }

        #endregion

        #region class DaxLevelM

        /// <summary>
        /// A user interface item for a Dax Level
        /// </summary>
        private class DaxLevel : ILevel
        {
            public bool IsExistingSelection
            {
                get { return false; }
            }

            public string TableName { get; set; }
            public string HierarchyName { get; set; }
            public string LevelName { get; set; }
            public string Caption { get; set; }
            public string DaxName { get; set; }

            public override string ToString()
            {
                return Caption;
            }
        }

        #endregion

        #region class TabularKpiM

        /// <summary>
        /// Item for a KPI; CreateControlObjectItem fills its caption and display folder from the
        /// KPI's table column metadata.
        /// </summary>
        private class DaxKpi : IKpi, IObjectWithDisplayFolder
        {
            public bool IsExistingSelection
            {
                get { return false; }
            }

            public string TableName { get; set; }
            public string ColumnName { get; set; }
            public string DaxName { get; set; }
            public string Caption { get; set; }

            public string DisplayFolder { get; set; }

            public override string ToString()
            {
                return Caption;
            }
        }

        #endregion

        #region class TabularKpiPartM

        /// <summary>
        /// Item for one part of a KPI; Part is copied from the source control, and the caption
        /// comes from the engine's KPI part for the table column.
        /// </summary>
        private class DaxKpiPart : IKpiPart
        {
            public bool IsExistingSelection
            {
                get { return false; }
            }

            public string TableName { get; set; }
            public string ColumnName { get; set; }
            public TalmeVio.Data.ReportDefinition.KpiParts Part { get; set; }
            public string DaxName { get; set; }
            public string Caption { get; set; }

            public override string ToString()
            {
                return Caption;
            }
        }

        #endregion

        /// <summary>
        /// The type tests run in this order and the first match wins, so a control that implements
        /// several of these interfaces becomes the earliest listed kind. A null or unmatched
        /// control yields null. Metadata exceptions are not caught here, so failures from the data
        /// engine reach the caller.
        /// </summary>
        public static IControl CreateControlObjectItem(DataEngine de, Connection conn, IControl ctrl)
        {
            if (ctrl == null)
            {
                return null;
            }

            else if (ctrl is ITable)
            {
                ITable tbl = (ITable)ctrl;
                // The table caption is read from metadata rather than copied from the control.
                return new DaxTable
                {
                    TableName = tbl.TableName,
                    DaxName = tbl.DaxName,
                    Caption = de.GetTableProp(conn, tbl.TableName, "XL3_TABLE_CAPTION")
                };
            }

            else if (ctrl is ITableColumn)
            {
                ITableColumn col = (ITableColumn)ctrl;
                // Caption and display folder come from the column metadata; the source control's
                // caption is not used.
                var colInfo = de.GetTableColumn(conn, col.TableName, col.ColumnName);
                return new DaxTableColumn
                {
                    TableName = col.TableName,
                    ColumnName = col.ColumnName,
                    DaxName = col.DaxName,
                    Caption = colInfo["XL3_COLUMN_CAPTION"],
                    DisplayFolder = colInfo["XL3_COLUMN_DISPLAYFOLDER"],
                };
            }

            else if (ctrl is IMeasureGroup)
            {
                IMeasureGroup mg = (IMeasureGroup)ctrl;
                // A measure group uses its table name as caption, and no metadata is read.
                return new DaxMeasureGroup
                {
                    TableName = mg.TableName,
                    DaxName = mg.DaxName,
                    Caption = mg.TableName
                };
            }

            else if (ctrl is IMeasure)
            {
                IMeasure mes = (IMeasure)ctrl;
                var mesInfo = de.GetTableColumn(conn, mes.TableName, mes.ColumnName);
                return new DaxMeasure
                {
                    TableName = mes.TableName,
                    ColumnName = mes.ColumnName,
                    DaxName = mes.DaxName,
                    Caption = mesInfo["XL3_COLUMN_CAPTION"],
                    DisplayFolder = mesInfo["XL3_COLUMN_DISPLAYFOLDER"],
                };
            }

            else if (ctrl is IColumnAggregation)
            {
                IColumnAggregation col = (IColumnAggregation)ctrl;
                // IMetric is checked inside the aggregation branch so that metrics keep their own
                // item type. Both types share the same fields, and TabularCaptionHelper builds the
                // caption from the table, column and aggregate.
                var aggre = ctrl is IMetric ? new DaxMetric() : new DaxColumnAggregation();
                aggre.TableName = col.TableName;
                aggre.ColumnName = col.ColumnName;
                aggre.Aggregate = col.Aggregate;
                aggre.Caption = TabularCaptionHelper.GetCaption(de, conn, col.TableName, col.ColumnName, col.Aggregate);
                return aggre;
            }

            else if (ctrl is IMember)
            {
                IMember cur = (IMember)ctrl;
                // Members, like levels below, copy the incoming caption, value and names without
                // any metadata call.
                return new DaxMember
                {
                    TableName = cur.TableName,
                    ColumnName = cur.ColumnName,
                    Value = cur.Value,
                    DaxName = cur.DaxName,
                    Caption = cur.Caption
                };
            }
            else if (ctrl is IHierarchy)
            {
                IHierarchy hier = (IHierarchy)ctrl;
                // Only the display folder is read from hierarchy metadata; the caption is copied
                // from the control.
                var hierAttr = de.GetTableHierarchy(conn, hier.TableName, hier.HierarchyName);
                return new DaxHierarchy
                {
                    TableName = hier.TableName,
                    HierarchyName = hier.HierarchyName,
                    DaxName = hier.DaxName,
                    Caption = hier.Caption,
                    DisplayFolder = hierAttr["XL3_TABLEHIER_DISPLAYFOLDER"]
                };
            }
            else if (ctrl is ILevel)
            {
                ILevel lvl = (ILevel)ctrl;
                return new DaxLevel
                {
                    TableName = lvl.TableName,
                    HierarchyName = lvl.HierarchyName,
                    LevelName = lvl.LevelName,
                    DaxName = lvl.DaxName,
                    Caption = lvl.Caption
                };
            }

            else if (ctrl is IKpi)
            {
                IKpi kpi = (IKpi)ctrl;
                var kpiProps = de.GetTableColumn(conn, kpi.TableName, kpi.ColumnName);
                return new DaxKpi
                {
                    TableName = kpi.TableName,
                    ColumnName = kpi.ColumnName,
                    DaxName = kpi.DaxName,
                    Caption = kpiProps["XL3_COLUMN_CAPTION"],
                    DisplayFolder = kpiProps["XL3_COLUMN_DISPLAYFOLDER"]
                };
            }

            else if (ctrl is IKpiPart)
            {
                IKpiPart iret = (IKpiPart)ctrl;
                // The KPI part caption comes from the KpiPart that the engine initialises for the
                // KPI's table column.
                KpiPart kpiPart = de.InitTableKpiPart(conn, iret.TableName, iret.ColumnName);
                return new DaxKpiPart
                {
                    TableName = iret.TableName,
                    ColumnName = iret.ColumnName,
                    DaxName = iret.DaxName,
                    Part = iret.Part,
                    Caption = kpiPart.Caption
                };
            }

            return null;
        }

        /// <summary>
        /// Builds a column item from names alone. The query name comes from XL3_COLUMN_QUERY_NAME
        /// and the caption from the column metadata; DisplayFolder is left unset.
        /// </summary>
        public static ITableColumn CreateTableColumnItem(DataEngine de, Connection conn, string tableName, string columnName)
        {
            var props = de.GetTableColumn(conn, tableName, columnName);
            return new DaxTableColumn
            {
                TableName = tableName,
                ColumnName = columnName,
                DaxName = props["XL3_COLUMN_QUERY_NAME"],
                Caption = props["XL3_COLUMN_CAPTION"],
            };
        }

        /// <summary>
        /// Builds a hierarchy item the same way. The query name is the combined table-and-hierarchy
        /// property and the caption comes from metadata; DisplayFolder is left unset.
        /// </summary>
        public static IHierarchy CreateHierarchyItem(DataEngine de, Connection conn, string tableName, string hierarchyName)
        {
            var props = de.GetTableHierarchy(conn, tableName, hierarchyName);
            return new DaxHierarchy
            {
                TableName = tableName,
                HierarchyName = hierarchyName,
                DaxName = props["XL3_TABLEHIER_TABLEANDHIERNAME"],
                Caption = props["XL3_TABLEHIER_CAPTION"],
            };
        }

        /// <summary>
        /// Maps the four listed data types to their column icons; any other value gets the generic
        /// column icon.
        /// </summary>
        public static OlapObjectImageType GetColumnIcon(DataTypes dt)
        {
            switch (dt)
            {
                case DataTypes.Numeric:
                    return OlapObjectImageType.ColumnNumeric;
                case DataTypes.DateTime:
                    return OlapObjectImageType.ColumnDateTime;
                case DataTypes.Boolean:
                    return OlapObjectImageType.ColumnBoolean;
                case DataTypes.String:
                    return OlapObjectImageType.ColumnString;
            }
            return OlapObjectImageType.Column;
        }
    }
}
