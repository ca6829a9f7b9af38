/*
 * Checks a cube definition and fills in missing unique names. On the first failure it returns
 * false with the offending object and a resource key for the message. It first drops dimensions
 * with no hierarchies, then checks dimensions, then their hierarchies and levels, then the cube's
 * measures. This order means dimension names exist before hierarchy names are built from them, and
 * hierarchy names exist before level names. On success both outputs are null. PivotDataValidation
 * adds no rules of its own.
 */
using TalmeVio.Model;
using System;
using System.Linq;
using System.Xml.Serialization;
using TalmeVio.Collections;

using TalmeVio.ViewModel.Forms;

using PD = TalmeVio.Data.PivotDefinition;

namespace TalmeVio.ViewModel.PivotDefinition
{
    public class Validation
    {
        public Validation(DatabaseViewModel db, CubeViewModel cub)
        {
            this.db = db;
            this.cub = cub;
        }

        public virtual bool Validate(out object obj, out string message)
        {
            // The cube is changed here even if a later check fails.
            cub.Cube.Dimensions.RemoveAll(d => d.Hierarchies.Count == 0);

            foreach (PD.Dimension dim in cub.Cube.Dimensions)
            {
                if (string.IsNullOrEmpty(dim.Caption))
                {
                    obj = dim;
                    message = "pvtviewDimCapBlank";
                    return false;
                }
                if (string.IsNullOrEmpty(dim.UniqueName))
                {
                    string prefix = "[";
                    string suffix = "]";
                    // The name is "[" + caption-based candidate + "]", where the predicate accepts
                    // a candidate only if no dimension already has that bracketed name.
                    dim.UniqueName = prefix + StringExtensions.GetNextUniqueOrdinal(dim.Caption, null,
                        s => !cub.Cube.Dimensions.Any(d => d.UniqueName == prefix + s + suffix)) + suffix;
                }
            }

            // This is a lazy query, so the predicate below re-enumerates it and sees unique names
            // assigned earlier in the loop.
            var allHiers = cub.Cube.Dimensions.SelectMany(d => d.Hierarchies, (d, h) => new { Dimension = d, Hierarchy = h });

            foreach (var hier in allHiers)
            {
                if (StringExtensions.IsNullOrEmpty(hier.Hierarchy.Caption))
                {
                    // The reported object is the dimension-and-hierarchy pair, not the model
                    // hierarchy.
                    obj = hier;
                    message = "pvtviewHierCapBlank";
                    return false;
                }
                // Every level of a regular hierarchy needs a caption and a field. A parent-child
                // hierarchy is checked instead for its key, description and parent key fields.
                if (!hier.Hierarchy.IsParentChild && hier.Hierarchy.Levels.Any(lvl => StringExtensions.IsNullOrEmpty(lvl.Caption) || lvl.Field == null))
                {
                    obj = hier;
                    message = "pvtviewLevelCapOrFieldBlank";
                    return false;
                }
                if (hier.Hierarchy.IsParentChild &&
                    (string.IsNullOrEmpty(hier.Hierarchy.ParentChildDef.KeyField)
                    || string.IsNullOrEmpty(hier.Hierarchy.ParentChildDef.DescriptionField)
                    || string.IsNullOrEmpty(hier.Hierarchy.ParentChildDef.ParentKeyField)))
                {
                    obj = hier;
                    message = "pvtviewPCNoDef";
                    return false;
                }
                if (string.IsNullOrEmpty(hier.Hierarchy.UniqueName))
                {
                    // Hierarchy names nest inside the dimension name, for example "[Product]" and
                    // caption "Category" give "[Product].[Category]" when that name is free.
                    string prefix = hier.Dimension.UniqueName + ".[";
                    string suffix = "]";
                    hier.Hierarchy.UniqueName = prefix + StringExtensions.GetNextUniqueOrdinal(hier.Hierarchy.Caption, null,
                        s => !allHiers.Any(h => h.Hierarchy.UniqueName == prefix + s + suffix)) + suffix;
                }
                foreach (PD.Level level in hier.Hierarchy.Levels)
                {
                    if (string.IsNullOrEmpty(level.UniqueName))
                    {
                        // Level names nest one step further, for example
                        // "[Product].[Category].[Name]", and are kept unique only within their own
                        // hierarchy.
                        string prefix = hier.Hierarchy.UniqueName + ".[";
                        string suffix = "]";
                        level.UniqueName = prefix + StringExtensions.GetNextUniqueOrdinal(level.Caption, null,
                            s => !hier.Hierarchy.Levels.Any(l => l.UniqueName == prefix + s + suffix)) + suffix;
                    }
                }
            }

            foreach (MeasureViewModel meas in cub.Measures)
            {
                // The && binds before ||, so a blank caption always fails, while a missing field
                // fails unless the aggregate is Count.
                if (string.IsNullOrEmpty(meas.Caption) || meas.Field == null && meas.Aggregate != AggregateTypes.Count)
                {
                    obj = meas;
                    message = "pvtviewMeasureCapOrFieldBlank";
                    return false;
                }
                if (cub.Measures.Any(m => meas != m && meas.Caption == m.Caption))
                {
                    // A duplicate caption is reported against the cube, not the measure.
                    obj = cub;
                    message = "pvtviewMeasureCapDupe";
                    return false;
                }
                if (string.IsNullOrEmpty(meas.UniqueName))
                {
                    // Measure names are built by the metadata helper and kept unique among this
                    // cube's measures.
                    meas.UniqueName = PD.Metadata.GetMeasuresMemberUniqueName(StringExtensions.GetNextUniqueOrdinal(meas.Caption, null,
                        s => !cub.Measures.Any(m => m.UniqueName == PD.Metadata.GetMeasuresMemberUniqueName(s))));
                }
            }

            obj = null;
            message = null;
            return true;
        }

        protected DatabaseViewModel db;
        protected CubeViewModel cub;
    }

    public class PivotDataValidation : Validation
    {
        public PivotDataValidation(DatabaseViewModel db, CubeViewModel cub)
            : base(db, cub)
        {
        }
    }
}
