/*
 * Replaces the base range picker's text box with a combo where the user can type text, pick an
 * Excel range, choose an existing worksheet slicer, or create a new slicer from a SQL query. The
 * list opens with a "new slicer" entry, then a "published" entry when the license allows SQL
 * design, then the cached existing slicers; _slicersOffset counts the fixed entries before the
 * cache. _selectionType records whether text, a range or a slicer was chosen last, and
 * SelectedItem turns that into the matching IVariable. Creating a slicer adds it to a worksheet,
 * inserts its control, rebuilds the list and selects it, with _addingNew suppressing reentry.
 * InitExcelRangeSlicerPicker must run before the list has any entries.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.Relational;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Resources;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class ExcelRangeSlicerPicker : ExcelRangePicker
    {
        private Workbook _workbook;
        /// <summary>
        /// Handed to the query picker in CreateNewSlicer; null unless SetDefaultConnection was
        /// called.
        /// </summary>
        private RelationalConnection _defaultConn;

        /// <summary>
        /// Left out of the list at the next rebuild; setting it does not rebuild the list.
        /// </summary>
        private DimensionSlicer _excludedSlicer;

        /// <summary>
        /// Existing slicers in list order; cache index i corresponds to combo index i +
        /// _slicersOffset.
        /// </summary>
        private ComboItem[] _slicersCache;

        /// <summary>
        /// True while CreateNewSlicer's result is being added, so index changes raised by
        /// rebuilding and reselecting do not start another creation.
        /// </summary>
        private bool _addingNew;


        private System.Windows.Forms.ComboBox cboSelection;

        private enum SelectionType
        {
            Text,
            Range,
            Slicer,
        }

        /// <summary>
        /// Written by OnTextChanged, OnRangeSelected and OnSlicerSelected, and read by
        /// GetSelectedItem.
        /// </summary>
        private SelectionType _selectionType = SelectionType.Text;

        private bool m_blnShowTextBox = true;
        /// <summary>
        /// Fixed entries before the cached slicers: 1 for the "new" entry, raised to 2 when the
        /// "published" entry is added.
        /// </summary>
        private int _slicersOffset = 1;

        public ExcelRangeSlicerPicker()
        {
            InitializeComponent();
            // Assigns base.ShowTextbox rather than the override, so the base text box is hidden
            // while cboSelection stays visible.
            base.ShowTextbox = false;
        }

        /// <summary>
        /// List entry: a null description becomes fixed text, and the two factory entries carry no
        /// slicer and are told apart by their flags.
        /// </summary>
        private class ComboItem
        {
            public ComboItem(DimensionSlicer slicer, string description)
            {
                Slicer = slicer;
                Description = description ?? "no name";
            }

            public static ComboItem GetNewSlicerItem()
            {
                return new ComboItem(null, TextResources.GetString("newSlicerComboItem")) { IsNewSlicerItem = true };
            }

            public static ComboItem GetPublishedSlicerItem()
            {
                return new ComboItem(null, TextResources.GetString("newSlicerPublishedComboItem")) { IsPublishedSlicerItem = true };
            }

            public DimensionSlicer Slicer { get; private set; }

            public string Description { get; private set; }

            public bool IsNewSlicerItem { get; private set; }

            public bool IsPublishedSlicerItem { get; private set; }



            public override string ToString()
            {
                return Description;
            }
        }

        /// <summary>
        /// Both overloads run the base initialization, store the workbook, and then build the list,
        /// which needs the workbook.
        /// </summary>
        public void InitExcelRangeSlicerPicker(WorkbookSet oWorkbookSet, Workbook workbook, bool blnNoDefaultSelection)
        {
            InitExcelRangePicker(oWorkbookSet, blnNoDefaultSelection);
            _workbook = workbook;

            UpdateSlicers();
        }

        public void InitExcelRangeSlicerPicker(WorkbookSet oWorkbookSet, Workbook workbook)
        {
            InitExcelRangePicker(oWorkbookSet);
            _workbook = workbook;

            UpdateSlicers();
        }

        protected override void PostInit()
        {
            base.PostInit();
        }

        public override bool ShowTextbox
        {
            get { return m_blnShowTextBox; }
            set
            {
                m_blnShowTextBox = value;
                // Toggles the combo, which stands in for the hidden base text box.
                cboSelection.Visible = value;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override string TypedText
        {
            // Text is read from the combo; the setter writes both the base and the combo so the
            // two agree.
            get { return cboSelection.Text; }
            set
            {
                base.TypedText = value;
                cboSelection.Text = value;
            }
        }


        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new DimensionSlicer SelectedSlicer
        {
            get { return GetSelectedSlicer(); }
            set { SetSelectedSlicer(value); }
        }


        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new IVariable SelectedItem
        {
            get { return GetSelectedItem(); }
            set { SetSelectedItem(value); }
        }

        /// <summary>
        /// Redirects the base class's text selection to the combo.
        /// </summary>
        protected override void SelectText(int start, int length)
        {
            cboSelection.Select(start, length);
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public DimensionSlicer ExcludedSlicer 
        {
            get { return _excludedSlicer; }
            set { _excludedSlicer = value; }
        }


        public void SetDefaultConnection(RelationalConnection conn)
        {
            _defaultConn = conn;
        }



        private void UpdateSlicers()
        {
            // Clearing happens first, so with no workbook the list stays empty and the cache keeps
            // its old contents.
            cboSelection.Items.Clear();
            if (_workbook == null)
                return;

            cboSelection.Items.Add(ComboItem.GetNewSlicerItem());
            // Example: with SQL design allowed the list is [new, published, s0, s1, ...], so
            // cached slicer s0 sits at combo index 2.
            if (WorkbookSet.LicenseCheck.CanDesignSQL)
            {
                _slicersOffset = 2;
                cboSelection.Items.Add(ComboItem.GetPublishedSlicerItem());
            }
            cboSelection.Items.AddRange(GetSqlSlicers());
        }



        private ComboItem[] GetSqlSlicers()
        {
            // Flattens every worksheet's slicers, drops ExcludedSlicer by reference, and builds
            // one entry per slicer with its caption.
            _slicersCache = _workbook.Worksheets.SelectMany(sheet => sheet.DimensionSlicers, (sheet, slicer) => new { sheet, slicer })
                                         .Where(a => a.slicer != ExcludedSlicer)
                                         .Select(a => new ComboItem(a.slicer, a.slicer.GetCaption(_workbook))).ToArray();
            return _slicersCache;
        }

        private DimensionSlicer GetSelectedSlicer()
        {
            var item = cboSelection.SelectedItem as ComboItem;
            return (item == null) ? null : item.Slicer;
        }

        private void SetSelectedSlicer(DimensionSlicer slicer)
        {            
            // Before the first build there is nothing to match, so the call does nothing.
            if (_slicersCache == null)
                return;

            // Matches by reference; with no match, neither the selection nor _selectionType
            // changes.
            for (int i = 0; i < _slicersCache.Length; i++ )
            {
                if ((_slicersCache[i].IsNewSlicerItem == false) && (_slicersCache[i].IsPublishedSlicerItem == false) && (_slicersCache[i].Slicer == slicer))
                {
                    // Setting SelectedIndex raises SelectedIndexChanged, which
                    // HandlerSlicerSelected receives unless _addingNew is set.
                    cboSelection.SelectedIndex = i + _slicersOffset;
                    OnSlicerSelected(EventArgs.Empty);
                    return;
                }
            }

        }


        /// <summary>
        /// Builds a new variable on each call; it returns null for an invalid or missing range or
        /// an empty slicer selection.
        /// </summary>
        private IVariable GetSelectedItem()
        {
            switch (_selectionType)
            {
                case SelectionType.Text:
                    return new StringVariable(cboSelection.Text);
                case SelectionType.Range:
                    if (SelectionRange != null && SelectionRange.IsValid)
                    {
                        return new TalmeVio.Model.StringRangeVariable(SelectionRange);
                    }                    
                    break;
                case SelectionType.Slicer:
                    var slicer = GetSelectedSlicer();
                    if (slicer != null)
                    {
                        // Date slicers yield a date-time variable; every other slicer type yields
                        // a string variable.
                        if (slicer.SlicerType == DimensionSlicer.DimensionSlicerType.Date)
                        {
                            return new TalmeVio.Model.DimensionSlicerDateTimeVariable(_workbook, slicer);
                        }
                        else
                        {
                            return new TalmeVio.Model.DimensionSlicerStringVariable(_workbook, slicer);
                        }
                    }
                    break;
            }

            return null;
        }

        /// <summary>
        /// Type tests run in order, so a value matching more than one takes the first branch; null
        /// or any other type clears the text.
        /// </summary>
        private void SetSelectedItem(IVariable value)
        {
            if (value is StringVariable)
            {
                cboSelection.Text = ((StringVariable) value).Value;
            }
            else if (value is TalmeVio.Model.IRangeVariable)
            {
                SetSelection(((TalmeVio.Model.IRangeVariable)value).Range);
            }
            else if (value is TalmeVio.Model.DimensionSlicerVariable)
            {
                SetSelectedSlicer(((TalmeVio.Model.DimensionSlicerVariable) value).Slicer);
            }
            else
                cboSelection.Text = null;            
        }



        /// <summary>
        /// SelectedIndexChanged handler: an existing slicer is reported, while either fixed entry
        /// starts creating a new slicer.
        /// </summary>
        private void HandlerSlicerSelected(object sender, System.EventArgs e)
        {
            if (_addingNew)
                return;

            ComboItem item = cboSelection.SelectedItem as ComboItem;
            if (item != null)
            {
                DimensionSlicer slicer = item.Slicer;
                if (item.IsNewSlicerItem || item.IsPublishedSlicerItem)
                {
                    try
                    {
                        _addingNew = true;

                        // Without the SQL design license, the "new" entry is also limited to
                        // published queries.
                        bool publishedQueriesOnly = item.IsPublishedSlicerItem || ! WorkbookSet.LicenseCheck.CanDesignSQL;

                        // Returns null when the user cancels; the finally block still clears
                        // _addingNew.
                        slicer = CreateNewSlicer(publishedQueriesOnly);
                        if (slicer == null)
                        {
                            // User has cancelled
                            return;
                        }
                        // The rebuild puts the new slicer into the cache, then selecting it
                        // reports the choice through OnSlicerSelected even though the index change
                        // itself is ignored.
                        UpdateSlicers();
                        SetSelectedSlicer(slicer);
                    }
                    finally
                    {
                        _addingNew = false;
                    }
                }
                else
                {
                    // existing slicer was selected
                    OnSlicerSelected(EventArgs.Empty);
                }                
            }
        }

        private DimensionSlicer CreateNewSlicer(bool publishedQueriesOnly)
        {
            string name;
            Model.Range queryRange;

            SqlQuery query = Forms.TableQueryTypePicker.NewSqlQuery(WorkbookSet, _workbook, _defaultConn, publishedQueriesOnly, out name, out queryRange, 2);

            if (query == null)
                return null;

            // Prompts for a name when the query picker supplied none; cancelling or entering blank
            // text aborts with null.
            if (string.IsNullOrEmpty(name))
            {
                using (Forms.PromptText promptForm = new Forms.PromptText("newSlicerNamePrompt"))
                {
                    if (promptForm.ShowDialog(FindForm()) != DialogResult.OK || String.IsNullOrWhiteSpace(promptForm.Result))
                    {
                        return null;
                    }
                    name = promptForm.Result;
                }
            }
        

            // For published queries the user picks the target range on the sheet while forms are
            // hidden; an invalid or missing range aborts.
            if (publishedQueriesOnly)
            {
                queryRange = ExcelUserInterfaces.ShowRangePickerPromptWhileHidingForms(
                    ParentForm,
                    this.WorkbookSet,
                    "",
                    true,
                    false
                );
                if (queryRange == null || !queryRange.IsValid)
                {
                    return null;
                }
            }
            // The Excel range's position and size become the slicer's bounds.
            Microsoft.Office.Interop.Excel.Range excelRange = queryRange.ExcelRange;

            // Both sheets are ensured before the slicer is stored.
            _workbook.CreateHiddenSheet("@@TALMEVIODEFS@@");
            WorkbookSet.EnsureFormatSheetExists(_workbook);

            DimensionSlicer newSlicer = new DimensionSlicer()
            {
                DataSourceType = DataSourceTypes.TableQuery,
                Query = query,
                SlicerType = DimensionSlicer.DimensionSlicerType.DropDownList,
                Name = name,
                Left = (float)(double)excelRange.Left,
                Top = (float)(double)excelRange.Top,
                Width = (float)(double)excelRange.Width,
                Height = (float)(double)excelRange.Height,
            };

            // Defaults are applied after the initializer has set the fields above.
            DimensionSlicer.SetDefaults(newSlicer, WorkbookSet.UserSettings.SlicerDefaults);
            // Adding to the worksheet's collection makes the slicer appear in the next
            // GetSqlSlicers call.
            queryRange.Worksheet.DimensionSlicers.Add(newSlicer);

            TalmeVio.ViewModel.Interfaces.IDimensionSlicer slicerComponent = AddDimensionSlicerControl(
                    WorkbookSet.GetWorkbook(),
                    queryRange.Worksheet,
                    newSlicer,
                    new RectangleF((float)newSlicer.Left, (float)newSlicer.Top, (float)newSlicer.Width, (float)newSlicer.Height),
                    true);

            slicerComponent.SlicerTypeChanged();


            return newSlicer;
        }




        /// <summary>
        /// Resolves a new slicer view from the service provider and inserts it; an empty rectangle
        /// uses InsertWpf's overload without position, otherwise it is placed on the sheet. The
        /// slicer is assigned before SetObjects and the refresh, and SetInitialSelection chooses
        /// which refresh runs.
        /// </summary>
        private TalmeVio.ViewModel.Interfaces.IDimensionSlicer AddDimensionSlicerControl(TalmeVio.Model.Workbook oWB, TalmeVio.Excel.Model.Worksheet oSheet, DimensionSlicer oSel, System.Drawing.RectangleF oPos, bool SetInitialSelection)
        {
            TalmeVio.ViewModel.Interfaces.IDimensionSlicer retVal = ServiceProvider.Current.GetInstance<TalmeVio.ViewModel.Interfaces.IDimensionSlicer>();

            Controls.Excel.IExcelWPFContainer container = null;

            if (oPos == System.Drawing.RectangleF.Empty)
            {
                container = TalmeVio.Excel.UserInterface.Controls.Excel.ExcelResizeableControl.InsertWpf(retVal);
            }
            else
            {
                container = TalmeVio.Excel.UserInterface.Controls.Excel.ExcelResizeableControl.InsertWpf(
                    retVal, oPos, oSheet, oSel);
            }


            retVal.Slicer = oSel;

            container.SetObjects(WorkbookSet, oWB);



            if (SetInitialSelection)
            {
                retVal.RefreshSlicerWithInitialSelection(false);
            }
            else
            {
                retVal.RefreshSlicer();
            }

            return retVal;
        }





        /// <summary>
        /// The type is set before the events fire, so SelectionChanged handlers reading
        /// SelectedItem get a range variable.
        /// </summary>
        protected override void OnRangeSelected(System.EventArgs e)
        {
            _selectionType = SelectionType.Range;

            base.OnRangeSelected(e);
            OnSelectionChanged(e);
        }

        /// <summary>
        /// The type is set before the events fire, so handlers reading SelectedItem get a string
        /// variable of the combo text.
        /// </summary>
        protected override void OnTextChanged(System.EventArgs e)
        {
            _selectionType = SelectionType.Text;

            base.OnTextChanged(e);        
            OnSelectionChanged(e);
        }


        #region Events

        public event EventHandler SlicerSelected;
        /// <summary>
        /// Marks a slicer selection before raising SlicerSelected and then SelectionChanged, so
        /// both see a slicer variable.
        /// </summary>
        protected virtual void OnSlicerSelected(EventArgs e)
        {
            _selectionType = SelectionType.Slicer;

            var handler = SlicerSelected;
            if (handler != null) handler(this, e);

            // Treat setting a selected slicer as an update of the selection.
            OnSelectionChanged(e);
        }


        public event EventHandler SelectionChanged;
        protected virtual void OnSelectionChanged(EventArgs e)
        {
            var handler = SelectionChanged;
            if (handler != null) handler(this, e);
        }




        #endregion Events

        #region clean up
        /// <summary>
        /// Disposes the designer's component container, when one exists, before the base cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.cboSelection = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // cboSelection
            // 
            this.cboSelection.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cboSelection.FormattingEnabled = true;
            this.cboSelection.Location = new System.Drawing.Point(0, 0);
            this.cboSelection.Name = "cboSelection";
            this.cboSelection.Size = new System.Drawing.Size(281, 21);
            this.cboSelection.TabIndex = 0;
            this.cboSelection.TextChanged += new System.EventHandler(this.HandleTextChanged);
            this.cboSelection.KeyDown += new System.Windows.Forms.KeyEventHandler(this.HandleKeyDown);
            this.cboSelection.SelectedIndexChanged += new System.EventHandler(this.HandlerSlicerSelected);
            // 
            // ExcelRangeSlicerPicker
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Controls.Add(this.cboSelection);
            this.Name = "ExcelRangeSlicerPicker";
            this.Controls.SetChildIndex(this.txtAddress, 0);
            this.Controls.SetChildIndex(this.cboSelection, 0);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion


        #endregion


    }
}
