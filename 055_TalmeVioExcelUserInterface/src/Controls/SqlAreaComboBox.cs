namespace TalmeVio.Excel.UserInterface.Controls
{
    using System.Linq;
    using System.Windows.Forms;

    using TalmeVio.Excel.Model;

    /// <summary>
    /// Combobox for SQL Area
    /// </summary>
    public class SqlAreaComboBox : ComboBox
    {
        /// <summary>
        /// The workbook
        /// </summary>
        private Workbook? _wb;

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlAreaComboBox"/> class
        /// </summary>
        public SqlAreaComboBox()
        {
            // With DropDownList the user cannot type free text. The selection is always one of the
            // listed areas, or none.
            DropDownStyle = ComboBoxStyle.DropDownList;
        }

        /// <summary>
        /// Initialized the control
        /// </summary>
        /// <param name="wb">The workbook</param>
        public void Init(Workbook wb)
        {
            _wb = wb;
            PopulateItems();
        }

        /// <summary>
        /// Gets or sets the select area
        /// </summary>
        public TalmeVio.Model.SqlArea.SqlArea? SelectedArea
        {
            get { return DropDownWrapperItemHelper.GetSelectedValue<TalmeVio.Model.SqlArea.SqlArea>(this); }
            set { DropDownWrapperItemHelper.SetSelectedItem(this, value); }
        }

        /// <summary>
        /// Populates the drop down items
        /// </summary>
        private void PopulateItems()
        {
            // Clearing first lets Init be called again without listing areas twice.
            Items.Clear();
            // Init must have run, and the workbook's SQLAreas must not be null. Each item shows
            // the area's ToString text and wraps the area itself, which SelectedArea reads back.
            var dropDownItems = _wb!.SQLAreas!.Select(area => DropDownWrapperItemHelper.Create(area, area.ToString()));
            Items.AddRange(dropDownItems.ToArray());
        }
    }
}
