/*
 * Maps OLAP tree nodes to display data: an image kind becomes a relative image path, and an object
 * type becomes a short code string. The node overload of the code lookup passes the node's type to
 * the type overload. Any value without a mapping throws ArgumentException rather than falling back
 * to a default.
 */
using System;
using TalmeVio.View;

namespace TalmeVio.Web.Site.UserControl
{
	public static class OlapNodeExtensions
	{
		
		/// <summary>
		/// Several kinds share an image, e.g. ParameterDimensionMeasure reuses Measure.gif; only
		/// NamedSet maps to a PNG.
		/// </summary>
		public static string GetImage(this OlapNode olapobj)
		{
			switch (olapobj.Image)
			{
				case OlapObjectImageType.DisplayFolder: return ("../Images/Folder.gif");
				case OlapObjectImageType.DisplayFolderMoreFolder: return ("../Images/FolderMore.gif");
				case OlapObjectImageType.DimensionStandard: return ("../Images/Dimension.gif");
				case OlapObjectImageType.Measure: return ("../Images/Measure.gif");
				case OlapObjectImageType.HierarchyAttribute: return ("../Images/AttributeHierarchy.gif");
				case OlapObjectImageType.HierarchyUser: return ("../Images/Hierarchy.gif");
				case OlapObjectImageType.HierarchyParentchild: return ("../Images/ParentChildHierarchy.gif");
				case OlapObjectImageType.ParameterDimensionMeasure: return ("../Images/Measure.gif");
				case OlapObjectImageType.MeasureGroup: return ("../Images/MeasureGroup.gif");
				case OlapObjectImageType.MeasureCalculated: return ("../Images/CalculatedMeasure.gif");
				case OlapObjectImageType.Kpi: return ("../Images/Kpi.gif");
                case OlapObjectImageType.NamedSet: return ("../Images/Set.png");

                default: throw new ArgumentException();
            }		
		}

        public static string GetObjTypeString(this OlapNode olapobj)
        {
            // Reads the node's Type, not its Image, so the code and the icon from GetImage come
            // from separate properties.
            return GetObjTypeString(olapobj.Type);
        }
        
		public static string GetObjTypeString(this OlapObjectType objtype)
		{
			switch (objtype)
			{
				case TalmeVio.View.OlapObjectType.Dimension: return ("DF");
				case TalmeVio.View.OlapObjectType.MeasureGroup: return ("MG");
				case TalmeVio.View.OlapObjectType.CalculatedMeasure: return ("M");
				// Both calculated-measure kinds give M, so callers cannot tell them apart by this
				// code.
				case TalmeVio.View.OlapObjectType.LocalCalculatedMeasureGroup: return ("M");
				case TalmeVio.View.OlapObjectType.Hierarchy: return ("L");
				case TalmeVio.View.OlapObjectType.Kpi: return ("K");
                case TalmeVio.View.OlapObjectType.NamedSet: return ("NS");
				default: throw new ArgumentException();
			}
		}
	}
}
