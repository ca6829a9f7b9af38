/*
 * Base for readers that fetch a worksheet range as a 2-D array and parse its cells as doubles
 * using the culture given at construction.
 */
using System;
using System.Globalization;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Model;

namespace TalmeVio.View
{
	public abstract class ExcelDataReaderBase
	{
		protected CultureInfo _currentCulture;

		public ExcelDataReaderBase(CultureInfo CurrentCulture)
		{
			_currentCulture = CurrentCulture;
		}

		protected object[,] GetData(Range dataRange)
		{
			// Clipping to the used range keeps large selections from reading empty cells; no
			// overlap returns null.
			Range bounded = dataRange.Intersect(dataRange.Worksheet.UsedRange);

			if(bounded == null || bounded.Count == 0)
			{
				return null;
			}

			return bounded.Value as object[,];
		}

		protected bool TryGetDouble(object o, out double d)
		{
			if (o == null)
			{
				d = 0;
				return false;
			}
			else if (o.GetType() == typeof(double))
			{
				d = (double)o;
				return true;
			}
			else
			{
				// Values that are not doubles, such as strings, are parsed with NumberStyles.Any
				// in the reader's culture.
				return double.TryParse(o.ToString(), NumberStyles.Any, _currentCulture, out d);
			}
		}
	}
}
