/*
 * Edits a drillthrough ResultsetDefinition. Its column list is shown as ColumnViewModel wrappers
 * built over the definition's own Columns, and its MDX text is either generated from the
 * definition or taken from MDXOverride. Any column add, remove, reorder or item property change
 * calls AutofillMdx, which regenerates the text through DataEngine unless the override is on. The
 * UseMdxOverride and Mdx setters write MDXOverride back, so the definition is changed in place
 * while the user edits. New columns come from a picker dialog that is given the connection before
 * it opens.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition.Drillthrough;

using TalmeVio.Resources;

using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ReportDefinition
{
    public class DrillthroughDefinitionViewModel : ViewModelBase
    {
        private Connection _conn;
        private ResultsetDefinition _definition;

        public override string HelpUrl
        {
            get
            {
                return "https://help.example/drillthrough-reporting";
            }
        }

        public DrillthroughDefinitionViewModel(ApplicationContext ctx, Connection conn, ResultsetDefinition definition)
            : base(ctx)
        {
            _conn = conn;
            _definition = definition;

            AddColumn = new RelayCommand(DoAddColumn);
            MoveColumnUp = new RelayCommand(o => MoveColumn(true), _ => SelectedColumn != null);
            MoveColumnDown = new RelayCommand(o => MoveColumn(false), _ => SelectedColumn != null);

            // Each ResultColumn is wrapped in a ColumnViewModel that shares this connection. The
            // second lambda maps a wrapper back to its column, and the third sets conn on an item.
            Columns = new SyncedObservableCollection<ResultColumn, ColumnViewModel>(_definition.Columns,
                x => new ColumnViewModel(Context) { conn = _conn, column = x },
                x => x.column,
                x => x.conn = _conn
            );
            // Both events feed AutofillMdx, so a caption edit or a reorder regenerates the MDX at
            // once.
            Columns.CollectionChanged += Columns_CollectionChanged;
            Columns.ItemPropertyChanged += Columns_ItemPropertyChanged;

            // The backing field is set directly, not through the property, so building the view
            // model doesn't write MDXOverride. AutofillMdx then shows either the saved override
            // text or freshly generated MDX.
            _useMdxOverride = _definition.MDXOverride != null;
            AutofillMdx();
        }

        private void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            AutofillMdx();
        }

        private void Columns_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            AutofillMdx();
        }

        /// <summary>
        /// With the override on, Mdx just reloads the stored text. Otherwise a return-clause
        /// instruction is built from the whole definition and turned into command text for this
        /// connection.
        /// </summary>
        private void AutofillMdx()
        {
            try
            {
                if (UseMdxOverride)
                    Mdx = _definition.MDXOverride.Value;
                else
                {
                    var inst = new MdxDrillthroughReturnClauseInstruction(_definition);
                    Mdx = DataEngine.GetCommandText(_conn, inst);
                }
            }
            catch
            {
                // Any exception during generation leaves Mdx null instead of propagating into the
                // collection or property event that triggered the refresh.
                Mdx = null;
            }
        }

        private bool _useMdxOverride;
        public bool UseMdxOverride
        {
            get { return _useMdxOverride; }
            set
            {
                if (value == UseMdxOverride)
                    return;
                _useMdxOverride = value;
                OnPropertyChanged(() => UseMdxOverride);

                // Turning the override on snapshots the currently shown, generated MDX as the
                // override, so editing starts from it. Turning it off drops the override, and the
                // AutofillMdx call below regenerates the text.
                if (UseMdxOverride)
                    _definition.MDXOverride = new StringVariable(Mdx);
                else
                    _definition.MDXOverride = null;

                AutofillMdx();
            }
        }

        private string _mdx;
        public string Mdx
        {
            get { return _mdx; }
            set
            {
                if (value == Mdx)
                    return;
                _mdx = value;
                OnPropertyChanged(() => Mdx);

                // While the override is on, every edit replaces MDXOverride with a new
                // StringVariable. While it is off, text set by AutofillMdx keeps MDXOverride null.
                if (UseMdxOverride)
                    _definition.MDXOverride = new StringVariable(Mdx);
                else
                    _definition.MDXOverride = null;
            }
        }

        private SyncedObservableCollection<ResultColumn, ColumnViewModel> _columns;
        public SyncedObservableCollection<ResultColumn, ColumnViewModel> Columns
        {
            get { return _columns; }
            set
            {
                if (value == Columns)
                    return;
                _columns = value;
                OnPropertyChanged(() => Columns);
            }
        }

        private ColumnViewModel _selectedColumn;
        public ColumnViewModel SelectedColumn
        {
            get { return _selectedColumn; }
            set
            {
                if (value == SelectedColumn)
                    return;
                _selectedColumn = value;
                OnPropertyChanged(() => SelectedColumn);
            }
        }

        public class ColumnViewModel : ViewModelBase
        {
            internal Connection conn;
            internal ResultColumn column;

            internal ColumnViewModel(ApplicationContext ctx) : base(ctx) { }

            /// <summary>
            /// The caption is looked up through DataEngine by the column's unique name and the
            /// matching schema property. Dimension and level columns get a part suffix, measure
            /// columns get none, and any other column type falls back to ToString.
            /// </summary>
            public string Title
            {
                get
                {
                    if (column is DimensionColumn)
                    {
                        DimensionColumn c = (DimensionColumn)column;
                        string name = c.UniqueName;
                        return DataEngine.GetDimProp(conn, name, "DIMENSION_CAPTION") + GetTitleSuffix(c);
                    }
                    else if (column is LevelColumn)
                    {
                        LevelColumn c = (LevelColumn)column;
                        string name = c.UniqueName;
                        return DataEngine.GetLevelProp(conn, name, "LEVEL_CAPTION") + GetTitleSuffix(c);
                    }
                    else if (column is MeasureColumn)
                    {
                        string name = ((MeasureColumn)column).UniqueName;
                        return DataEngine.GetMeasureProp(conn, name, "MEASURE_CAPTION");
                    }

                    return column.ToString();
                }
            }

            private string GetTitleSuffix(MemberColumn col)
            {
                // Example: a Key part with KeyIndex 2 gives " (Key 2)". A KeyIndex of -1, or any
                // other part, gives only the part in parentheses.
                if (col.Part == MemberColumn.ColumnParts.Key && col.KeyIndex > -1)
                    return " (" + col.Part + " " + col.KeyIndex + ")";
                return " (" + col.Part + ")";
            }

            public string Caption
            {
                // Caption reads and writes the wrapped ResultColumn directly, so edits land in the
                // definition.
                get { return column.Caption; }
                set
                {
                    if (value == Caption)
                        return;

                    column.Caption = value;
                    OnPropertyChanged(() => Caption);
                }
            }
        }

        public ICommand MoveColumnUp { get; private set; }
        public ICommand MoveColumnDown { get; private set; }

        private void MoveColumn(bool up)
        {
            if (SelectedColumn == null)
                return;

            // Example: moving the first column up gives newIndex -1, and moving the last one down
            // gives Count. Both cases return with nothing changed.
            int index = Columns.IndexOf(SelectedColumn);
            int newIndex = up ? index - 1 : index + 1;
            if (newIndex < 0 || newIndex >= Columns.Count)
                return;

            // The moved wrapper is held in col before its slot is overwritten, and the swap is
            // done as two indexer replacements on the synced collection.
            var col = Columns[index];

            Columns[index] = Columns[newIndex];
            Columns[newIndex] = col;

            // to refresh the arrow buttons, only button depends on SelectedColumn property - this will notify that it has changed
            SelectedColumn = null;
            SelectedColumn = col;
        }

        public void DeleteColumn(ColumnViewModel col)
        {
            // Removal goes through the synced collection, and its CollectionChanged handler then
            // regenerates the MDX.
            Columns.Remove(col);
        }

        public ICommand AddColumn { get; private set; }

        private void DoAddColumn(object execute)
        {
            // column stays null unless the dialog's second callback sets it, and a null result
            // adds nothing.
            ResultColumn column = null;

            FormExtensions.ShowDialog<IDrillthroughColumnPicker>((frm) =>
            {
                frm.SetOlapContext(_conn);
            }, (frm) =>
            {
                column = frm.SelectedColumn;
            });

            if (column != null)
                Columns.Add(column);
        }
    }
}
