/*
 * Shows every user-defined alias of each workbook connection that has an alias table, one grid row
 * per alias, and writes edits back only when OK is clicked. Each row's Tag carries the
 * connection's alias table, the schema Guid, that schema's alias table and the unique name, so OK
 * reaches the right table without looking it up again. Delete only hides rows and queues their
 * Tags in _deleted, so Cancel leaves every table untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Lists the user-defined aliases (captions) of the workbook's connections, to rename or remove them. OK writes
    /// the changes into the connections' alias tables and rebuilds the aliases and reports once.
    /// </summary>
    public partial class AliasManager : BaseForm
    {
        private readonly WorkbookSet _workbookSet;
        private readonly Workbook _workbook;
        /// <summary>
        /// Rows removed by Delete, held until OK; each entry has the same shape as a row's Tag.
        /// </summary>
        private readonly List<(ConnectionAlias Aliases, Guid Schema, SchemaAlias SchemaAliases, string UniqueName)> _deleted = new();

        public AliasManager(WorkbookSet workbookSet, Workbook workbook)
        {
            InitializeComponent();
            BaseForm.UpdateForm(this);

            _workbookSet = workbookSet;
            _workbook = workbook;

            foreach (Connection conn in workbook.Connections)
            {
                // Connections without an alias table add no rows.
                if (!workbookSet.DataEngine.Aliases.TryGetAliases(conn, out ConnectionAlias aliases))
                    continue;
                foreach (var schema in aliases)
                {
                    foreach (var alias in schema.Value.UserDefinedAliases)
                    {
                        // The Connection column reads as server and database joined by " - ", e.g.
                        // "srv - Sales". The value order must match the designer's four columns,
                        // because OK reads the alias from index 3.
                        int row = gridAliases.Rows.Add(conn.Server + " - " + conn.Database, SchemaName(schema.Key), alias.Key, alias.Value);
                        gridAliases.Rows[row].Tag = (aliases, schema.Key, schema.Value, alias.Key);
                    }
                }
            }
        }

        private static string SchemaName(Guid schema)
        {
            if (schema == Schemas.Dimensions) return "Dimension";
            if (schema == Schemas.Hierarchies) return "Hierarchy";
            if (schema == Schemas.Levels) return "Level";
            if (schema == Schemas.Measures) return "Measure";
            if (schema == Schemas.Members) return "Member";
            // A schema not matched above is shown as its Guid text.
            return schema.ToString();
        }

        private void butDelete_Click(object sender, EventArgs e)
        {
            // Copied with ToList because removing rows changes SelectedRows while it is being
            // enumerated.
            foreach (DataGridViewRow row in gridAliases.SelectedRows.Cast<DataGridViewRow>().ToList())
            {
                _deleted.Add(((ConnectionAlias, Guid, SchemaAlias, string))row.Tag);
                gridAliases.Rows.Remove(row);
            }
        }

        private void butOK_Click(object sender, EventArgs e)
        {
            // Commits a cell that is still being edited, so the typed alias is read below instead
            // of its old value.
            gridAliases.EndEdit();
            var controller = new CubeAliasController(_workbookSet.DataEngine, _workbook);
            using (controller.SuspendRebuilding())
            {
                // Deletions are applied first; their rows are already gone from the grid, so the
                // loop below never touches them.
                foreach (var deleted in _deleted)
                    deleted.SchemaAliases.UserDefinedAliases.Remove(deleted.UniqueName);

                foreach (DataGridViewRow row in gridAliases.Rows)
                {
                    var (aliases, schema, schemaAliases, uniqueName) = ((ConnectionAlias, Guid, SchemaAlias, string))row.Tag;
                    // The alias is the last column; clearing it removes the alias.
                    string caption = row.Cells[3].Value as string;
                    if (string.IsNullOrEmpty(caption))
                        schemaAliases.UserDefinedAliases.Remove(uniqueName);
                    else
                        aliases.SetCaption(schema, uniqueName, caption);
                }
            }
        }
    }
}
