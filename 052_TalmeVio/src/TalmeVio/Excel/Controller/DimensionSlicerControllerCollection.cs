/*
 * Keeps one DimensionSlicerController per workbook behind a static Instance, which Initialise
 * replaces, so pending slicer output changes are queued per workbook. A controller is created only
 * when a change is queued; the query and apply methods never create one. Applying a workbook's
 * changes also drops its controller, so the next batch starts fresh.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using OExcel = Microsoft.Office.Interop.Excel;

namespace TalmeVio.Excel.Controller
{
    using Model = TalmeVio.Model;

    public class DimensionSlicerControllerCollection
    {
        public static void Initialise(WorkbookSet workbookSet)
        {
            Instance = new DimensionSlicerControllerCollection(workbookSet);
        }

        public static DimensionSlicerControllerCollection Instance { get; private set; }

        private DimensionSlicerControllerCollection(WorkbookSet workbookSet)
        {
            WorkbookSet = workbookSet;
            // Workbook keys are compared with WorkbookComparer rather than default equality.
            _controllers = new DynamicDictionary<Model.Workbook, DimensionSlicerController>(new Collections.WorkbookComparer());
        }

        public WorkbookSet WorkbookSet { get; private set; }

        DimensionSlicerController GetController(Excel.Model.Workbook wb, bool create)
        {
            DimensionSlicerController oController = null;
            if (!_controllers.TryGetValue(wb, out oController) && create)
            {
                oController = new DimensionSlicerController(WorkbookSet.DataEngine, wb);
                _controllers.Add(wb, oController);
            }
            return oController;
        }

        DynamicDictionary<Model.Workbook, DimensionSlicerController> _controllers;

        public void AddSlicerOutputChange(Excel.Model.Workbook wb, Model.DimensionSlicer oSlicer, Model.Range oTarget, object oVal)
        {
            GetController(wb, true).AddSlicerOutputChange(oSlicer, oTarget, oVal);
        }
        public void AddSlicerOutputNameChange(Excel.Model.Workbook wb, Model.DimensionSlicer oSlicer, IList<object> members)
        {
            GetController(wb, true).AddSlicerOutputNameChange(oSlicer, members);
        }

        public bool HasSlicerOutputChanges(Excel.Model.Workbook wb)
        {
            var controller = GetController(wb, false);
            // A workbook with no controller has nothing pending.
            return controller != null && controller.HasSlicerOutputChanges();
        }
        public List<Model.DimensionSlicer> ApplySlicerOutputChanges(Excel.Model.Workbook wb)
        {
            var controller = GetController(wb, false);
            if (controller != null)
            {
                var result = controller.ApplySlicerOutputChanges();
                // Removed only after a successful apply. If applying throws, the entry stays, but
                // the controller's finally block has already emptied its queues.
                _controllers.Remove(wb);
                return result;
            }
            // Null means nothing was queued for this workbook, the same value the controller
            // returns when its queues are empty.
            return null;
        }

        public void PruneInvalidItems()
        {
            _controllers.PruneInvalidEntries();
        }
    }
}
