/*
 * Writes an axis reference as MDX, such as Axis(1), by mapping the report axis to its MDX axis
 * number through the query. The function name depends on the server type.
 */
using System.Globalization;
using System.Linq;
using System.Text;

using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
	internal class AxisFunction : MdxSet
	{
		#region Constructors

		internal AxisFunction(Query query)
			: base(query)
		{
		}

		internal AxisFunction(Query query, TalmeVio.Data.ReportDefinition.Axes axis)
			: this(query)
		{
			Axis = axis;
		}

		#endregion

		#region Properties

		public TalmeVio.Data.ReportDefinition.Axes Axis { get; set; }

		/// <summary>
		/// Britevio uses Axes; every other server type uses Axis.
		/// </summary>
		public string AxisFunctionName
		{
			get
			{
				if (m_Query.ServerType == ServerTypes.Britevio)
				{
					return "Axes";
				}
				else
				{
					return "Axis";
				}
			}
		}

		#endregion

		protected override void WriteSet(StringBuilder sbMdx)
		{
			// Invariant culture keeps the number in plain digits, so an axis mapped to 1 gives
			// "Axis(1)", or "Axes(1)" on Britevio.
			sbMdx.Append(AxisFunctionName + "(" + m_Query.GetMdxAxisNumber(Axis).ToString(CultureInfo.InvariantCulture) + ")");
		}
	}
}
