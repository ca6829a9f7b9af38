/*
 * Excel-specific viewport that can be bound to a chart or a shape group on a worksheet.
 * AttachSpreadsheetObjects finds that shape by name on the recorded sheet and keeps it in Shape.
 * Once Shape is set, the sheet-name and ID getters report the live shape's values rather than the
 * stored ones, and GetDrivingRanges gathers the cells the charts' series formulas point at.
 * Copying carries the Shape reference across along with the base properties.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using TalmeVio.Model;
using TalmeVio.Model.Shapes;
using TalmeVio.Excel.Model.Shapes;

namespace TalmeVio.Excel.Model
{
    /// <summary>
	/// Represents the area a single query result should take up when output to a Spreadsheet-Compatible device.
	/// </summary>
	public class Viewport : TalmeVio.Model.Viewport
    {
        #region Properties

        #region Excel-Specific
        
        /// <summary>
        /// Gets or sets the Excel Floating Object that this Viewport window is attached to, if any.
        /// </summary>
        public Shapes.Shape Shape { get; set; }
		#endregion

		#endregion
        #region Functions

        public override void CopyFrom(TalmeVio.Model.Viewport src, TalmeVio.Model.Workbook book)
        {
            base.CopyFrom(src, book);
            CopySpreadsheetProperies(src);
        }

        /// <summary>
        /// The cast assumes src is this Excel Viewport type and throws InvalidCastException for any
        /// other subclass.
        /// </summary>
        public override void CopySpreadsheetProperies(TalmeVio.Model.Viewport src)
        {
            base.CopySpreadsheetProperies(src);
            Shape = ((Viewport)src).Shape;
        }

        public override void AttachSpreadsheetObjects(TalmeVio.Model.Workbook book)
        {
            base.AttachSpreadsheetObjects(book);
            
            // Only charts and shape groups are looked up. For other types, or an empty ID, Shape
            // is left as it was. A missing sheet or name sets it to null.
            if (Type == Types.FloatingObject)
            {
                if (!FloatingObjectID.IsNullOrEmpty())
                {
                    switch (FloatingObjectType)
                    {
                        case FloatingObjectTypes.SpreadsheetChart:
                        case FloatingObjectTypes.ShapeGroup:
                            var ws = book.Worksheets[FloatingObjectSheetName];
							Shape = ws?.Shapes.FirstOrDefault(s => s.Name == FloatingObjectID) as Shapes.Shape;
							break;
					}
				}
			}
		}

		#endregion

		#region Late Bound Shape

        public override List<TalmeVio.Model.Range> GetDrivingRanges()
        {
			// For charts and groups the result comes only from series formulas, and an unattached
			// Shape yields an empty list. Ranges are merged per sheet, and a null union becomes an
			// empty list. Other viewport kinds use the base logic.
			if (Type == Types.FloatingObject)
			{
				if (FloatingObjectType == FloatingObjectTypes.SpreadsheetChart || FloatingObjectType == FloatingObjectTypes.ShapeGroup)
				{
					List<TalmeVio.Model.Range> res = new List<TalmeVio.Model.Range>();

					if (Shape != null)
					{
						var spreadsheetCommon = Shape.Worksheet.Workbook.QueryEngine.SpreadsheetCommon;

						if (FloatingObjectType == FloatingObjectTypes.SpreadsheetChart)
						{
							var chartObj = ChartFromShape(FloatingObjectID);
							if (chartObj != null)
							{
								AddRanges(Shape.Worksheet, chartObj.Chart, spreadsheetCommon, res);
							}
						}
						else if (FloatingObjectType == FloatingObjectTypes.ShapeGroup)
						{
							// Only chart members of a group contribute, and each one is matched to
							// a chart object by its item name.
							foreach (var item in Shape.GroupItems)
							{
								if (item.Type == TalmeVio.Model.Shapes.Types.Chart)
								{
									var chartObj = ChartFromShape(item.Name);
									if (chartObj != null)
									{
										AddRanges(Shape.Worksheet, chartObj.Chart, spreadsheetCommon, res);
									}
								}
							}
						}
					}

					return TalmeVio.Model.Range.UnionAllBySheet(res) ?? new List<TalmeVio.Model.Range>();
				}
			}

			return base.GetDrivingRanges();
        }

		/// <summary>
		/// Searches the attached shape's worksheet, so callers must first check that Shape is not
		/// null. Returns null when no chart object has that name.
		/// </summary>
		private IChartObject ChartFromShape(string shpName)
        {
			return Shape.Worksheet.ChartObjects.FirstOrDefault(co => co.Name == shpName);
        }

		/// <summary>
		/// Adds the ranges a chart's SERIES formulae refer to (name, categories, values, bubble
		/// sizes). Literal text, arrays and numbers are skipped.
		/// </summary>
		private static void AddRanges(Worksheet ws, IChart chart, SpreadsheetCommon spreadsheetCommon, List<TalmeVio.Model.Range> res)
		{
			foreach (var series in chart.SeriesCollection)
			{
				var args = spreadsheetCommon.ParseFormulaArguments(series.Formula, "SERIES");
				if (args == null)
					continue;
				// Example: for SERIES arguments Sheet1!$B$1, Sheet1!$A$2:$A$5, Sheet1!$B$2:$B$5
				// and 1, the first three are evaluated as ranges and 1 is skipped as a number.
				// Arguments past the fifth are ignored.
				foreach (var arg in args.Take(5).Select(a => a.Trim()))
				{
					if (arg.Length == 0 || arg[0] == '"' || arg[0] == '{' || double.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
						continue;
					if (ws.EvaluateRange(arg) is Range rng)
						res.Add(rng);
				}
			}
		}

		public override string FloatingObjectSheetName
		{
			get
			{
				if (Type == Types.FloatingObject)
				{
					switch (FloatingObjectType)
					{
						case FloatingObjectTypes.SpreadsheetChart:
						case FloatingObjectTypes.ShapeGroup:
							if (Shape != null)
							{
								return Shape.Worksheet.Name;
							}
							break;
						default:
							if (_workbook != null)
							{
								// Other floating objects are found by GUID. The ID must parse as a
								// Guid, and the first sheet holding a floating object with it
								// supplies the name. Otherwise the stored value is used.
								if (Guid.TryParse(FloatingObjectID, out var g))
								{
									var ws = _workbook.Worksheets.Where(w => w.FloatingObjects.OfType<IGuidObject>().Any(f => f.Guid.Equals(g))).FirstOrDefault();
									if (ws != null)
										return ws.Name;
								}
							}
							break;
					}
				}

				return base.FloatingObjectSheetName;
			}

			// The setter stores only the base value, so while a shape is attached the getter may
			// return something other than what was set.
			set => base.FloatingObjectSheetName = value;
		}
        public override string FloatingObjectID
		{
			get
			{
				if (Type == Types.FloatingObject)
				{
					switch (FloatingObjectType)
					{
						case FloatingObjectTypes.SpreadsheetChart:
						case FloatingObjectTypes.ShapeGroup:
							if (Shape != null)
							{
								// Any exception while reading the live shape's name is swallowed,
								// and the stored ID is returned instead.
								try
								{
									return Shape.Name;
								}
								catch { }
							}
							break;
					}
				}

				return base.FloatingObjectID;
			}

			set => base.FloatingObjectID = value;
		}

        #endregion
    }
}
