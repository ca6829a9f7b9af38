/*
 * Wraps a workbook's sensitivity label: the constructor copies the current label's name and id,
 * then subscribes to Office's label-change event. When Office reports a change, the handler stores
 * the new name and re-raises it as a .NET event carrying the workbook and both label names.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace TalmeVio.Excel.Office16Interop
{

	public class SensitivityLabel
    {
    
        public string LabelName;

        public string LabelId;
        /// <summary>
        /// Kept so each raised event can name the workbook whose label changed.
        /// </summary>
        Workbook _workbook;

        /// <summary>
        /// Raised if the user changes the labels on this workbook
        /// </summary>
        public event System.EventHandler<LabelChangedEventArgs> LabelChanged;

        /// <summary>
        /// Reads the workbook's current label and follows its changes.
        /// </summary>
        public SensitivityLabel(Workbook workbook)
        {
            _workbook = workbook;
            var label = workbook.SensitivityLabel;
            var info = label.GetLabel();
            LabelName = info.LabelName;
            LabelId = info.LabelId;
            label.LabelChanged += SensitivityLabel_LabelChanged;
        }
  
        /// <summary>
        /// Called by Office after a label change; HResult and Context are not read here.
        /// </summary>
        private void SensitivityLabel_LabelChanged(LabelInfo OldLabelInfo, LabelInfo NewLabelInfo, int HResult, object Context)
        {

            LabelName = NewLabelInfo.LabelName;
      
            // With no subscribers the null-conditional call does nothing, so only LabelName
            // changes.
            LabelChanged?.Invoke(this, new LabelChangedEventArgs(_workbook, OldLabelInfo.LabelName, NewLabelInfo.LabelName));
        }
    }

    public class LabelChangedEventArgs : System.EventArgs
    {
        public string OldName { get; set; }
        public string NewName { get; set; }
   
        public Workbook Workbook { get; set; }
        public LabelChangedEventArgs(Workbook book, string oldName, string newName)
        {
            Workbook = book;
            OldName = oldName;
            NewName = newName;
      
        }
    }
}
