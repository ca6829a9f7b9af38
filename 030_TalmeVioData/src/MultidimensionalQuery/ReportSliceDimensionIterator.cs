using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.MultidimensionalQuery;

namespace TalmeVio.Data.MultidimensionalQuery {
    
    /// <summary>
    /// Finds all of the Report Dimensions that are in the Axis queries.
    /// </summary>
    internal class ReportSliceDimensionIterator : ReportObjectIterator {
        /// <summary>
        /// Unique names of all the dimensions that are in axis queries.
        /// </summary>
        private HashSet<string> _reportAxisDimensions;

        public ReportSliceDimensionIterator(Report report) : base(report) {
            var axisNames=Axis.QueryAxes;
            // Only dimensions placed on the query axes are collected, keyed by unique name.
            _reportAxisDimensions = axisNames
                .Select(ax => new {Name = ax, axis = _report.Axes[ax]})
                .SelectMany(a => a.axis.Dimensions,
                    (a, dim) => dim.UniqueName)
                .ToHashSet();
            SliceDimensions = new List<Dimension>();
        }

        protected override void OnDimension(Dimension dim) {
            // The dimension is not a breakout as it has no Axis as its grandparent; but
            // it could be the context selection.
            if (!(dim.Parent?.Parent is Axis) &&
                _reportAxisDimensions.Contains(dim.UniqueName)) {
                SliceDimensions.Add(dim);
            }
        }

        public List<Dimension> SliceDimensions { get; private set; }
    }
}
