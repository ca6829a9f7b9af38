/*
 * Base control that lists a collection of tuples in a grid and edits the selected tuple's
 * dimensions and member selections in a slice editor. Subclasses supply the data by overriding
 * Tuples, AddNewTuple, RemoveAllTuples, GetDimensionality and SwapTuples. Init must run before the
 * control is used. The grid is bound to row wrappers that remember each tuple's position in
 * Tuples. Slice edits are cached per tuple as the user moves between rows. Deleted tuples are only
 * recorded, and they are removed from the collection when SaveChanges runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using Tuple = TalmeVio.Data.ReportDefinition.Tuple;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public partial class TupleCollectionControl : UserControl
    {
        #region members...

        protected WorkbookSet m_oWorkbookSet;
        protected Report m_oReport;
        /// <summary>
        /// Cache of the slice edited for each tuple the user has visited. SaveChanges writes these
        /// back onto the tuples.
        /// </summary>
        private Dictionary<Tuple, DimensionCollection> m_oAllItems;
        /// <summary>
        /// Tuples the user removed from the grid. They stay in the underlying collection until
        /// SaveChanges passes them to RemoveAllTuples.
        /// </summary>
        private List<Tuple> m_oDeletedItems;
        /// <summary>
        /// Row whose slice is currently shown in sliceItem. Its slice is stored in m_oAllItems
        /// before another row is loaded.
        /// </summary>
        private TupleRowItem m_oSelectedItem;

        /// <summary>
        /// Grid row wrapper. SourceIndex is the tuple's position in Tuples, counting deleted tuples
        /// too. For example, with Tuples [A, B, C] and B deleted, the grid shows A with index 0 and
        /// C with index 2.
        /// </summary>
        private class TupleRowItem : INotifyPropertyChanged
        {
            public TupleRowItem(Tuple t, int sourceIndex)
            {
                Tuple = t;
                SourceIndex = sourceIndex;

                UpdateDescription((t).ToString());
            }

            public void UpdateDescription(string desc)
            {
                Description = desc;
                // Raising PropertyChanged lets the bound BindingList refresh the Description cell
                // in the grid.
                OnPropertyChanged("Description");
            }

            public Tuple Tuple { get; private set; }
            public int SourceIndex { get; private set; }
            public string Description { get; private set; }

            public event PropertyChangedEventHandler PropertyChanged;

            // Create the OnPropertyChanged method to raise the event
            protected void OnPropertyChanged(string Name)
            {
                PropertyChangedEventHandler handler = PropertyChanged;

                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs(Name));
                }
            }
        }

        private BindingList<TupleRowItem> m_GridItemsSource;

        #endregion

        #region construction...

        public TupleCollectionControl()
        {
            InitializeComponent();
            // The constructor reads the virtual settings, so a subclass's overrides set the header
            // text, the dimensionality editing and whether the move buttons are visible.
            dgvcolTupleDescription.HeaderText = Description;
            sliceItem.AllowEditingDimensionality = AllowEditingDimensionality;
            if (!AllowReordering) butTupDown.Visible = butTupUp.Visible = false;
        }

        protected void Init(WorkbookSet oWorkbookSet, Report oReport)
        {
            m_oWorkbookSet = oWorkbookSet;
            m_oAllItems = new Dictionary<Tuple, DimensionCollection>();
            m_oDeletedItems = new List<Tuple>();
            m_oReport = oReport;

            // The binding list is attached before UpdateTupleList fills it, so the rows appear in
            // the grid as they are added.
            m_GridItemsSource = new BindingList<TupleRowItem>();
            dgvTuples.AutoGenerateColumns = false;
            dgvTuples.DataSource = m_GridItemsSource;

            sliceItem.InitSlice(oWorkbookSet, oReport.Connection);
            // The slice editor stays disabled until UpdateSliceItem loads a valid row.
            sliceItem.Enabled = false;

            UpdateTupleList();
        }

        #endregion

        #region members...

        /// <summary>
        /// Allow the user to add/remove members from the dimensionality (via the right-click menu in the member selector)
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual bool AllowEditingDimensionality
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Allow user to re-order the list
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual bool AllowReordering
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Allow tuples to be created without any dimensionality
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual bool AllowBlankDimensionality
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The base returns null. UpdateTupleList and SaveChanges enumerate this sequence, so a
        /// subclass must return a non-null sequence before Init is called.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual IEnumerable<Tuple> Tuples
        {
            get
            {
                return null;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual string Description
        {
            get
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Should be overriden, will add a new tuple to the underlying list, this will be retrieved by the Tuples property
        /// </summary>
        public virtual void AddNewTuple()
        {
            /* no op */
        }

        /// <summary>
        /// Should be overridden, will remove tuples from the list based on the tuples predicate
        /// </summary>
        public virtual void RemoveAllTuples(Predicate<Tuple> predicate)
        {
            /* no op */
        }

        /// <summary>
        /// Gets the dimensionality for a given tuple, usually returns the same for any tuple
        /// </summary>
        public virtual string[] GetDimensionality(Tuple tuple)
        {
            return null;
        }

        /// <summary>
        /// Should swap the tuples in the tuple collection, usually trivial
        /// </summary>
        /// <param name="a">index to swap</param>
        /// <param name="b">index to swap</param>
        public virtual void SwapTuples(int a, int b)
        {
            /* no op */
        }

        /// <summary>
        /// Used to update the bindings in the UI
        /// </summary>
        private void UpdateTupleList()
        {
            // Rebuilds all rows. The counter i advances for every tuple, including hidden deleted
            // ones, so SourceIndex stays aligned with positions in Tuples.
            m_GridItemsSource.Clear();
            int i = 0;
            foreach (Tuple t in Tuples)
            {
                if (!m_oDeletedItems.Contains(t))
                {
                    m_GridItemsSource.Add(new TupleRowItem(t, i));
                }
                i++;
            }
        }

        /// <summary>
        /// Updates the tuple list and calls RemoveAllTuples to update collection
        /// </summary>
        public virtual void SaveChanges()
        {
            // Stores the edits for the row now shown, which would otherwise exist only in
            // sliceItem.
            if (m_oSelectedItem != null)
                m_oAllItems[m_oSelectedItem.Tuple] = GetSlice();

            foreach (KeyValuePair<Tuple, DimensionCollection> oKV in m_oAllItems)
            {
                // Cache entries whose tuple is no longer in Tuples, compared with ==, are skipped.
                Tuple oTuple = Tuples.FirstOrDefault(tuple => tuple == oKV.Key);
                if (oTuple != null)
                {
                    var oDim = new List<string>();
                    var oSelection = new List<SelectionItem>();
                    foreach (var d in oKV.Value)
                    {
                        // Only dimensions with at least one member selection count, and only their
                        // first selection is used. For example, X holding x1 and x2 plus an empty
                        // Y gives Dimensionality [X] and Selections [x1].
                        if (d.MemberSelections.Count > 0)
                        {
                            oDim.Add(d.UniqueName);
                            oSelection.Add(d.MemberSelections.First().Item);
                        }
                    }

                    if (oDim.Count == 0)
                    {
                        // We don't want to load empty-tuple's, if they return default values as the underlying data remains in the collection
                        // and will be reloaded when the dialog is opened again
                        // So should delete the object from the tuple collection, but we only mark it for deletion at the end...
                        m_oDeletedItems.Add(oTuple);
                    }
                    else
                    {
                        oTuple.Dimensionality = oDim.ToArray();
                        oTuple.Selections.Clear();
                        oTuple.Selections.AddRange(oSelection);
                    }
                }
            }

            // All pending deletions are applied in one call to the subclass.
            RemoveAllTuples(tuple => m_oDeletedItems.Contains(tuple));

            // When blank tuples are not allowed, tuples whose dimensionality is null, empty or all
            // blank strings are also removed.
            if (!AllowBlankDimensionality)
                RemoveAllTuples(tuple => tuple.Dimensionality == null || tuple.Dimensionality.Length == 0 || tuple.Dimensionality.All(s => string.IsNullOrEmpty(s)));
        }


        /// <summary>
        /// Saves the outgoing row's slice first. It then loads the incoming tuple's cached slice,
        /// or builds one from the tuple's own selections and dimensionality on the first visit. An
        /// index outside the grid disables the editor and clears the selection.
        /// </summary>
        private void UpdateSliceItem(int index)
        {
            if (m_oSelectedItem != null)
                m_oAllItems[m_oSelectedItem.Tuple] = GetSlice();

            if (index > -1 && index < m_GridItemsSource.Count)
            {
                sliceItem.Enabled = true;
                TupleRowItem row = m_GridItemsSource[index];
                Tuple t = row.Tuple;

                DimensionCollection oDims;
                if (!m_oAllItems.TryGetValue(t, out oDims))
                {
                    sliceItem.SetupSlice(t.Selections, GetDimensionality(t));
                    oDims = GetSlice();
                }
                else
                {
                    sliceItem.Slice = oDims;
                }
                m_oAllItems[t] = oDims;
                m_oSelectedItem = row;
            }
            else
            {
                sliceItem.Enabled = false;
                m_oSelectedItem = null;
            }
        }

        private void dgvTuples_RowEnter(object sender, DataGridViewCellEventArgs e)
        {
            // Entering a row switches the slice editor to that row.
            UpdateSliceItem(e.RowIndex);
        }

        private void butClear_Click(object sender, EventArgs e)
        {
            // Every visible tuple is marked for deletion, and the removal takes effect at
            // SaveChanges.
            m_oDeletedItems.AddRange(m_GridItemsSource.Select((row) => row.Tuple));

            m_GridItemsSource.Clear();
            // m_oSelectedItem is cleared before UpdateSliceItem, so the slice of a row just
            // deleted is not written back into the cache.
            m_oSelectedItem = null;
            UpdateSliceItem(-1);
        }

        private void butNewTuple_Click(object sender, EventArgs e)
        {
            AddNewTuple();
            UpdateTupleList();
            // The grid is rebuilt from Tuples, which puts the tuple that AddNewTuple added as the
            // last row; that row is selected and loaded into the editor.
            int i = dgvTuples.Rows.Count - 1;
            dgvTuples.CurrentCell = dgvTuples.Rows[i].Cells[0];
            dgvTuples.Rows[i].Selected = true;
            UpdateSliceItem(i);
        }

        private void dgvTuples_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Column 1 holds the delete button. A RowIndex below 0 means the header was clicked.
            if (e.ColumnIndex == 1 && e.RowIndex >= 0)
            {
                m_oDeletedItems.Add(m_GridItemsSource[e.RowIndex].Tuple);
                // Removing the row leaves the other rows' SourceIndex values unchanged, because
                // deleted tuples still sit in Tuples.
                m_GridItemsSource.RemoveAt(e.RowIndex);
            }
        }
        private void sliceItem_SliceChanged(object sender, SliceControl.SliceChangedEventArgs e)
        {
            // Applies only when a current row exists, the change names both a dimension and a
            // selection, and the row index is still inside the bound list.
            if (dgvTuples.CurrentRow != null && e.SelectionItem != null && e.Dimension != null &&
                dgvTuples.CurrentRow.Index < m_GridItemsSource.Count)
            {
                TupleRowItem row = m_GridItemsSource[dgvTuples.CurrentRow.Index];

                // The tuple's selections are rebuilt at once from the whole slice, using the first
                // selection of each dimension, so the Description shown matches the editor.
                // Dimensionality itself is only written in SaveChanges.
                row.Tuple.Selections.Clear();
                foreach (Dimension d in GetSlice())
                {
                    if (d.MemberSelections.Count > 0)
                        row.Tuple.Selections.Add(d.MemberSelections[0].Item);
                }
                row.UpdateDescription((row.Tuple).ToString());
            }
        }

        private void butTupDown_Click(object sender, EventArgs e)
        {
            DataGridViewSelectedRowCollection oColl = dgvTuples.SelectedRows;

            // Moving needs exactly one selected row and stops at the last row.
            if (oColl.Count == 1)
            {
                int i = oColl[0].Index;
                if (i < (dgvTuples.Rows.Count - 1))
                {
                    SwapGridTuples(i, i + 1);
                }
            }
        }

        private void butTupUp_Click(object sender, EventArgs e)
        {
            DataGridViewSelectedRowCollection oColl = dgvTuples.SelectedRows;

            if (oColl.Count == 1)
            {
                int i = oColl[0].Index;
                if (i > 0)
                {
                    // The top row cannot move up, since i must be greater than 0.
                    SwapGridTuples(i, i - 1);
                }
            }
        }

        /// <summary>
        /// Swaps by source positions rather than grid positions, because deleted tuples leave gaps.
        /// For example, with rows A(0) and C(2), moving C up swaps Tuples indices 2 and 0. The grid
        /// is then rebuilt, and the moved tuple, now at row b, is reselected and loaded.
        /// </summary>
        public void SwapGridTuples(int a, int b)
        {
            SwapTuples(m_GridItemsSource[a].SourceIndex, m_GridItemsSource[b].SourceIndex);

            UpdateTupleList();

            dgvTuples.CurrentCell = dgvTuples.Rows[b].Cells[0];
            dgvTuples.Rows[b].Selected = true;
            UpdateSliceItem(b);
        }

        /// <summary>
        /// Subclasses can override this to change the slice stored for each tuple.
        /// </summary>
        protected virtual DimensionCollection GetSlice()
        {
            return sliceItem.Slice;
        }
    }
}
