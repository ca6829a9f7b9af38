/*
 * Shows a dialog that either adds or removes the add-in for all Excel versions with one button,
 * or, once the advanced checkbox is ticked, lists every version that the 32-bit and 64-bit XLL
 * settings apply to, each with a checkbox, and saves the chosen startup state on OK. Each list
 * item keeps the settings object that produced it, and ApplyChanges uses that object to split the
 * items back into one batch per bitness. Before saving, the dialog asks for confirmation if a
 * ticked 2010 or 2013 edition has its other-bitness edition installed. Declining leaves the form
 * open with nothing written.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace TalmeVio.Excel.Installer.Utility
{
    /// <summary>Provides a form for choosing which versions of Excel to install DorriliaXL In.</summary>
    public partial class ExcelVersionSelectionForm : System.Windows.Forms.Form
    {
        /// <summary>Constructs a new <see cref="ExcelVersionSelectionForm"/> for use as the main theme's excel version selection form.</summary>
        public ExcelVersionSelectionForm() : this(false)
        {
        }

        /// <summary>Constructs a new <see cref="ExcelVersionSelectionForm"/>.</summary>
        /// <param name="defaultToTrue">Indicates whether or not Excel versions are to be default checked depending upon if they are installed or not.</param>
        public ExcelVersionSelectionForm(bool defaultToTrue)
        {
            // This must run first, because the two calls that follow use the control fields it
            // creates.
            InitializeComponent();
            // The checkbox starts unticked, so this shows the Enable and Disable buttons and hides
            // the list, the label and OK/Cancel.
            UpdateAdvancedControls();
            // Each item is ticked if its settings already enable the add-in for that version, or
            // if defaultToTrue is set and the version is installed. For example, an installed
            // version that is not yet enabled starts ticked only when the dialog was opened with
            // true.
            PopulateVersionsListView(defaultToTrue);
        }

        private void PopulateVersionsListView(bool defaultToTrue)
        {
            var addin32 = new TalmeVio32BitAddinSettings();
            // Select is lazy, so the items are only created when ToArray runs at the AddRange
            // call. Each lambda captures its own settings instance, which becomes the
            // AddinSettings of every item it yields.
            IEnumerable<ExcelVersionListViewItem> versions32 = addin32.ApplicableExcelVersions.Select(ver => new ExcelVersionListViewItem(ver, addin32, defaultToTrue));

            var addin64 = new TalmeVio64BitAddinSettings();
            IEnumerable<ExcelVersionListViewItem> versions64 = addin64.ApplicableExcelVersions.Select(ver => new ExcelVersionListViewItem(ver, addin64, defaultToTrue));

            // Order the items by name and add them to the version list
            var items = versions32.Concat(versions64).OrderBy(lvi => lvi.Name);
            _versionsListView.Items.AddRange(items.ToArray());
        }

        private bool BitnessSelectedButNotInstalled(out ExcelVersion selected, out ExcelVersion installed)
        {
            // Only ticked items are examined, and the first conflict found ends the search.
            foreach (var item in _versionsListView.Items.OfType<ExcelVersionListViewItem>().Where(item => item.Checked))
            {
                // Only the 2010 and 2013 editions are checked; any other ticked version passes
                // without a test. Example: if Excel2013x64 is ticked while Excel2013x86 is
                // installed, the method returns true with selected = Excel2013x64 and installed =
                // Excel2013x86.
                switch (item.VersionInfo.ExcelVersion)
                {
                    case ExcelVersion.Excel2010x86:
                        if (new ExcelVersionInfo(ExcelVersion.Excel2010x64).IsInstalled)
                        {
                            selected = ExcelVersion.Excel2010x86;
                            installed = ExcelVersion.Excel2010x64;
                            return true;
                        }
                        break;

                    case ExcelVersion.Excel2010x64:
                        if (new ExcelVersionInfo(ExcelVersion.Excel2010x86).IsInstalled)
                        {
                            selected = ExcelVersion.Excel2010x64;
                            installed = ExcelVersion.Excel2010x86;
                            return true;
                        }
                        break;

                    case ExcelVersion.Excel2013x86:
                        if (new ExcelVersionInfo(ExcelVersion.Excel2013x64).IsInstalled)
                        {
                            selected = ExcelVersion.Excel2013x86;
                            installed = ExcelVersion.Excel2013x64;
                            return true;
                        }
                        break;

                    case ExcelVersion.Excel2013x64:
                        if (new ExcelVersionInfo(ExcelVersion.Excel2013x86).IsInstalled)
                        {
                            selected = ExcelVersion.Excel2013x64;
                            installed = ExcelVersion.Excel2013x86;
                            return true;
                        }
                        break;
                }
            }
            // The out parameters must be assigned on every path, and NotExcel in both marks that
            // no conflict was found.
            selected = installed = ExcelVersion.NotExcel;
            return false;
        }

        private void ApplyChanges(object sender, EventArgs e)
        {
            ApplyChanges();
        }

        private void ApplyChanges()
        {
            if (BitnessSelectedButNotInstalled(out var selected, out var installed))
            {
                // The box offers only Yes and No, so any answer other than Yes returns without
                // saving or closing.
                if (MessageBox.Show($"You have selected '{ExcelHelper.GetExcelName(selected)}', but DorriliaXL has detected that '{ExcelHelper.GetExcelName(installed)}' is installed. This may cause unwanted side effects." + Environment.NewLine + Environment.NewLine + @"Do you want to continue anyway?", "DorriliaXL", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                {
                    return;
                }
            }

            // Items are split by the runtime type of the settings they carry. Each settings class
            // therefore gets a version-and-ticked pair for every version it listed, with unticked
            // versions passed as false. The executable's directory is passed as the add-in
            // directory.
            new TalmeVio32BitAddinSettings().SetExcelStartupMode(_versionsListView.Items.OfType<ExcelVersionListViewItem>().Where(lvi => lvi.AddinSettings is TalmeVio32BitAddinSettings).Select(lvi => new KeyValuePair<ExcelVersion, bool>(lvi.VersionInfo.ExcelVersion, lvi.Checked)), Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            new TalmeVio64BitAddinSettings().SetExcelStartupMode(_versionsListView.Items.OfType<ExcelVersionListViewItem>().Where(lvi => lvi.AddinSettings is TalmeVio64BitAddinSettings).Select(lvi => new KeyValuePair<ExcelVersion, bool>(lvi.VersionInfo.ExcelVersion, lvi.Checked)), Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            Close();
        }


        private void _enableAllButton_Click(object sender, EventArgs e)
        {
            // This ignores the list entirely: Program.Reg adds both bitness add-ins to startup
            // from this executable's directory.
            Program.Reg();
            Close();
        }

        private void _disableAllButton_Click(object sender, EventArgs e)
        {
            // Program.Unreg removes both bitness add-ins from startup for all versions, whatever
            // the list shows.
            Program.Unreg();
            Close();
        }

        private void UpdateAdvancedControls(object sender, EventArgs e)
        {
            UpdateAdvancedControls();
        }

        private void UpdateAdvancedControls()
        {
            // The chained assignments make the large buttons visible exactly when the checkbox is
            // clear, and OK, Cancel, the label and the list visible exactly when it is ticked, so
            // the two sets never show together.
            _enableAllButton.Visible = _disableAllButton.Visible = !_advancedControlsCheckbox.Checked;

            _okButton.Visible = _cancelButton.Visible
                = _helpLabel.Visible
                = _versionsListView.Visible
                = _advancedControlsCheckbox.Checked;
        }
    }
}
