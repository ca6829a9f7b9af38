using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Edits the properties of several grids and tables of the workbook at once: the objects picked in the list are
    /// shown together in the property sheet, so a value set there goes to all of them. OK applies every object's
    /// edited properties.
    /// </summary>
    public partial class BulkEditProperties : BaseForm
    {
        private readonly List<IBulkProperty> _properties = new List<IBulkProperty>();

        public BulkEditProperties(Workbook book)
        {
            InitializeComponent();
            BaseForm.UpdateForm(this);

            foreach (var grid in book.FindGrids(g => true))
                Add(grid.ToString(), new GridBulkProperties(grid));
            foreach (var table in book.FindTables(t => true))
                Add(table.ToString(), new TableBulkProperties(table));
        }

        private void Add(string caption, IBulkProperty properties)
        {
            _properties.Add(properties);
            lstObjects.Items.Add(caption);
        }

        private void lstObjects_SelectedIndexChanged(object sender, EventArgs e)
        {
            propertyGrid.SelectedObjects = lstObjects.SelectedIndices.Cast<int>().Select(i => (object)_properties[i]).ToArray();
        }

        private void butOK_Click(object sender, EventArgs e)
        {
            foreach (var properties in _properties)
                properties.ApplyProperties();
        }
    }
}
