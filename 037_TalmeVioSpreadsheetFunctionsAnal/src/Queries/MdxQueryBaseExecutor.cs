/*
 * Collects the result of an MDX query, delivered through reader callbacks, into nested lists and
 * hands them to the query object when reading ends. OnAxesInfo groups unique names by axis, and
 * OnAxes groups them by axis and then by dimension index. OnCell appends cell values to one flat
 * list, padding skipped cell indexes with null. OnEnd passes the three lists to MdxQueryBase.
 * m_axes and m_results have to exist before the axis and cell callbacks run, because this class
 * creates only m_axesinfo, in OnBeforeAxesInfo.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.QueryGenerators;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries
{
    abstract class MdxQueryBaseExecutor : FormulaQueryBaseExecutor
    {
        readonly MdxQueryBase m_mqb;

        internal MdxQueryBaseExecutor(TalmeVio.Model.Workbook wb, MdxQueryBase mqb)
            : base(wb, mqb)
        {
            m_mqb = mqb;
        }

        internal MdxQueryBase MdxQueryBase
        {
            get { return m_mqb; }
        }

        /// <summary>
        /// Outer index is the axis number; each inner list holds the unique names reported for that
        /// axis, in arrival order.
        /// </summary>
        protected List<List<string>> m_axesinfo;

        public override void OnBeforeAxesInfo()
        {
            m_axesinfo = new List<List<string>>();
        }

        public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
        {
            // Pads with empty lists so that index Axis exists; a first call with Axis 2 adds three
            // lists. Properties are ignored.
            while (m_axesinfo.Count <= Axis)
            {
                m_axesinfo.Add(new List<string>());
            }

            m_axesinfo[Axis].Add(UniqueName);
        }

        /// <summary>
        /// Indexed as [axis][dimension index], giving the unique names reported for that position
        /// in arrival order.
        /// </summary>
        protected List<List<List<string>>> m_axes;
        /// <summary>
        /// Axis of the previous OnAxes call, so the list lookup is redone only when the axis
        /// changes; the -1 set in OnBeforeAxes forces a lookup on the first call.
        /// </summary>
        int LastAxis;

        public override void OnBeforeAxes()
        {
            LastAxis = -1;
            currentaxis = null;
        }

        List<List<string>> currentaxis = null;

        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            if (Axis != LastAxis)
            {
                // Pads the outer list as needed, then points currentaxis at the list for Axis,
                // whether it was just added or already existed.
                while (m_axes.Count <= Axis)
                {
                    currentaxis = new List<List<string>>();
                    m_axes.Add(currentaxis);
                }

                currentaxis = m_axes[Axis];
                LastAxis = Axis;
            }

            // Same padding one level down, so currentaxis[DimensionIndex] exists before the name
            // is added.
            while (currentaxis.Count <= DimensionIndex) 
                currentaxis.Add(new List<string>());
            
            currentaxis[DimensionIndex].Add(UniqueName);
        }

        /// <summary>
        /// Index of the last cell stored, used to find gaps; OnBeforeCells resets it to -1 so the
        /// first cell is compared against index 0.
        /// </summary>
        int m_LastCellIndex;

        protected List<object> m_results;

        public override void OnBeforeCells()
        {
            m_LastCellIndex = -1;
        }

        public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
        {
            AddValue(CellIndex, Value);
        }

        public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
        {
            AddValue(CellIndex, Text);
        }

        /// <summary>
        /// Keeps position i of m_results equal to cell i by adding a null for each skipped index.
        /// With m_LastCellIndex 2 and CellIndex 5, nulls go in for cells 3 and 4, then the value at
        /// 5. Cells are expected in increasing index order.
        /// </summary>
        void AddValue(int CellIndex, object Value)
        {
            for (int i = m_LastCellIndex + 1; i < CellIndex; i++)
                m_results.Add(null);

            m_results.Add(Value);
            m_LastCellIndex = CellIndex;
        }

        public override void OnEnd()
        {
            // The lists are assigned to the query as they are, with no copy made.
            MdxQueryBase.AxesInfo = m_axesinfo;
            MdxQueryBase.Axes = m_axes;
            MdxQueryBase.Results = m_results;
        }
    }
}
