using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Resources;
using OExcel = Microsoft.Office.Interop.Excel;

namespace TalmeVio.Excel.Controller
{
    using Model = TalmeVio.Model;

	/// <summary>
	/// Queues slicer output writes for one workbook and applies them together, so one write does
	/// not set off a chain of other updates.
	/// </summary>
	public class DimensionSlicerController : TalmeVio.Controller.DimensionSlicerController
	{
        #region Nested Types
        //Used to delay updating range cells.  In this way you don't get a knock-on set of cells being updated when one is changed. 
        private struct DimensionSlicerChange
        {
            private readonly Model.DimensionSlicer m_oSlicer;
            private readonly Model.Range m_oTarget;
            private readonly object m_oVal;

            internal DimensionSlicerChange(Model.DimensionSlicer oSlicer, Model.Range oTarget,
                object oVal)
            {
                m_oSlicer = oSlicer;
                m_oTarget = oTarget;
                m_oVal = oVal;
            }

            public Model.DimensionSlicer Slicer
            {
                get { return m_oSlicer; }
            }

            public Model.Range Target
            {
                get { return m_oTarget; }
            }

            public object Value
            {
                get { return m_oVal; }
            }
        }
        private class DimensionSlicerNameChange
        {
            private readonly Model.DimensionSlicer m_oSlicer;
            private readonly IList<object> m_members;

            internal DimensionSlicerNameChange(Model.DimensionSlicer oSlicer, IList<object> members)
            {
                m_oSlicer = oSlicer;
                m_members = members;
            }

            public Model.DimensionSlicer Slicer
            {
                get { return m_oSlicer; }
            }

            public IList<object> Members
            {
                get { return m_members; }
            }
        }
        #endregion
        #region Member vars & properties
        private List<DimensionSlicerChange> m_oSlicerOutputChangesToApply;
        private List<DimensionSlicerNameChange> m_oSlicerOutputNameChangesToApply;
        public Excel.Model.Workbook Workbook { get; private set; }
        #endregion
        #region Constructors & destructors
        internal DimensionSlicerController(DataEngine de, Excel.Model.Workbook wb) : base(de, wb)
        {
            Workbook = wb;
            m_oSlicerOutputChangesToApply = new List<DimensionSlicerChange>();
            m_oSlicerOutputNameChangesToApply = new List<DimensionSlicerNameChange>();
        }
        #endregion
        #region Methods
        public void AddSlicerOutputChange(Model.DimensionSlicer oSlicer, Model.Range oTarget, object oVal)
        {
            if (oTarget != null)
            {
                m_oSlicerOutputChangesToApply.Add(
                    new DimensionSlicerChange(oSlicer, oTarget, oVal));
            }
        }
        public void AddSlicerOutputNameChange(Model.DimensionSlicer oSlicer, IList<object> members)
        {
            // Only slicers that have an Excel name are queued. An earlier pending change for the
            // same slicer Guid is dropped, so the latest member list is the one applied.
            if (oSlicer.ExcelName != null)
            {
                //there may be pending name changes for the same slicer that we should remove
                m_oSlicerOutputNameChangesToApply.RemoveAll(x => x.Slicer.Guid == oSlicer.Guid);

                m_oSlicerOutputNameChangesToApply.Add(
                    new DimensionSlicerNameChange(oSlicer, members));
            }
        }
        public bool HasSlicerOutputChanges()
        {
            // also check name changes
            if (m_oSlicerOutputChangesToApply != null && m_oSlicerOutputChangesToApply.Count > 0)
            {
                return true;
            }
            if (m_oSlicerOutputNameChangesToApply != null && m_oSlicerOutputNameChangesToApply.Count > 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns null when nothing is pending. Otherwise it returns the result of updating every
        /// other slicer that outputs to a changed cell. Both queues are cleared even if applying
        /// them throws.
        /// </summary>
        public List<Model.DimensionSlicer> ApplySlicerOutputChanges()
        {
            if (!HasSlicerOutputChanges())
            {
                // no outputs from slicers
                return null;
            }

            // find all of the other outputs at those same cells as the current one (me),
            // so that we can reapply them after the value is set.  This is because maybe
            // two slicers could output to the same cell.
            // I want to make sure that I get all the others (and don't duplicate) consequently
            // using a list.
            List<Model.DimensionSlicer> lSlicersOutputtingAt = new List<Model.DimensionSlicer>();
            using (new TalmeVio.Excel.Model.ExcelHideUpdate(((OExcel._Workbook)Workbook.ExcelWorkbook).Application))
            {
                try
                {
                    //join all pending changes preferring the last one submitted
                    List<Tuple<String, DimensionSlicerChange>> pendingChange = new List<Tuple<string, DimensionSlicerChange>>();
                    foreach (DimensionSlicerChange change in m_oSlicerOutputChangesToApply)
                    {
                        //find existing conflict
                        string address = change.Target.GetAddress();
                        // Changes are keyed by address: a later change to the same cell replaces
                        // the earlier one but keeps the earlier change's position in the list.
                        int iConflict = pendingChange.FindIndex(tup => tup.Item1 == address);
                        var newChange = Tuple.Create(address, change);
                        if (iConflict == -1)
                        {
                            //no conflict
                            pendingChange.Add(newChange);
                        }
                        else
                        {
                            //replace later change
                            pendingChange[iConflict] = newChange;
                        }
                    }

                    foreach (var tup in pendingChange)
                    {
                        DimensionSlicerChange change = tup.Item2;
                        //Some cells still may be named ranges, but fail .IsValid because they are in other worksheets
                        // or potentially that the name does not refer to a single range.
                        if (change.Target.IsValid)
                        {
                            //set excel value
                            if (!ValuesEqual(change.Target.Value, change.Value))
                            {
                                change.Target.Value = change.Value;
                            }

                            //get other slicers
                            foreach (Model.DimensionSlicer othersliceratthis in GetSlicersOutputtingAt(change.Target))
                            {
                                // The slicer that made the change is left out, and each other
                                // slicer is added once.
                                if ((othersliceratthis != change.Slicer) && (!lSlicersOutputtingAt.Contains(othersliceratthis)))
                                {
                                    lSlicersOutputtingAt.Add(othersliceratthis);
                                }
                            }
                            //Inform the various other controllers of the possible edit, they will decide is anything is needed or not
                            Workbook.FlexPaths.CheckEditedCell(change.Target);

                            // If we are not removing a slicer filter then set items for the update
                            if (change.Value != null)
                            {
                                // The SQL area check is skipped when the value is null, which
                                // means the slicer filter is being removed.
                                TalmeVio.Controller.SQLAreaController.CheckEditedCell(
                                    Workbook,
                                    change.Target);
                            }
                            // Update Track Changes
                            TalmeVio.Controller.TrackChangesController.HandleChange(Workbook, change.Target.Worksheet.Name, change.Target.GetAreas());
                        }
                        
                    }

                    // create excel names for export
                    foreach (DimensionSlicerNameChange change in m_oSlicerOutputNameChangesToApply)
                    {
                        base.CreateExcelName(change.Slicer, change.Members);
                    }

                    // Now update the slicers
                    return base.UpdateSlicers(lSlicersOutputtingAt);
                }
                finally
                {
                    m_oSlicerOutputChangesToApply.Clear();
                    m_oSlicerOutputNameChangesToApply.Clear();
                }
            }
        }

        /// <summary>
        /// Treats a string cell value as equal when it is the slicer value with a leading
        /// apostrophe. For example, "'007" on one side matches "007" on the other, in that argument
        /// order.
        /// </summary>
        private bool ValuesEqual(object val1, object val2)
        {
            if (Object.Equals(val1, val2))
            {
                return true;
            }
            
            // A cell value may have been wrapped in a leading quote to prevent auto-formatting
            if ((val1 is String) && (val2 is String))
            {
                String sr2 = val2 as String;
                // If the cell is wrapped in single quotes & equals the slicer value apart from this then they are equal in the expected behaviour.
                if ((!sr2.IsNullOrEmpty()) && (sr2[0] == '\'') && ( Object.Equals(val1,sr2.Substring(1))))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
