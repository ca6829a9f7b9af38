/*
 * Presents tabular model columns and display folders as list items. A column's data type and icon
 * are derived only when it is a TableColumn; other column kinds give a null type and the Unknown
 * icon. The folder item shows its name as caption with the open-dimension image and records which
 * table it belongs to.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.View;
using TalmeVio.View.Tabular;

namespace TalmeVio.ViewModel.Tabular
{
    public class ColumnViewModel
        : ListItemViewModelBase
    {
        public Column Column { get; set; }

        public DataTypes? DataType
        {
            get
            {
                if (Column is TableColumn tc)
                    return tc.DataType;

                return null;
            }
        }

        public virtual OlapObjectImageType ImageType
        {
            get
            {
                if (Column is TableColumn tc)
                    return UIInterfaceHelper.GetColumnIcon(tc.DataType);

                return OlapObjectImageType.Unknown;
            }
        }

        /// <summary>
        /// Ordering key used when alphabetical sorting is off; the code that builds the item sets
        /// it.
        /// </summary>
        public int Index { get; set; }

        public string TableName
        {
            get { return Column.TableName; }
        }

        public string ColumnName
        {
            get { return Column.ColumnName; }
        }

        public string DisplayFolder 
        {
            get { return Column.DisplayFolder; }
        }

        public string DaxName { get; set; }

        /// <summary>
        /// The column's name becomes the item name, so column must not be null.
        /// </summary>
        public ColumnViewModel(ApplicationContext ctx, Column column)
            : base(ctx, column.ColumnName, null)
        {
           this.Column = column;
        }
    }

    public class TabularDisplayFolderViewModel
        : ListItemWithChildrenViewModelBase
    {
        public TabularDisplayFolderViewModel(ApplicationContext ctx, string name, string tablename)
            : base(ctx, name, name, false, OlapObjectImageType.DimensionOpen.ToString())
        {
            this.TableName = tablename;
        }

        public string TableName { get; set; }
    }
}
