/*
 * Reads a workbook's sensitivity label and decides whether the workbook may be used by matching
 * the label name against a regex from user settings. HasLabel reports whether any label name is
 * present. Each check builds a fresh SensitivityLabel wrapper around the Excel workbook. Label
 * changes seen by that wrapper are passed on to this controller's own LabelChanged subscribers.
 * Exceptions are logged and never propagate: CheckSensitivity then returns true and HasLabel
 * returns false.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using TalmeVio.Excel.Office16Interop;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Settings;

namespace TalmeVio.Excel.Controller
{
    public class SensitivityLabelController
    {
        protected TalmeVioLogger _logger;
        private UserSettings _settings;
        public SensitivityLabelController(UserSettings settings)
        {
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            _settings = settings;
        }

        /// <summary>
        /// Checks the sensitivy label with the settings regex to see if the sheet can be interacted with.
        /// </summary>
        public bool CheckSensitivity(Microsoft.Office.Interop.Excel.Workbook book)
        {
            try
            {
                var regex = _settings.SensitivityLabelRegex;
                _logger.Verbose("CheckSensitivity - $SensitivityLabelRegex setting: $" + regex);
                // With no workbook or an empty regex setting the check is skipped and true is
                // returned, so an unset setting allows interaction.
                if (book != null && !string.IsNullOrEmpty(regex))
                {
                    var sensitivityLabel = new SensitivityLabel(book);



                    var nameOfLabel = sensitivityLabel.LabelName;
                    // Subscribing here means a later label change on this workbook is passed on
                    // through this controller's LabelChanged event.
                    sensitivityLabel.LabelChanged += _sensitivityLabel_LabelChanged;
                    _logger.Verbose("CheckSensitivity got label ok: " + nameOfLabel);
                    // IsMatch succeeds on a match anywhere in the name unless the pattern is
                    // anchored. For example, pattern Public matches the label Public Internal.
                    return Regex.IsMatch(nameOfLabel, regex);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting sensitivity label");

            }
            // Reached on a null book, an empty regex or any exception, so every failure path
            // allows the workbook.
            return true;

        }

        private void _sensitivityLabel_LabelChanged(object sender, LabelChangedEventArgs e)
        {
            _logger.Verbose("Sensitivity label changed from " + e.OldName + " to " + e.NewName);
            
            // The workbook carried in the event args is passed as the sender, not the
            // SensitivityLabel wrapper that raised the event.
            LabelChanged?.Invoke(e.Workbook, e);
        }

        public event EventHandler<EventArgs> LabelChanged;

        /// <summary>
        /// Returns true if the workbook has a sensitivity label.
        /// </summary>
        public bool HasLabel(Excel.Model.Workbook book)
        {
            try
            {
                if (book != null)
                {
                    var sensitivityLabel = new SensitivityLabel(book.ExcelWorkbook);

                    // A label counts as present only when its name is non-null and non-empty.
                    return !string.IsNullOrEmpty(sensitivityLabel.LabelName);

                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting sensitivity label");

            }
            return false;

        }
    }
}
