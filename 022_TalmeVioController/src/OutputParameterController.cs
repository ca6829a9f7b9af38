using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Processes an <see cref="OutputParameterCollection"/>.
    /// </summary>
    public class OutputParameterController
    {
        #region Fields
        private DataEngine _de;
        private Workbook _book;
        #endregion

        #region Constructors
        /// <summary>
        /// This creates a new OutputParameterController.
        /// </summary>
        /// <param name="de"><see cref="DataEngine"/></param>
        /// <param name="book"><see cref="Workbook"/></param>
        public OutputParameterController(DataEngine de, Workbook book)
        {
            this._de = de;
            this._book = book;
        }
        #endregion

        #region Output Methods
        /// <summary>
        /// Outputs the values of the <see cref="OutputParameterCollection"/> into the defined ranges.
        /// </summary>
        /// <param name="parameters">The output parameters to produce the output from.</param>
        /// <param name="slicersUpdated">The collection to receive a list of slicers which must be updated,
        /// after all outputs have finished.</param>
        public void Output(OutputParameterCollection parameters, out List<DimensionSlicer> slicersUpdated)
        {
            DimensionSlicerController dsc = new DimensionSlicerController(this._de, this._book);
            List<DimensionSlicer> slicers = new List<DimensionSlicer>();
            foreach (OutputParameter p in parameters)
            {
                // Parameters without a target range are skipped: nothing is written and no slicers
                // are collected for them.
                if (p.Range != null)
                {
                    p.Range.Value = p.Value.GetValuesArray();


                    // Slicers are gathered across all outputs before any update runs, so a slicer
                    // reading several ranges is refreshed once, after every value is in place.
                    foreach (DimensionSlicer ds in dsc.GetSlicersOutputtingAt(p.Range))
                    {
                        // The Contains check removes duplicates while keeping first-seen order.
                        // Each check is a linear scan.
                        if (!slicers.Contains(ds)) slicers.Add(ds);
                    }
                }
            }
            // The out list holds whatever UpdateSlicers returns, which is not necessarily the list
            // collected above.
            slicersUpdated = dsc.UpdateSlicers(slicers);
        }
        #endregion
    }
}
