/*
 * Edits the grid layout of a small-multiple chart and writes it back to the chart. The constructor
 * turns each stored layout item into a Placeholder. The user then edits the placeholders and the
 * grid size, and AcceptEdit replaces the contents of Chart.ManualLayouts with the visible
 * placeholders. Manual placeholders are pinned to a member and keep their own position and spans.
 * Auto placeholders are 1x1 cells numbered in order, and UpdateAutoPlaceholders repacks them into
 * the free cells whenever the grid size or a placeholder's position, span or manual flag changes.
 * A flag stops that repacking from re-entering itself through the property changes it makes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.Charts
{
    public class SmallMultipleManualLayoutViewmodel : SerialisableObjectViewModelBase
    {
        /// <summary>
        /// This viewmodel is a bit special as the 'connections' that our EditingObject are based off are actually copies of the real ones
        /// </summary>
        public SmallMultipleManualLayoutViewmodel(ApplicationContext ctx, SmallMultipleChart chart) : base(ctx)
        {
            // Chart must be set first, because EditingObject, the Hierarchy lookup and the
            // placeholder connections below all read it.
            Chart = chart;

            // EditingObject is the chart's own layout collection, and AcceptEdit clears and
            // refills that same collection.
            EditingObject = Chart.ManualLayouts;

            // The collection has to exist before RowCount or ColumnCount is assigned, since their
            // setters run UpdateAutoPlaceholders, which reads and fills it.
            Placeholders = new ObservableCollectionEx<Placeholder>();

            // With no stored layout the grid starts at 2 rows by 4 columns. Each assignment
            // repacks, so the result is eight auto cells numbered 1 to 8 row by row.
            if (chart.ManualLayouts.Count == 0)
            {
                RowCount = 2;
                ColumnCount = 4;
            }
            else
            {
                string hierarchy = Hierarchy;
                foreach (var layoutItem in chart.ManualLayouts)
                {
                    // The connection is null when the chart has no report, and then the member
                    // caption lookup in UniqueName is skipped.
                    Placeholder ph = new Placeholder(ctx, Chart.Report?.Connection, hierarchy);
                    ph.IsManual = !layoutItem.IsAuto;
                    ph.Column = layoutItem.Position.X;
                    ph.Row = layoutItem.Position.Y;
                    ph.ColumnSpan = layoutItem.Position.Width;
                    ph.RowSpan = layoutItem.Position.Height;
                    ph.ItemIndex = layoutItem.Index + 1;    // Convert from zero-index to member-index 
                    // Setting UniqueName also tries to look up the member caption that a manual
                    // cell displays.
                    ph.UniqueName = layoutItem.Member;
                    Placeholders.Add(ph);
                }
                // GridSize keeps columns in Width and rows in Height, matching the
                // Size(ColumnCount, RowCount) written by AcceptEdit.
                RowCount = chart.ManualLayouts.GridSize.Height;
                ColumnCount = chart.ManualLayouts.GridSize.Width;
            }
            // The setters only repack when the value changes, so this explicit pass guarantees
            // that bounds and auto positions are computed even when the stored size equals the
            // current field values.
            UpdateAutoPlaceholders();
            // Subscribing only after loading keeps the assignments above from starting repacks
            // while placeholders are still half built.
            Placeholders.ItemPropertyChanged += Placeholders_ItemPropertyChanged;
        }

        public override string HelpUrl { get { return "https://help.example/add-dynamic-charts-c4a38f12-cd0c-44a8-9a8a-68c499062a41"; } }

        public override void AcceptEdit()
        {
            // The grid size is written first, and then the item list is rebuilt from scratch.
            Chart.ManualLayouts.GridSize = new Size(ColumnCount, RowCount);
            Chart.ManualLayouts.Clear();
            foreach (var ph in Placeholders)
            {
                // Placeholders whose top-left cell lies outside the grid are left out of the
                // stored layout. This includes manual cells stranded by shrinking the grid.
                if (ph.Visible)
                {
                    var layoutItem = new SmallMultipleChart.ManualLayoutItem();
                    layoutItem.IsAuto = !ph.IsManual;
                    // A manual item stores only its member, and an auto item stores only its
                    // zero-based position in the member sequence.
                    if (ph.IsManual)
                    {
                        layoutItem.Member = ph.UniqueName;
                    }
                    else
                    {
                        layoutItem.Index = ph.ItemIndex - 1;        // Convert to zero-indexed
                    }
                    // The rectangle holds X = column, Y = row, Width = column span and Height =
                    // row span. For example, column 1, row 0, spanning 2x1 gives Rectangle(1, 0,
                    // 2, 1).
                    layoutItem.Position = new Rectangle(ph.Column, ph.Row, ph.ColumnSpan, ph.RowSpan);
                    Chart.ManualLayouts.Add(layoutItem);
                }
            }
            base.AcceptEdit();
        }

        /// <summary>
        /// Dynamic connection chart
        /// </summary>
        public SmallMultipleChart Chart { get; private set; }

        /// <summary>
        /// Hierarchy for members
        /// </summary>
        private string Hierarchy => Chart.Report?.Axes[Data.ReportDefinition.Axes.Pages]?.Dimensions?.FirstOrDefault()?.UniqueName ?? "";

        /// <summary>
        /// All placeholders
        /// </summary>
        public ObservableCollectionEx<Placeholder> Placeholders { get; private set; }

        /// <summary>
        /// Packs every auto placeholder into the free cells in row-major order and numbers them 1,
        /// 2, 3 and so on. Any that do not fit are removed, and new ones are added when the grid
        /// grows.
        /// </summary>
        private void UpdateAutoPlaceholders()
        {
            // Setting Column, Row or ItemIndex below raises item changes that call back into this
            // method, and this guard turns those nested calls into no-ops.
            if (_inUpdatePlaceholders)
                return;
            _inUpdatePlaceholders = true;
            try
            {
                string hierarchy = Hierarchy;
                // The cursor is shared by all auto placeholders in one pass, so each search
                // resumes after the cell filled last.
                int destcol = 0, destrow = 0;
                // Create/delete autoplaceholders to fit
                while (Placeholders.Count <= RowCount * ColumnCount)
                {
                    // Placeholders are added until the count is one more than the cell count, for
                    // example 9 for a 2x4 grid. Any surplus falls off the end of the grid below
                    // and is removed.
                    Placeholder ph = new Placeholder(_ctx, Chart.Report?.Connection, hierarchy);
                    ph.RowSpan = 1;
                    ph.ColumnSpan = 1;
                    Placeholders.Add(ph);
                }
                // Unmark all auto cells. This will effectively move them to just after the right-most manual cell.
                foreach (var ph in Placeholders.Where(p2 => !p2.IsManual))
                {
                    // Moving them to -1 takes them out of every cell, so their old positions no
                    // longer block the search below.
                    ph.Column = -1;
                    ph.Row = -1;
                }
                int firstMember = 1;
                // The array snapshot allows Remove inside the loop without breaking the
                // enumeration.
                foreach (var ph in Placeholders.ToArray())
                {
                    // Manual placeholders get the new bounds too, so their Visible flag and picker
                    // lists follow the grid size.
                    ph.SetBounds(ColumnCount, RowCount);
                    if (!ph.IsManual)
                    {
                        // Skips cells covered by a manual placeholder's span or by an auto
                        // placeholder already placed in this pass. For example, a manual cell at
                        // row 0, column 0 with a column span of 2 sends the first auto cell to
                        // column 2.
                        while (Placeholders.Any(p2 => p2.Contains(destcol, destrow)))
                        {
                            if (++destcol >= ColumnCount)
                            {
                                destcol = 0;
                                ++destrow;
                            }
                        }
                        // The cursor ran past the last row, so no free cell remains and this auto
                        // placeholder is dropped.
                        if (destrow >= RowCount)
                        {
                            Placeholders.Remove(ph);
                        }
                        else
                        {
                            ph.Column = destcol;
                            ph.Row = destrow;
                            // Auto cells are numbered in collection order, so ItemIndex runs 1..n
                            // without gaps.
                            ph.ItemIndex = firstMember++;
                        }
                    }
                }
            }
            finally
            {
                // Clearing the flag in finally keeps later repacks working even if this pass
                // throws.
                _inUpdatePlaceholders = false;
            }
        }

        private bool _inUpdatePlaceholders = false;

        /// <summary>
        /// Handles property changes relayed from placeholders. Any change of position, span or
        /// manual flag needs a fresh repack.
        /// </summary>
        private void Placeholders_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Placeholder.ColumnSpan) ||
                e.PropertyName == nameof(Placeholder.RowSpan) ||
                e.PropertyName == nameof(Placeholder.Column) ||
                e.PropertyName == nameof(Placeholder.Row))
            {
                UpdateAutoPlaceholders();
            }
            if (e.PropertyName == nameof(Placeholder.IsManual))
            {
                var ph = sender as Placeholder;
                if (!ph.IsManual)
                {
                    // Auto cells are always 1x1, so a cell switched back to auto loses its spans
                    // before the repack.
                    ph.RowSpan = ph.ColumnSpan = 1;
                }
                UpdateAutoPlaceholders();
            }
        }

        private int _rowCount;
        /// <summary>
        /// Specify the number of rows in the layout grid
        /// </summary>
        public int RowCount
        {
            get { return _rowCount; }
            set
            {
                // Growing adds auto cells. Shrinking removes auto cells that no longer fit, while
                // manual cells stay in the list but become invisible and are skipped by
                // AcceptEdit.
                if (value != RowCount)
                {
                    _rowCount = value;
                    OnPropertyChanged(nameof(RowCount));
                    UpdateAutoPlaceholders();
                }
            }
        }

        private int _columnCount;
        /// <summary>
        /// Specify the number of columns in the layout grid
        /// </summary>
        public int ColumnCount
        {
            get { return _columnCount; }
            set
            {
                // Changes the grid the same way RowCount does, along columns.
                if (value != ColumnCount)
                {
                    _columnCount = value;
                    OnPropertyChanged(nameof(ColumnCount));
                    UpdateAutoPlaceholders();
                }
            }
        }

        /// <summary>
        /// Represents a cell in the manual layout that can have its defintion edited
        /// </summary>
        public class Placeholder : ViewModelBase
        {
            /// <summary>
            /// The connection and hierarchy are kept for the member picker and for the caption
            /// lookup in UniqueName.
            /// </summary>
            public Placeholder(ApplicationContext ctx, Connection conn, string hierarchy) : base(ctx)
            {
                _conn = conn;
                _hierarchy = hierarchy;
                PickMember = new RelayCommand(_ => OnPickMember());
            }

            private void OnPickMember()
            {
                string un = "";
                // ShowDialog yields a nullable bool, and null counts as cancelled. The second
                // callback captures the picked name, and UniqueName changes only when the dialog
                // returns true.
                if (Forms.FormExtensions.ShowDialog<IMemberSinglePicker>(
                    f => f.SetOlapContext( _conn, _hierarchy),
                    f => un = f.UniqueName
                ) ?? false)
                {
                    UniqueName = un;
                }
            }

            /// <summary>
            /// Only the top-left cell is checked. The bounds are 0 until SetBounds runs, so a new
            /// placeholder is invisible before its first repack.
            /// </summary>
            public bool Visible => Row >= 0 && Row < _maxRows && Column >= 0 && Column < _maxCols;

            public bool Contains(int column, int row)
            {
                // The ranges are half-open. Column 1 with a span of 2 covers columns 1 and 2, so
                // Contains(3, row) is false, and an unplaced cell at -1 with a span of 1 covers no
                // real cell.
                if (column >= Column && column < Column + ColumnSpan &&
                    row >= Row && row < Row + RowSpan)
                {
                    return true;
                }
                return false;
            }

            internal void SetBounds(int columnCount, int rowCount)
            {
                // The lists are rebuilt only when the size changed. They hold 1..n, which matches
                // the 1-based UserColumn and UserRow, so 4 columns gives [1, 2, 3, 4].
                if (_maxCols != columnCount)
                {
                    _maxCols = columnCount;
                    AvailableColumnSpans = new List<int>();
                    AvailableColumns = new List<int>();
                    for (int i = 1; i <= _maxCols; ++i)
                    {
                        AvailableColumnSpans.Add(i);
                        AvailableColumns.Add(i);
                    }
                    OnPropertyChanged(nameof(AvailableColumns));
                    OnPropertyChanged(nameof(AvailableColumnSpans));
                }
                if (_maxRows != rowCount)
                {
                    _maxRows = rowCount;
                    AvailableRowSpans = new List<int>();
                    AvailableRows = new List<int>();
                    for (int i = 1; i <= _maxRows; ++i)
                    {
                        AvailableRowSpans.Add(i);
                        AvailableRows.Add(i);
                    }
                    OnPropertyChanged(nameof(AvailableRows));
                    OnPropertyChanged(nameof(AvailableRowSpans));
                }
                // Visible is always raised, because new bounds can change it even when the
                // position did not change.
                OnPropertyChanged(nameof(Visible));
            }

            public List<int> AvailableRows { get; private set; }
            public List<int> AvailableColumns { get; private set; }
            public List<int> AvailableRowSpans { get; private set; }
            public List<int> AvailableColumnSpans { get; private set; }

            /// <summary>
            /// A manual cell shows its member caption, or "(Undefined)" when none is set. An auto
            /// cell shows its sequence number.
            /// </summary>
            public string Caption => IsManual ? (_memberCaption ?? "(Undefined)") : ItemIndex.ToString();

            private Connection _conn;
            private string _hierarchy;
            private int _maxCols = 0;
            private int _maxRows = 0;
            private string _uniqueName;
            private string _memberCaption;


            public string UniqueName
            {
                get
                {
                    return _uniqueName;
                }
                set
                {
                    if (UniqueName != value)
                    {
                        // The caption starts as the unique name and is replaced by MEMBER_CAPTION
                        // when the lookup succeeds. Any exception is swallowed, which leaves the
                        // unique name on display.
                        _memberCaption = _uniqueName = value;
                        // Look up real members to display the caption
                        if (!string.IsNullOrEmpty(_uniqueName))
                        {
                            if (_conn != null)
                            {
                                try { _memberCaption = _ctx.DataEngine.GetMemberProp(_conn, _uniqueName, "MEMBER_CAPTION"); }
                                catch
                                {
                                }
                            }
                        }
                        OnPropertyChanged(nameof(UniqueName));
                        // Caption is raised here because it depends on the member caption.
                        OnPropertyChanged(nameof(Caption));
                    }
                }
            }

            private int _ItemIndex = 0;
            /// <summary>
            /// Index of this cell in the list
            /// </summary>
            public int ItemIndex
            {
                get => _ItemIndex;
                set
                {
                    if (ItemIndex != value)
                    {
                        _ItemIndex = value;
                        OnPropertyChanged(nameof(ItemIndex));
                        // Caption is raised here because an auto cell's caption is its ItemIndex.
                        OnPropertyChanged(nameof(Caption));
                    }
                }
            }

            private int _ColumnSpan = 0;
            /// <summary>
            /// Width of cell in columns
            /// </summary>
            public int ColumnSpan
            {
                get => _ColumnSpan;
                set
                {
                    if (ColumnSpan != value)
                    {
                        _ColumnSpan = value;
                        OnPropertyChanged(nameof(ColumnSpan));
                    }
                }
            }

            private int _RowSpan = 0;
            /// <summary>
            /// Height of cell in rows
            /// </summary>
            public int RowSpan
            {
                get => _RowSpan;
                set
                {
                    if (RowSpan != value)
                    {
                        _RowSpan = value;
                        OnPropertyChanged(nameof(RowSpan));
                    }
                }
            }

            /// <summary>
            /// Column, 1 based for users display.
            /// </summary>
            public int UserColumn
            {
                // This is the 1-based view of Column, so an unplaced auto cell at -1 displays 0.
                get => Column + 1;
                set => Column = value - 1;
            }

            private int _Column = 0;
            /// <summary>
            /// Column position of a cell
            /// </summary>
            public int Column
            {
                get => _Column;
                set
                {
                    if (Column != value)
                    {
                        _Column = value;
                        OnPropertyChanged(nameof(Column));
                        OnPropertyChanged(nameof(UserColumn));
                        // Visible and UserColumn are derived from Column, so they are raised with
                        // it.
                        OnPropertyChanged(nameof(Visible));
                    }
                }
            }

            /// <summary>
            /// Row 1 based display to the user.
            /// </summary>
            public int UserRow
            {
                get => Row + 1;
                set => Row = value - 1;
            }

            private int _row = 0;
            /// <summary>
            /// Row position of a cell
            /// </summary>
            public int Row
            {
                get => _row;
                set
                {
                    if (Row != value)
                    {
                        _row = value;
                        OnPropertyChanged(nameof(Row));
                        OnPropertyChanged(nameof(Visible));
                        OnPropertyChanged(nameof(UserRow));
                    }
                }
            }

            private bool _isManual = false;
            /// <summary>
            /// Whether this is a manual cell.  If false it is automatic.
            /// </summary>
            public bool IsManual
            {
                get => _isManual;
                set
                {
                    if (IsManual != value)
                    {
                        _isManual = value;
                        OnPropertyChanged(nameof(IsManual));
                        // Caption is raised because IsManual decides which source the caption
                        // uses.
                        OnPropertyChanged(nameof(Caption));
                    }
                }
            }

            public ICommand PickMember { get; set; }
        }
    }
}
