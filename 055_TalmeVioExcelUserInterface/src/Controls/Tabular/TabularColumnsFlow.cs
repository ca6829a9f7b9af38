/*
 * Builds the rows shown in a flow of tabular columns. Each row is a draggable control with an icon
 * and a caption, with one concrete kind for a table column and one for a hierarchy level. Each
 * concrete constructor stores its column first, then asks the DataEngine for that object's
 * metadata dictionary, then hands the query name, caption and icon type to Initialise, which
 * creates the child controls. Mouse events from the item and both children feed one
 * DragDropHelper. When that helper reports a drag, the item packs itself into a DataObject and
 * starts the drag only if the parent flow control allows that kind of object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Extensions;
using TalmeVio.View;
using TalmeVio.View.Tabular;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
    [DebuggerDisplay("TabularColumnsFlowItem: {Caption}")]
    public abstract partial class TabularColumnsFlowItem : UserControl, IControl, IColumnControl<Data.TabularDefinition.Column>
    {
        /// <summary>
        /// The owning flow control, used as the drag source whose AllowDrag flags decide whether a
        /// drag may start.
        /// </summary>
        TabularColumnsFlowControl _parent;

        ToolTip _tooltip;

        /// <summary>
        /// Static, so it is shared by every item: the first item whose MSize is read measures it in
        /// its own caption font, and all later items reuse that value. SizeF.Empty marks it as not
        /// yet measured.
        /// </summary>
        static SizeF _mSize = SizeF.Empty;
        /// <summary>
        /// One helper per item records button down and up, so it can tell when a mouse move has
        /// become a drag.
        /// </summary>
        DragDropHelper _dragDropHelper = new DragDropHelper();

        protected TabularColumnsFlowItem(TabularColumnsFlowControl parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// Subclass constructors must call this before the item is used, because
        /// InitializeComponent runs only here and the label and icon box do not exist until it has
        /// run.
        /// </summary>
        protected void Initialise( string daxName, string caption, OlapObjectImageType imageType )
        {
            InitializeComponent();

            DaxName = daxName;
            _captionLabel.Text = Caption = caption;

            // Set image and width.
            _iconBox.BackgroundImage = OlapTreeView.ImageList.Images[OlapTreeView.GetImageKeyForImageType( imageType )];
            // The icon box is sized to the image plus 2 pixels, so a 16-pixel icon gives an
            // 18-pixel box, and the docked caption label fills the rest.
            _iconBox.Width = _iconBox.BackgroundImage.Width + 2;
        }

        /// <summary>
        /// Measures the string "M" lazily with a temporary Graphics that is disposed straight after
        /// the call, then caches the result in the static field.
        /// </summary>
        public SizeF MSize
        {
            get
            {
                if ( _mSize == SizeF.Empty )
                {
                    using ( var g = CreateGraphics() )
                    {
                        _mSize = g.MeasureString( "M", _captionLabel.Font );
                    }
                }

                return _mSize;
            }
        }

        public abstract Data.TabularDefinition.Column Column { get; }

        public abstract string TableName { get; }

        public string DaxName { get; private set; }

        public string Caption { get; private set; }

        public event EventHandler Deleted;

        protected virtual void OnDeleted( EventArgs e )
        {
            if ( Deleted != null )
            {
                Deleted( this, e );
            }
        }

        void Delete( object sender, EventArgs e )
        {
            OnDeleted( EventArgs.Empty );
        }

        void InvokeClick( object sender, EventArgs e )
        {
            OnClick( e );
        }

        internal void Highlight()
        {
            _captionLabel.BackColor = SystemColors.Highlight;
            _captionLabel.ForeColor = SystemColors.HighlightText;
        }

        internal void Unhighlight()
        {
            _captionLabel.BackColor = SystemColors.Window;
            _captionLabel.ForeColor = SystemColors.ControlText;
        }

        /// <summary>
        /// Always true for these items, whatever their state.
        /// </summary>
        public bool IsExistingSelection
        {
            get { return true; }
        }

        #region Mouse Handling

        private void HandleMouseUp( object sender, MouseEventArgs e )
        {
            _dragDropHelper.RegisterMouseUp( e );
        }

        private void HandleMouseDown( object sender, MouseEventArgs e )
        {
            _dragDropHelper.RegisterMouseDown( e );
        }

        /// <summary>
        /// Fires for the item and for both child controls, so a drag can begin anywhere on the row.
        /// DoDragDrop offers every effect and lets the drop target choose one.
        /// </summary>
        private void HandleMouseMove( object sender, MouseEventArgs e )
        {
            if ( _dragDropHelper.ShouldDragOnMouseMove( e ) )
            {
                var dobj = UIDragDropHelper.CreateDataObject( this );

                // The check runs on the packed object, so the parent's flags are tested against
                // the kind of this concrete item, such as ITableColumn or ILevel.
                if ( UIDragDropHelper.IsDragAllowed( _parent, dobj ) )
                {
                    DoDragDrop( dobj, DragDropEffects.All );
                }
            }
        }

        #endregion //Mouse Handling

        /// <summary>
        /// Returns null when no ToolTip object exists.
        /// </summary>
        public string ToolTip
        {
            get
            {
                return _tooltip == null ? null : _tooltip.GetToolTip( this );
            }

            set
            {
                // A null or empty value disposes the ToolTip and drops it, so the next non-empty
                // value creates a fresh one.
                if ( string.IsNullOrEmpty( value ) )
                {
                    if ( _tooltip != null )
                    {
                        _tooltip.Dispose();
                        _tooltip = null;
                    }
                }
                else
                {
                    if ( _tooltip == null )
                    {
                        _tooltip = new ToolTip();
                    }

                    // The text is set on the item and on both children, because hovering over a
                    // child does not show the parent's tooltip.
                    _tooltip.SetToolTip( this, value );
                    _tooltip.SetToolTip( _iconBox, value );
                    _tooltip.SetToolTip( _captionLabel, value );
                }
            }
        }
    }

    /// <summary>
    /// A row for a table column whose caption, query name, display folder and data-type icon come
    /// from the engine's column metadata.
    /// </summary>
    public class TabularColumnItem : TabularColumnsFlowItem, ITableColumn, IObjectWithDisplayFolder, IColumnControl<TableColumn>
    {
        public override Data.TabularDefinition.Column Column
        {
            get
            {
                return TableColumn;
            }
        }

        public override string TableName
        {
            // The cast to the base Column type reaches its TableName.
            get { return ( ( Data.TabularDefinition.Column ) TableColumn ).TableName; }
        }

        public string ColumnName
        {
            get { return ( ( Data.TabularDefinition.Column ) TableColumn ).ColumnName; }
        }

        public TableColumn TableColumn { get; private set; }

        public string DisplayFolder { get; set;}

        public TabularColumnItem( DataEngine dataEngine, Connection connection, TableColumn column, TabularColumnsFlowControl parent ) : base(parent)
        {
            // This must be assigned before the next line, because TableName and ColumnName both
            // read TableColumn.
            TableColumn = column;
            // The keys below are read with the indexer, so a missing key throws
            // KeyNotFoundException and the item is never built.
            Dictionary<string, string> columnInfo = dataEngine.GetTableColumn( connection, TableName, ColumnName );

            Initialise( columnInfo["XL3_TABLE_AND_COLUMN_QUERY_NAME"], columnInfo["XL3_COLUMN_CAPTION"], UIInterfaceHelper.GetColumnIcon( Data.Properties.Column.GetDataType( columnInfo ) ) );
            DisplayFolder = columnInfo["XL3_COLUMN_DISPLAYFOLDER"];
        }

        /// <summary>
        /// The explicit interface implementation returns the typed TableColumn, while the
        /// overridden Column returns it as the base type.
        /// </summary>
        TableColumn IColumnControl<TableColumn>.Column
        {
            get
            {
                return TableColumn;
            }
        }
    }

    /// <summary>
    /// A row for a hierarchy level whose icon depends on the level's number within its hierarchy.
    /// </summary>
    public class TabularLevelItem : TabularColumnsFlowItem, ILevel, IColumnControl<LevelColumn>
    {
        public override Data.TabularDefinition.Column Column
        {
            get
            {
                return LevelColumn;
            }
        }

        public override string TableName
        {
            get { return ( ( Data.TabularDefinition.Column ) LevelColumn ).TableName; }
        }

        public string HierarchyName
        {
            get { return LevelColumn.HierarchyName; }
        }

        public string LevelName
        {
            get { return LevelColumn.LevelName; }
        }

        public LevelColumn LevelColumn { get; private set; }

        public TabularLevelItem( DataEngine dataEngine, Connection connection, LevelColumn column, TabularColumnsFlowControl parent ) : base(parent)
        {
            // This must be set first, because TableName, HierarchyName and LevelName all read
            // LevelColumn.
            LevelColumn = column;
            Dictionary<string, string> hierarchyInfo = dataEngine.GetTableHierarchyLevel( connection, TableName, HierarchyName, LevelName );

            // int.Parse throws FormatException if the engine returns a non-numeric value.
            int number = int.Parse( hierarchyInfo["XL3_TABLEHIERLVL_NUMBER"] );

            // The number is shifted by one before the image is chosen, so a level numbered 0 gets
            // the image for level 1.
            Initialise( hierarchyInfo["XL3_TABLEHIERLVL_TABLELEVEL_QUERY_NAME"], hierarchyInfo["XL3_TABLEHIERLVL_CAPTION"], LevelNode.GetImageForLevel( number + 1 ) );
        }

        LevelColumn IColumnControl<LevelColumn>.Column
        {
            get
            {
                return LevelColumn;
            }
        }
    }
}
