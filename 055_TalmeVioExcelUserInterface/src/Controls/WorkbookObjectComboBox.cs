using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// A drop-down wrapper for a combo box, with the items already created from a customised method.
    /// </summary>
    /// <typeparam name="T">A model type that can be shown in the drop-down list.</typeparam>
    public abstract class WorkbookObjectComboBox<T> : ComboBox
    {
        /// <summary>
        /// The workbook containing the objects.
        /// </summary>
        private Workbook _wb;

        /// <summary>
        /// Method used to populate the drop-down item collection from a worksheet - implemented differently between objects.
        /// </summary>
        /// <param name="sheet"></param>
        /// <returns>An enumeration of T.</returns>
        protected abstract IEnumerable<T> GetWorksheetObjects(Worksheet sheet);

        /// <summary>
        /// Instantiate the combo box as a drop-down list.
        /// </summary>
        public WorkbookObjectComboBox()
            : base()
        {
            // Only listed objects can be chosen; free text cannot be typed.
            DropDownStyle = ComboBoxStyle.DropDownList;
        }

        /// <summary>
        /// Initialisation method for this control.
        /// Takes the passed workbook and searches it for all the objects available and uses those
        /// to populate the combo box.
        /// </summary>
        public void Init(Workbook wb)
        {
            // Init can be called again to rebuild the list. The workbook must be set before
            // PopulateItems reads it.
            _wb = wb;
            PopulateItems(_ => true);
        }

        /// <summary>
        /// Initialisation method for this control.
        /// Takes the passed workbook and searches it for all the objects available that pass the filter
        /// and uses those to populate the combo box.
        /// </summary>
        public void Init(Workbook wb, Predicate<T> filter)
        {
            _wb = wb;
            PopulateItems(filter);
        }

        /// <summary>
        /// The selected object in this combo box.
        /// </summary>
        protected T SelectedObject
        {
            get
            {
                // Returns the object held by the selected wrapper item, not its display text.
                return DropDownWrapperItemHelper.GetSelectedValue<T>(this);
            }
            set
            {
                DropDownWrapperItemHelper.SetSelectedItem(this, value);
            }
        }

        /// <summary>
        /// Loop round all the worksheets, grab all their objects that pass the filter
        /// and add them as items.
        /// </summary>
        private void PopulateItems(Predicate<T> filter)
        {
            // Clearing first stops repeated Init calls from duplicating items.
            Items.Clear();
            // Items follow worksheet order, then each sheet's own object order. Every worksheet is
            // cast to Worksheet. ObjectToString runs only for objects that pass the filter, and
            // each item wraps the object with its display text.
            Items.AddRange(_wb.Worksheets.SelectMany(ws => GetWorksheetObjects((Worksheet)ws), (ws, obj) => new { ws, obj })
                                         .Where(a => filter(a.obj))
                                         .Select(a => DropDownWrapperItemHelper.Create(a.obj, ObjectToString(a.ws, a.obj))).ToArray());
        }

        /// <summary>
        /// Function which can be overridden to provide custom text for the wrapper item.
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        protected virtual string ObjectToString(TalmeVio.Model.Worksheet ws, T obj)
        {
            return obj.ToString();
        }
    }
}
