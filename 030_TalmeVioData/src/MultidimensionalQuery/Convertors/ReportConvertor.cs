/*
 * Builds one child convertor per filter dimension and per query axis of the report, optionally
 * limited to requested axes. It then drives them through the query phases: resolving selections
 * without data, then notifying the axes after members and after data are retrieved. Filters take
 * part only in selection resolution; the retrieval callbacks go to axes alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.MultidimensionalQuery.Convertors
{
    internal class ReportConvertor<TMember, TKey> : ConvertorBase<TMember, TKey>
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {
        internal List<DimensionConvertor<TMember, TKey>> Filters { get; private set; } = new List<DimensionConvertor<TMember, TKey>>();
        internal List<AxisConvertor<TMember, TKey>> Axes { get; private set; } = new List<AxisConvertor<TMember, TKey>>();

        public ReportConvertor(ReportToTupleQueryConvertor<TMember, TKey> convertor, Report rep, TalmeVio.Data.ReportDefinition.Axes[] axes)
            : base(convertor)
        {
            AttachChildren(axes);
        }

        internal void AttachChildren(TalmeVio.Data.ReportDefinition.Axes[] axes)
        {
            // An empty axes array converts everything; otherwise only listed axes are converted,
            // so passing only Filters builds no axis convertors.
            bool convertAxis(TalmeVio.Data.ReportDefinition.Axes axis) =>
                axes.Length == 0 || axes.Contains(axis);

            if (convertAxis(TalmeVio.Data.ReportDefinition.Axes.Filters))
            {
                foreach (Dimension dim in Report.Axes[TalmeVio.Data.ReportDefinition.Axes.Filters].Dimensions)
                {
                    Filters.Add(new DimensionConvertor<TMember, TKey>(_convertor, dim));
                }
            }

            foreach (var qax in Axis.QueryAxes)
            {
                if (convertAxis(qax))
                {
                    Axes.Add(new AxisConvertor<TMember, TKey>(_convertor, Report.Axes[qax]));
                }
            }
        }

        /// <summary>
        /// Filters are checked before axes, so a dimension matched by both reports Filters; a name
        /// found nowhere gives Unused.
        /// </summary>
        public TalmeVio.Data.ReportDefinition.Axes WhichAxis(string uniqueName)
        {
            foreach (var filter in Filters)
            {
                if (filter.Dimension.UniqueName == uniqueName)
                {
                    return TalmeVio.Data.ReportDefinition.Axes.Filters;
                }
            }

            foreach (AxisConvertor<TMember, TKey> axis in Axes)
            {
                if (axis.Dimensionality.Contains(uniqueName))
                {
                    return axis.Axis.ID;
                }
            }

            return TalmeVio.Data.ReportDefinition.Axes.Unused;
        }

        public void ResolveSelectionsWithoutData()
        {
            // Filters resolve before axes.
            ResolveFilterSelectionsWithoutData();
            ResolveAxisSelectionsWithoutData();
        }

        internal void ResolveFilterSelectionsWithoutData()
        {
            bool HasNamedSet(DimensionConvertor<TMember, TKey> d) => d.Dimension.SelectionsOfType<NamedSet>().Any();

            // OrderBy on the bool puts false before true and is stable, so filters without named
            // sets keep their relative order ahead of those with them.
            foreach (var filter in Filters.OrderBy(HasNamedSet)) //named sets at the end because they may lookup other filters
            {
                filter.ResolveSelectionsWithoutData();
            }
        }

        internal void ResolveAxisSelectionsWithoutData()
        {
            foreach (AxisConvertor<TMember, TKey> axis in Axes)
            {
                axis.ResolveSelectionsWithoutData();
            }
        }

        public void AfterMembersRetrieved(Cellset<TMember, TKey> cellset)
        {
            foreach (AxisConvertor<TMember, TKey> axis in Axes)
            {
                axis.AfterMembersRetrieved(cellset);
            }
        }

        public void AfterDataRetrieved(Cellset<TMember, TKey> cellset)
        {
            foreach (AxisConvertor<TMember, TKey> axis in Axes)
            {
                axis.AfterDataRetrieved(cellset);
            }
        }
    }
}
