namespace TalmeVio.Excel.UserInterface.Controls
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;

    using TalmeVio.Collections;
    using TalmeVio.Excel.Model;
    using TalmeVio.Excel.UserInterface.Controls.Excel;
    using TalmeVio.Excel.UserInterface.Forms;
    using TalmeVio.Excel.UserInterface.Properties;
    using TalmeVio.Model;
    using TalmeVio.Resources;
    using TalmeVio.View;
    using TalmeVio.ViewModel;
    using Workbook = TalmeVio.Excel.Model.Workbook;
    using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

    using static TalmeVio.Model.Grid;

    /// <summary>
    /// Control to manage named ranges of a source
    /// </summary>
    public abstract partial class LinkedNamedRangeEditor<TLinkType> : UserControl
        where TLinkType : struct, IFormattable, IConvertible, IComparable
    {
        /// <summary>
        /// The named range name column
        /// </summary>
        private const int NR_NAME_COL = 0;

        /// <summary>
        /// The named range description column
        /// </summary>
        private const int NR_DESC_COL = 1;

        /// <summary>
        /// The named range edit button column
        /// </summary>
        private const int NR_EDIT_COL = 2;

        /// <summary>
        /// The named range delete button column
        /// </summary>
        private const int NR_DEL_COL = 3;

        /// <summary>
        /// The workbook set.
        /// </summary>
        protected WorkbookSet? _wbs;

        /// <summary>
        /// The workbook.
        /// </summary>
        protected Workbook? _wb;

        /// <summary>
        /// The linked named range collection.
        /// </summary>
        protected LinkedNamedRangeCollection<TLinkType>? _names;

        /// <summary>
        /// The named range items.
        /// </summary>
        private BindingList<NamedRangeItem> _namedRanges;

        /// <summary>
        /// Add button
        /// </summary>
        private System.Windows.Forms.Button btnNamedRangeAdd;

        /// <summary>
        /// Grid of the named ranges
        /// </summary>
        private BufferedDataGridView dgvNamedRanges;

        private System.Windows.Forms.DataGridViewTextBoxColumn dgvcolNamedRangeName;
        private System.Windows.Forms.DataGridViewTextBoxColumn dgvcolNamedRangeDescription;
        private System.Windows.Forms.DataGridViewButtonColumn dgvcolNamedRangeEdit;
        private DataGridViewImageButtonColumn dgvcolNamedRangeDelete;
        private System.Windows.Forms.Panel panel1;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer? components = null;

        /// <summary>
        /// Initialise a new instance of the <see cref="LinkedNamedRangeEditor{TNamedRangeType}"/> class.
        /// </summary>
        public LinkedNamedRangeEditor()
        {
            InitializeComponent();

            // The columns and their DataPropertyName values come from the designer. Without this
            // line, binding would also add a column for every public property of NamedRangeItem.
            dgvNamedRanges.AutoGenerateColumns = false;
        }

        /// <summary>
        /// Initialize the control
        /// </summary>
        /// <param name="wbs">The workbook set</param>
        /// <param name="wb">The workbook</param>
        /// <param name="names">The linked named range collection.</param>
        protected void Init(WorkbookSet wbs, Workbook wb, LinkedNamedRangeCollection<TLinkType> names)
        {
            _wbs = wbs;
            _wb = wb;
            _names = names;

            // The fields are set before the list is filled so that step works on this workbook and
            // collection.
            PopulateNamedRanges();
        }

        /// <summary>
        /// Fills the grid with one item per linked named range of the collection, each with its description.
        /// </summary>
        private void PopulateNamedRanges()
        {
            _namedRanges = new BindingList<NamedRangeItem>();
            foreach (var nr in _names!)
            {
                var item = new NamedRangeItem(nr);
                UpdateItem(item);
                _namedRanges.Add(item);
            }
            dgvNamedRanges.DataSource = _namedRanges;
        }

        /// <summary>
        /// Handle the edit buttons being clicked
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">The event data</param>
        private void dgvNamedRanges_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // These column indexes follow the designer's column order: name 0, description 1, edit
            // 2, delete 3. Clicks in the name and description columns do nothing.
            if (e.ColumnIndex == NR_EDIT_COL && e.RowIndex >= 0)
            {
                var item = _namedRanges[e.RowIndex];
                // The description is refreshed only when the editor reports OK.
                if (EditNamedRange(item.NamedRange))
                {
                    UpdateItem(item);
                }
            }
            else if (e.ColumnIndex == NR_DEL_COL && e.RowIndex >= 0)
            {
                if (MessageBox.Show(TextResources.GetString("deleteNamedRangeCheck"), TextResources.GetString("TalmeVio"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // This removes the row from the list only. The linked collection is unchanged
                    // until UpdateNamedRanges is called.
                    _namedRanges.RemoveAt(e.RowIndex);
                }
            }
        }

        /// <summary>
        /// Handles the add button being selected
        /// </summary>
        /// <param name="sender">event source</param>
        /// <param name="e">event arguments</param>
        private void btnNamedRangeAdd_Click(object? sender, EventArgs e)
        {
            // The new range joins the list only if the editor returns OK. Otherwise it is dropped.
            var nr = new LinkedNamedRange<TLinkType>();
            if (EditNamedRange(nr))
            {
                var item = new NamedRangeItem(nr);
                // The description is set before Add, so the new row shows its text as soon as it
                // appears.
                UpdateItem(item);
                _namedRanges!.Add(item);
            }
        }

        /// <summary>
        /// Update the underlying named range collection
        /// with the latest edits.
        /// </summary>
        public void UpdateNamedRanges()
        {
            // The collection is rebuilt from the list in display order. Additions, edits and
            // deletions made in the grid reach it only through this call. Init must have run
            // first.
            _names!.Clear();
            _names.AddRange(_namedRanges!.Select(nr => nr.NamedRange));
        }

        /// <summary>
        /// Gets the value from the IVariable, 
        /// using a default value if the range is invalid.
        /// </summary>
        /// <typeparam name="T">The type of variable</typeparam>
        /// <param name="v">The variable</param>
        /// <returns>The value</returns>
        public static T? TryGetVariableValue<T>(IVariable<T> v)
        {
            // Only range-backed variables are checked. An invalid range returns default(T), for
            // example 0 for int or null for a string, instead of reading Value.
            if (v is TalmeVio.Model.IRangeVariable rv)
            {
                // A range-backed variable is assumed to have a non-null Range.
                if (!rv.Range!.IsValid)
                {
                    return default(T);
                }
            }

            return v.Value;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            this.btnNamedRangeAdd = new System.Windows.Forms.Button();
            this.dgvNamedRanges = new BufferedDataGridView();
            this.dgvcolNamedRangeName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dgvcolNamedRangeDescription = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dgvcolNamedRangeEdit = new System.Windows.Forms.DataGridViewButtonColumn();
            this.dgvcolNamedRangeDelete = new DataGridViewImageButtonColumn();
            this.panel1 = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.dgvNamedRanges)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnNamedRangeAdd
            // 
            this.btnNamedRangeAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnNamedRangeAdd.Location = new System.Drawing.Point(0, 3);
            this.btnNamedRangeAdd.Name = "btnNamedRangeAdd";
            this.btnNamedRangeAdd.Size = new System.Drawing.Size(75, 23);
            this.btnNamedRangeAdd.TabIndex = 3;
            this.btnNamedRangeAdd.Text = "Add";
            this.btnNamedRangeAdd.UseVisualStyleBackColor = true;
            this.btnNamedRangeAdd.Click += new System.EventHandler(this.btnNamedRangeAdd_Click);
            // 
            // dgvNamedRanges
            // 
            this.dgvNamedRanges.AllowUserToAddRows = false;
            this.dgvNamedRanges.AllowUserToDeleteRows = false;
            this.dgvNamedRanges.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvNamedRanges.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.dgvcolNamedRangeName,
            this.dgvcolNamedRangeDescription,
            this.dgvcolNamedRangeEdit,
            this.dgvcolNamedRangeDelete});
            this.dgvNamedRanges.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvNamedRanges.Location = new System.Drawing.Point(0, 0);
            this.dgvNamedRanges.Name = "dgvNamedRanges";
            this.dgvNamedRanges.ReadOnly = true;
            this.dgvNamedRanges.RowHeadersVisible = false;
            this.dgvNamedRanges.Size = new System.Drawing.Size(364, 149);
            this.dgvNamedRanges.TabIndex = 2;
            this.dgvNamedRanges.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvNamedRanges_CellContentClick);
            // 
            // dgvcolNamedRangeName
            // 
            this.dgvcolNamedRangeName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.dgvcolNamedRangeName.DataPropertyName = "Name";
            this.dgvcolNamedRangeName.HeaderText = "Name";
            this.dgvcolNamedRangeName.Name = "dgvcolNamedRangeName";
            this.dgvcolNamedRangeName.ReadOnly = true;
            // 
            // dgvcolNamedRangeDescription
            // 
            this.dgvcolNamedRangeDescription.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.dgvcolNamedRangeDescription.DataPropertyName = "Description";
            this.dgvcolNamedRangeDescription.HeaderText = "Range";
            this.dgvcolNamedRangeDescription.Name = "dgvcolNamedRangeDescription";
            this.dgvcolNamedRangeDescription.ReadOnly = true;
            // 
            // dgvcolNamedRangeEdit
            // 
            this.dgvcolNamedRangeEdit.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.dgvcolNamedRangeEdit.HeaderText = "Edit";
            this.dgvcolNamedRangeEdit.Name = "dgvcolNamedRangeEdit";
            this.dgvcolNamedRangeEdit.ReadOnly = true;
            this.dgvcolNamedRangeEdit.Text = "...";
            this.dgvcolNamedRangeEdit.UseColumnTextForButtonValue = true;
            this.dgvcolNamedRangeEdit.Width = 40;
            // 
            // dgvcolNamedRangeDelete
            // 
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle1.Padding = new System.Windows.Forms.Padding(1, 1, 2, 2);
            this.dgvcolNamedRangeDelete.DefaultCellStyle = dataGridViewCellStyle1;
            this.dgvcolNamedRangeDelete.HeaderText = "";
            this.dgvcolNamedRangeDelete.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.delete2;
            this.dgvcolNamedRangeDelete.MinimumWidth = 21;
            this.dgvcolNamedRangeDelete.Name = "dgvcolNamedRangeDelete";
            this.dgvcolNamedRangeDelete.ReadOnly = true;
            this.dgvcolNamedRangeDelete.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.dgvcolNamedRangeDelete.Width = 21;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnNamedRangeAdd);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 123);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(364, 26);
            this.panel1.TabIndex = 4;
            // 
            // LinkedNamedRangeEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.dgvNamedRanges);
            this.Name = "LinkedNamedRangeEditor";
            this.Size = new System.Drawing.Size(364, 149);
            ((System.ComponentModel.ISupportInitialize)(this.dgvNamedRanges)).EndInit();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #region eventandmethods

        /// <summary>
        /// Update the item description
        /// </summary>
        /// <param name="nr">Named Range Item</param>
        protected abstract void UpdateItem(NamedRangeItem nr);

        /// <summary>
        /// Edit the named range
        /// </summary>
        /// <param name="nr">The named range</param>
        /// <returns>If OK</returns>
        protected abstract bool EditNamedRange(LinkedNamedRange<TLinkType> nr);

        #endregion
        #region Inner Helper Class

        /// <summary>
        /// Wrapper around named range to provide data binding notifications
        /// </summary>
        protected class NamedRangeItem : INotifyPropertyChanged
        {
            /// <summary>
            /// Description.
            /// </summary>
            public string _description;

            /// <summary>
            /// Initialise a new instance of the <see cref="NamedRangeItem"/> class
            /// </summary>
            /// <param name="nr">The named range</param>
            public NamedRangeItem(LinkedNamedRange<TLinkType> nr)
            {
                // Description stays unset until Update is called.
                this.NamedRange = nr;
            }

            /// <summary>
            /// Gets the named range
            /// </summary>
            public LinkedNamedRange<TLinkType> NamedRange { get; private set; }

            /// <summary>
            /// Update the description
            /// </summary>
            /// <param name="desc">The revised description</param>
            public void Update(string desc)
            {
                Description = desc;
                // Reassigning Name to itself raises PropertyChanged for Name. The bound grid then
                // redraws the name cell too, for example after the editor renamed the range on
                // NamedRange directly.
                Name = Name;
            }

            /// <summary>
            /// Notify of change of the property
            /// </summary>
            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// Notify of changes
            /// </summary>
            /// <param name="prop">The prop that was changed</param>
            protected void OnPropertyChanged(string prop)
            {
                // The BindingList passes these notifications on as item changes, which is how the
                // grid knows to redraw a row.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
            }

            /// <summary>
            /// Gets or sets the name of the named range
            /// </summary>
            public string Name
            {
                // The name is read through from the wrapped range, so it always matches the
                // range's current name.
                get { return NamedRange.Name!; }
                set
                {
                    NamedRange.Name = value;
                    OnPropertyChanged("Name");
                }
            }

            /// <summary>
            /// Gets or sets the description
            /// </summary>
            public string Description
            {
                get { return _description; }
                set
                {
                    // The description is held only here. It is not stored on the named range.
                    _description = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Named range editor for the ranges linked to a report grid.
    /// </summary>
    public class LinkedNamedRangeEditorGrid : LinkedNamedRangeEditor<NamedRangeTypes>
    {
        private Grid _grd;

        public void Init(WorkbookSet wbs, Workbook wb, Grid grd)
        {
            // The grid is stored before base.Init so that UpdateItem already has it when the list
            // is filled.
            _grd = grd;
            // The grid's own NamedRanges collection is what UpdateNamedRanges later rewrites.
            base.Init(wbs, wb, _grd.NamedRanges);
        }

        protected override void UpdateItem(NamedRangeItem nr)
        {
            // The description uses the data engine and the connection of the grid's report. Init
            // must have run first.
            nr.Update(GenerateDescription(nr.NamedRange, _wbs!.DataEngine, _grd.Report.Connection));
        }

        private string GenerateDescription(LinkedNamedRange<NamedRangeTypes> nr, Data.DataEngine de, Data.Connection conn)
        {
            // The caption provider is looked up again on every call.
            var captionProvider = ServiceProvider.Current.GetInstance<TalmeVio.View.ICaptionProvider>();

            return captionProvider.GetCaption(nr, de, conn);
        }

        protected override bool EditNamedRange(LinkedNamedRange<NamedRangeTypes> nr)
        {
            // The using declaration disposes the dialog when this method returns.
            using var grdForm = new GridNamedRangeForm(_wbs!, _grd!, nr);

            var result = grdForm.ShowDialog(this);

            // Only OK counts as an accepted edit. Cancel or closing the dialog returns false.
            return result == DialogResult.OK;
        }
    }
}
