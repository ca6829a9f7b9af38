/*
 * Adds cube checks to the base validation: once the base check passes, dimensions are scanned in
 * order and the first failing one is returned in obj with a message key.
 */
using TalmeVio.Model;
using System;
using System.Linq;

namespace TalmeVio.ViewModel.PivotDefinition
{
    public class CubeFileValidation : Validation
    {	
		public CubeFileValidation(DatabaseViewModel db, CubeViewModel cub) : base(db, cub) { }
        public override bool Validate(out object obj, out string message)
        {
			if (!base.Validate(out obj, out message))
			{
				return false;
			}
			foreach (var dim in this.cub.Cube.Dimensions)
			{
				if (dim.Hierarchies.Any(h => h.Levels.Count == 0))
				{
					obj = dim;
					message = "pvtviewHierNoLevels";
					return false;
				}

				// Captions of multi-level hierarchies and all level captions must be distinct
				// within a dimension.
				if ((dim.Hierarchies.Where(h => h.Levels.Count > 1).Select(h => h.Caption).
					Concat(dim.Hierarchies.SelectMany(h => h.Levels).Select(l => l.Caption)).
					GroupBy(cap => cap).
					Where(grp => grp.Count() > 1).
					Select(grp => grp.Key).Count()) > 0)
				{
					obj = dim;
					message = "pvtviewHierOrLevelCapDupe";
					return false;
				}
			}
			return true;
        }
    }
}
