/*
 * Lets the user build rows of comment search terms and shows the comments that match them. Each
 * row holds a searchable item (text, creator, updater, a date or a hierarchy member), a comparer
 * and a value. The constructor binds the grid to SearchTerms and builds its three columns.
 * EditingControlShowing hooks the combo and button editors, so picking an item narrows the
 * comparers and opens a date or member picker that writes into the bound term. butSearch_Click
 * turns the terms into date bounds and expressions, queries the workbook's comment server and
 * draws the results in flowComments.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Resources;
using TalmeVio.Data;
using TalmeVio.WebServiceClient;
using TalmeVio.WebServiceClient.Repository;
using TalmeVio.Controller;
using System;
using ActiveDatabaseSoftware.ActiveQueryBuilder;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Wrapper form for the controls required to perform an advanced search on Cube Comments
    /// </summary>
    public partial class CubeCommentSearch : BaseForm
    {
        /// <summary>
        /// Context passed to the constructor and reused later by the member picker, the
        /// default-member lookup and the search call.
        /// </summary>
        private WorkbookSet _wbs;
        private Workbook _book;
        private Connection _conn;

        /// <summary>
        /// Get a bindable list of search terms
        /// </summary>
        internal BindingList<GridCommentSearchTerm> SearchTerms { get; private set; }

        /// <summary>
        /// Constructor. Intialises the controls form
        /// </summary>
        /// <param name="hierarchies"></param>
        public CubeCommentSearch(WorkbookSet wbs, Workbook book, Connection conn,  List<string> hierarchies)
        {
            InitializeComponent();
            BaseForm.UpdateForm(this);

            _wbs = wbs;
            _book = book;
            _conn = conn;
            // Bind the search terms 
            SearchTerms = new BindingList<GridCommentSearchTerm>();

            // The handler does nothing, so a cell value that its combo list cannot show is ignored
            // instead of raising the grid's default error dialog.
            dgvParameters.DataError += dgvParameters_DataError;
            // Turned off so that only the three columns built below appear, rather than one column
            // per GridCommentSearchTerm property.
            dgvParameters.AutoGenerateColumns = false;
            dgvParameters.DataSource = SearchTerms;

            // Create the first column - the search term
            var colSearchItem = new DataGridViewComboBoxColumn();
            colSearchItem.DataPropertyName = "Item";
            colSearchItem.HeaderText = TextResources.GetString("commentSearchItem");
            // The five fixed items come first; the loop below appends one Member item per
            // hierarchy name.
            var items = GridCommentSearchItem.CreateItems(
                GridCommentSearchItemType.CreatedBy,
                GridCommentSearchItemType.CreatedDate,
                GridCommentSearchItemType.Text,
                GridCommentSearchItemType.UpdatedBy,
                GridCommentSearchItemType.UpdatedDate);
            foreach (string h in hierarchies)
            {
                string caption = h;
                try
                {
                    // If the caption lookup throws, the raw hierarchy name stays as the caption.
                    caption = wbs.DataEngine.GetHierProp(conn, h, "HIERARCHY_CAPTION");
                } catch
                {
                }
                items.Add(new GridCommentSearchItem(h,caption));
            }
            // ValueMember returns the item object itself, so a cell holds a GridCommentSearchItem.
            // That item matches a list entry through Equals, which compares by item type, or by
            // hierarchy for Member items.
            colSearchItem.DataSource = items;
            colSearchItem.DisplayMember = "DisplayMember";
            colSearchItem.ValueMember = "ValueMember";
            // With Fill sizing set below, the weights 0.3, 0.2 and 0.5 split the width roughly
            // 30%, 20% and 50% across item, comparer and value.
            colSearchItem.FillWeight = 0.3f;
            dgvParameters.Columns.Add(colSearchItem);

            // Create the second column - the comparer
            var colSearchComparer = new DataGridViewComboBoxColumn();
            colSearchComparer.DataPropertyName = "Comparer";
            colSearchComparer.HeaderText = TextResources.GetString("commentSearchComparer");
            // The column lists all seven comparers so any stored Comparer can be displayed;
            // per-row narrowing happens only in the editor, in
            // dgvParameters_EditingControlShowing.
            colSearchComparer.DataSource = GridCommentSearchCriteria.CreateItems(
                GridCommentSearchCriteriaType.Equals,
                GridCommentSearchCriteriaType.Contains,
                GridCommentSearchCriteriaType.StartsWith,
                GridCommentSearchCriteriaType.EndsWith,
                GridCommentSearchCriteriaType.GreaterThen,
                GridCommentSearchCriteriaType.LessThen,
                GridCommentSearchCriteriaType.Between);
            colSearchComparer.DisplayMember = "DisplayMember";
            colSearchComparer.ValueMember = "ValueMember";
            colSearchComparer.FillWeight = 0.2f;
            dgvParameters.Columns.Add(colSearchComparer);

            // Create the comment text column
            var cbCommentText = new TextBoxWithButtonColumn();
            cbCommentText.DataPropertyName = "Value";
            cbCommentText.HeaderText = TextResources.GetString("commentSearchValue");
            
            // The grid reuses editing controls between cells, so the handlers are attached each
            // time an editor is shown rather than once per column.
            dgvParameters.EditingControlShowing += dgvParameters_EditingControlShowing;
            dgvParameters.Columns.Add(cbCommentText);
            cbCommentText.FillWeight = 0.5f;
            dgvParameters.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        }

        private void dgvParameters_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
        }

        private void dgvParameters_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
        }

        private void dgvParameters_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
        }

        private void dgvParameters_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            TextBoxWithButtonEditingControl tx = e.Control as TextBoxWithButtonEditingControl;
            if (tx != null)
            {
                // Removing before adding keeps exactly one subscription on a reused control;
                // otherwise one click would open the picker once per earlier showing.
                tx.ButtonClicked -= editControl_ButtonClicked;
                tx.ButtonClicked += editControl_ButtonClicked;
            }

            DataGridViewComboBoxEditingControl ddlb = e.Control as DataGridViewComboBoxEditingControl;
            if (ddlb != null)
            {
                // Column 0 is the item column. Its dropdown close is handled at once, so the
                // pickers open as soon as an item is chosen.
                if (dgvParameters.CurrentCell.ColumnIndex == 0)
                {
                    ddlb.DropDownClosed -= SeatchItem_DropDownClosed;
                    ddlb.DropDownClosed += SeatchItem_DropDownClosed;
                }
                if (dgvParameters.CurrentCell.ColumnIndex == 1)
                {
                    // The comparers offered depend on the row's item. Text and the By items get
                    // Equals, Contains, StartsWith and EndsWith. Member gets only Equals. The two
                    // date items get Between, GreaterThen and LessThen.
                    var term = this.SearchTerms[dgvParameters.CurrentCell.RowIndex];
                    List<GridCommentSearchCriteria> critera = null;
                    switch (term.Item.ItemType)
                    {
                        case GridCommentSearchItemType.CreatedBy:
                        case GridCommentSearchItemType.Text:
                        case GridCommentSearchItemType.UpdatedBy:
                            critera = GridCommentSearchCriteria.CreateItems(
                                GridCommentSearchCriteriaType.Equals,
                                GridCommentSearchCriteriaType.Contains,
                                GridCommentSearchCriteriaType.StartsWith,
                                GridCommentSearchCriteriaType.EndsWith);
                            break;
                        case GridCommentSearchItemType.Member:
                            critera = GridCommentSearchCriteria.CreateItems(
                                GridCommentSearchCriteriaType.Equals);
                            break;
                        case GridCommentSearchItemType.CreatedDate:
                        case GridCommentSearchItemType.UpdatedDate:
                            critera = GridCommentSearchCriteria.CreateItems(
                                GridCommentSearchCriteriaType.Between,
                                GridCommentSearchCriteriaType.GreaterThen,
                                GridCommentSearchCriteriaType.LessThen);
                            break;
                    }
                    if (critera != null)
                    {
                        // Only this editor's list is replaced; the column keeps all seven. The
                        // current comparer is reselected through Equals on CriteriaType.
                        ddlb.DataSource = critera;
                        ddlb.SelectedItem = term.Comparer;
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the item dropdown closes. For a date item it does not assign term.Item and
        /// opens the date picker only if no date has been chosen yet. For any other item it sets
        /// the item, resets the comparer to Equals and, for a Member item, opens the member picker.
        /// </summary>
        private void SeatchItem_DropDownClosed(object sender, EventArgs e)
        {
            var ddlb = sender as DataGridViewComboBoxEditingControl;
            if (ddlb != null)
            {
                var newItem = ddlb.SelectedItem as GridCommentSearchItem;
                if (newItem != null)
                {
                    var term = this.SearchTerms[dgvParameters.CurrentCell.RowIndex];
                    if (newItem.ItemType == GridCommentSearchItemType.UpdatedDate ||
                        newItem.ItemType == GridCommentSearchItemType.CreatedDate)
                    {
                        if (!term.DateSet)
                        {
                            EditDate(term);
                        }
                    }
                    else
                    {
                        term.Item = ddlb.SelectedItem as GridCommentSearchItem;
                        term.Comparer = new GridCommentSearchCriteria(GridCommentSearchCriteriaType.Equals);
                        if (newItem.ItemType == GridCommentSearchItemType.Member)
                        {
                            term.Item = newItem;
                            EditMember(term);
                        }
                    }
                }
            }
        }

        private void ddlb_SelectedIndexChanged(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// The value cell's button reopens the date or member picker for that row's term. For Text,
        /// CreatedBy and UpdatedBy it does nothing.
        /// </summary>
        private void editControl_ButtonClicked(object sender, EventArgs e)
        {
            var tx = sender as DataGridViewTextBoxEditingControl;
            if (tx != null)
            {
                GridCommentSearchTerm term = dgvParameters.Rows[tx.EditingControlRowIndex].DataBoundItem as GridCommentSearchTerm;
                if (term.Item.ItemType == GridCommentSearchItemType.CreatedDate ||
                    term.Item.ItemType == GridCommentSearchItemType.UpdatedDate)
                {
                    EditDate(term);
                }
                if (term.Item.ItemType == GridCommentSearchItemType.Member)
                {
                    EditMember(term);
                }
            }
        }

        /// <summary>
        /// On OK the picked caption goes into Value for display and the member name into Member.
        /// IsDefaultMember is true when that member equals the hierarchy's DEFAULT_MEMBER property.
        /// Any exception is swallowed, leaving whichever fields were already assigned.
        /// </summary>
        private void EditMember(GridCommentSearchTerm edited)
        {
            try
            {
                using (SimpleMemberPicker mp = new SimpleMemberPicker(_wbs, _book, _conn, edited.Item.Hierarchy))
                {
                    if (mp.ShowDialog() == DialogResult.OK)
                    {
                        edited.Value = mp.SelectedCaption;
                        edited.Member = mp.SelectedMember;
                        edited.IsDefaultMember = _wbs.DataEngine.GetHierProp(_conn, edited.Item.Hierarchy, "DEFAULT_MEMBER") == edited.Member;
                    }
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// The picker is built from the term. On OK, DateSet is set so that closing the item
        /// dropdown again does not reopen the picker. The picked comparer replaces the term's
        /// comparer, and Value shows only the short form of FromDate.
        /// </summary>
        private void EditDate(GridCommentSearchTerm edited)
        {
            using (CubeCommentDatePicker dt = new CubeCommentDatePicker(edited))
            {
                if (dt.ShowDialog() == DialogResult.OK)
                {
                    edited.DateSet = true;
                    edited.DateFrom = dt.FromDate;
                    edited.DateTo = dt.ToDate;
                    edited.Comparer = new GridCommentSearchCriteria(dt.Comparer);
                    edited.Value = dt.FromDate.ToShortDateString();
                }
            }
        }

        private void dgvParameters_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
        }


        #region Access To Search Results


        /// <summary>
        /// Date terms become bounds rather than expressions. LessThen keeps the start at MinValue
        /// and GreaterThen keeps the end at MaxValue. For example, CreatedDate GreaterThen with
        /// DateFrom d gives startCreated = d and endCreated = MaxValue. A later term of the same
        /// date kind overwrites an earlier one.
        /// </summary>
        private void butSearch_Click(object sender, EventArgs e)
        {
            var expressions = new List<Tuple<string, string, string>>();
            
            // Defaults span the whole DateTime range, so with no date term the dates do not limit
            // the search.
            DateTime startCreated = DateTime.MinValue;
            DateTime endCreated = DateTime.MaxValue;
            DateTime startUpdated = DateTime.MinValue;
            DateTime endUpdated = DateTime.MaxValue;
            foreach (GridCommentSearchTerm term in SearchTerms)
            {
                if (term.Item.ItemType == GridCommentSearchItemType.CreatedDate)
                {
                    // we don't need to know if we have a before and after
                    startCreated = term.Comparer.CriteriaType == GridCommentSearchCriteriaType.LessThen ? DateTime.MinValue : term.DateFrom;
                    endCreated = term.Comparer.CriteriaType == GridCommentSearchCriteriaType.GreaterThen ? DateTime.MaxValue : term.DateTo;

                }
                else if ( term.Item.ItemType == GridCommentSearchItemType.UpdatedDate)
                {
                    startUpdated = term.Comparer.CriteriaType == GridCommentSearchCriteriaType.LessThen ? DateTime.MinValue : term.DateFrom;
                    endUpdated = term.Comparer.CriteriaType == GridCommentSearchCriteriaType.GreaterThen ? DateTime.MaxValue : term.DateTo;
                }
                else
                {
                    if (term.Item.ItemType == GridCommentSearchItemType.Member)
                    {
                        // A default member is sent as (hierarchy, "default", hierarchy) and any
                        // other member as (hierarchy, "contains", member name).
                        expressions.Add(new Tuple<string, string, string>(
                            term.Item.Hierarchy,
                            term.IsDefaultMember ? "default" : "contains",
                            term.IsDefaultMember ? term.Item.Hierarchy : term.Member));
                    }
                    else
                    {
                        // Enum names are sent as text; for example a Text row with Contains gives
                        // ("Text", "Contains", value).
                        expressions.Add(new Tuple<string, string, string>(
                            term.Item.ItemType.ToString(),
                            term.Comparer.CriteriaType.ToString(),
                            term.Value));
                    }
                }
            }
            var list = new TalmeVio.Model.CubeComments.CubeCommentCollection();
            var serverName = CubeCommentController.GetCommentWebServer(_book);
            // With no comment server for the workbook, nothing is queried and the results panel is
            // left as it was.
            if (!string.IsNullOrEmpty(serverName))
            {
                using (var client = WebServiceClient.GetRepositoryClient(serverName))
                {
                    var xml = client.SearchCubeComments(_book.CommentsKeyToUse, expressions, startCreated, endCreated, startUpdated, endUpdated);
                    // An empty reply leaves the collection empty, and the timeline is still drawn
                    // with it.
                    if (!string.IsNullOrEmpty(xml))
                    {
                        list.Xml = xml;
                    }

                    CubeCommentController comms = new CubeCommentController(_wbs.DataEngine, _book);
                    // Fixup the hierarchy names so we get the comment display they are using.
                    comms.FixupGridComments(_conn, list);
                    // The client is passed in while still inside the using block, so this call has
                    // to finish before the client is disposed.
                    CubeCommentsForm.UpdateCommentTimeLine(flowComments, list, client, null, null);
                }
            }
        }

        #endregion Access To Search Results
    }
}
