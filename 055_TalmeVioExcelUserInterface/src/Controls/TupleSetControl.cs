/*
 * Edits a TupleSet through TupleCollectionControl, where every tuple shares the set's fixed
 * dimensionality. InitTupleSet stores the set before calling Init, and every override reads that
 * set. Dimensionality cannot be edited, blank dimensionality is allowed, and Description is null.
 * GetSlice puts the slice in the set's dimension order. SaveChanges removes per-tuple
 * dimensionality and drops tuples whose selection count does not match.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using Tuple = TalmeVio.Data.ReportDefinition.Tuple;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class TupleSetControl : TupleCollectionControl
    {
        private TupleSet _tuples;

        public void InitTupleSet(WorkbookSet oWorkbookSet, Report oReport, TupleSet tuples)
        {
            // Set first, since all overrides below read _tuples and none works before
            // InitTupleSet.
            _tuples = tuples;

            Init(oWorkbookSet, oReport);
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public override bool AllowEditingDimensionality
        {
            get { return false; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public override bool AllowBlankDimensionality
        {
            get { return true; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public override IEnumerable<Tuple> Tuples
        {
            get { return _tuples; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public override string Description
        {
            get { return null; }
        }

        protected override DimensionCollection GetSlice()
        {
            DimensionCollection dims = base.GetSlice();

            // When the counts match, the slice is returned as is and its order is not checked.
            if (dims.Count == _tuples.Dimensionality.Length)
            {
                return dims;
            }
            else
            {
                // Builds the slice in the set's order, looking each dimension up by name and
                // creating missing ones for the report's connection. Example: dimensionality
                // [Time, Product] with slice [Product] gives [Time, Product]. Dimensions outside
                // the dimensionality are dropped by the Clear below.
                Dimension[] orderedDims = new Dimension[_tuples.Dimensionality.Length];

                for (int dimIdx = 0; dimIdx < _tuples.Dimensionality.Length; dimIdx++)
                {
                    Dimension oDim = dims[_tuples.Dimensionality[dimIdx]];

                    if (oDim == null)
                    {
                        oDim = m_oWorkbookSet.DataEngine.InitDimension(m_oReport.Connection, _tuples.Dimensionality[dimIdx]);
                    }

                    orderedDims[dimIdx] = oDim;
                }

                dims.Clear();
                dims.AddRange(orderedDims);

                return dims;
            }
        }

        public override void RemoveAllTuples(System.Predicate<Tuple> predicate)
        {
            // Backwards, so RemoveAt does not shift tuples that are still to be checked.
            for (int i = _tuples.Count - 1; i >= 0; i--)
            {
                if (predicate(_tuples[i]))
                {
                    _tuples.RemoveAt(i);
                }
            }
        }

        public override void SaveChanges()
        {
            base.SaveChanges();

            // Runs after the base save, walking backwards because tuples are removed during the
            // loop.
            for (int tupleIdx = _tuples.Count - 1; tupleIdx >= 0; tupleIdx--)
            {
                Tuple oTuple = _tuples[tupleIdx];

                // Remove Dimensionality if present
                oTuple.Dimensionality = null;

                // Remove any tuples without the correct dimensionality
                if (oTuple.Selections.Count != _tuples.Dimensionality.Length)
                {
                    // Example: in a two-dimension set, a tuple with one selection is dropped on
                    // save.
                    _tuples.RemoveAt(tupleIdx);
                }
            }
        }

        public override void AddNewTuple()
        {
            Tuple oNewTuple = new Tuple();
            // Array.Clone gives a separate array, so changing the tuple's copy leaves the set's
            // array alone; SaveChanges later sets it to null.
            oNewTuple.Dimensionality = (string[])_tuples.Dimensionality.Clone();

            _tuples.Add(oNewTuple);
        }

        public override void SwapTuples(int cellA, int cellB)
        {
            Tuple tempTuple = _tuples[cellA];
            _tuples[cellA] = _tuples[cellB];
            _tuples[cellB] = tempTuple;
        }

        /// <summary>
        /// The argument is ignored, since every tuple in the set shares the set's dimensionality.
        /// </summary>
        public override string[] GetDimensionality(Tuple tuple)
        {
            return _tuples.Dimensionality;
        }
    }
}
