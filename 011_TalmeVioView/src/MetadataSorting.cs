/*
 * Returns dimensions, hierarchies, levels and named sets in either cube-defined or alphabetical
 * order. Each public method builds a MetadataComparer around the name that must sort first,
 * usually taken from the cube's measures hierarchy property, then fetches unsorted metadata and
 * passes both to GetSortedMetadata. Cube-defined order sorts on the comparer's ordinal key, and
 * alphabetical order sorts on culture-aware, case-insensitive captions. In both orders the entry
 * matching the Measures name comes first, and the stable, deferred OrderBy keeps the input order
 * among ties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TalmeVio.Data;

namespace TalmeVio.View
{
    internal static class MetadataSorting
    {
        #region Dimension
        public static IEnumerable<DimensionMetadata> GetSortedDimensions(DataEngine dataEngine, Connection connection, SortOrder order, IEnumerable<string> measureGroups)
        {
            string measuresUniqueName = dataEngine.GetCubeProp(connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            // Dimension entries carry dimension names, so the Measures hierarchy name is mapped to
            // its dimension's unique name. That name both ranks the Measures dimension first and
            // lets GetDimensionsMetadata find its row.
            string measuresDimensionUniqueName = dataEngine.GetHierProp(connection, measuresUniqueName, "DIMENSION_UNIQUE_NAME");

            // The Measures hierarchy for a cube that supports measure groups should have a basic alphabetical sort, however CubeDefined
            // dimensions should come first - with Measures first in that case
            MetadataComparer<DimensionMetadata> comparer = new MetadataComparer<DimensionMetadata>(measuresDimensionUniqueName);

            var unsortedMetadata = dataEngine.GetDimensionsMetadata(connection, measuresDimensionUniqueName, measureGroups);
            return GetSortedMetadata(unsortedMetadata, comparer, order);
        }

        public static IEnumerable<HierarchyMetadata> GetSortedDimensionHierarchies(DataEngine dataEngine, Connection connection, string dimensionUniqueName, SortOrder order)
        {
            // Hierarchies are compared against the measures hierarchy unique name itself.
            var comparer = new MetadataComparer<HierarchyMetadata>(
                dataEngine.GetCubeProp(connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"));

            var unsortedMetadata = dataEngine.GetDimHiersMetadata(connection, dimensionUniqueName);
            return GetSortedMetadata(unsortedMetadata, comparer, order);
        }
        #endregion Dimension

        #region Hierarchy
        public static IEnumerable<HierarchyMetadata> GetSortedHierarchies(DataEngine dataEngine, Connection connection, SortOrder order)
        {
            var comparer = new MetadataComparer<HierarchyMetadata>(
                dataEngine.GetCubeProp(connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"));

            var unsortedMetadata = dataEngine.GetHierarchiesMetadata(connection);
            return GetSortedMetadata(unsortedMetadata, comparer, order);
        }
        #endregion Hierarchy

        #region Level
        public static IEnumerable<LevelMetadata> GetSortedHierarchyLevels(DataEngine dataEngine, Connection connection, string hierarchyUniqueName, SortOrder order)
        {
            var comparer = new MetadataComparer<LevelMetadata>(
                dataEngine.GetCubeProp(connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"));

            var unsortedMetadata = dataEngine.GetHierLevelsMetadata(connection, hierarchyUniqueName);
            return GetSortedMetadata(unsortedMetadata, comparer, order);
        }
        #endregion Level

        #region NamedSet
        public static IEnumerable<NamedSetMetadata> GetSortedNamedSets(DataEngine dataEngine, Connection connection, string hierarchyUniqueName, SortOrder order)
        {
            // With a null name, no named set gets the first-place rule unless its own unique name
            // is null.
            var comparer = new MetadataComparer<NamedSetMetadata>(null);
            var unsortedMetadata = dataEngine.GetNamedSetsMetadata(connection, hierarchyUniqueName);
            return GetSortedMetadata(unsortedMetadata, comparer, order);
        }

        public static IEnumerable<NamedSetMetadata> GetSortedNamedSets(DataEngine dataEngine, Connection connection, SortOrder order)
        {
            var comparer = new MetadataComparer<NamedSetMetadata>(null);

            var unsortedMetadata = dataEngine.GetNamedSetsMetadata(connection);
            return GetSortedMetadata(unsortedMetadata, comparer, order);
        }
        #endregion NamedSet

        private static IEnumerable<T> GetSortedMetadata<T>(IEnumerable<T> unsortedMetadata, MetadataComparer<T> comparer, SortOrder order) where T : IOrderedMetadata
        {
            switch (order)
            {
                case SortOrder.CubeDefined:
                    // Example: Measures with ordinal 5, A with ordinal 2 and B with no ordinal
                    // give keys -1, 2 and 0, so the order is Measures, B, A.
                    return unsortedMetadata.OrderBy(metadata => comparer.GetSortOrdinal(metadata));
                case SortOrder.Alphabetical:
                    // Uses the comparer for the whole item, so Measures first, then captions.
                    return unsortedMetadata.OrderBy(metadata => metadata, comparer);
                default:
                    // Any value other than the two handled orders throws.
                    throw new InvalidEnumArgumentException();
            }
        }
    }

    /// <summary>
    /// Orders metadata so the item whose UniqueName equals the given name comes before the rest,
    /// comparing the others by caption. It also provides the key used for cube-defined order.
    /// </summary>
    internal class MetadataComparer<T> : Comparer<T> where T : IOrderedMetadata
    {
        private string _measuresUniqueName;

        public MetadataComparer(string measuresUniqueName)
        {
            _measuresUniqueName = measuresUniqueName;
        }

        public override int Compare(T x, T y)
        {
            // Reference check first; it also returns 0 when both arguments are null.
            if ((object)x == (object)y)
            {
                return 0;
            }

            // A null item or the Measures entry sorts before the other argument.
            if (x == null || x.UniqueName == _measuresUniqueName)
            {
                return -1;
            }

            if (y == null || y.UniqueName == _measuresUniqueName)
            {
                return 1;
            }

            // Culture-aware and case-insensitive, so "apple" and "Apple" compare equal. A null
            // caption sorts before any non-null one.
            return string.Compare(x.Caption, y.Caption, StringComparison.CurrentCultureIgnoreCase);
        }

        public int GetSortOrdinal(T metadata)
        {
            // -1 puts the Measures entry ahead of all items whose ordinal is 0 or more.
            if (metadata.UniqueName == _measuresUniqueName)
            {
                return -1;
            }

            // A missing ordinal counts as 0.
            return metadata.Ordinal.GetValueOrDefault();
        }
    }
}
