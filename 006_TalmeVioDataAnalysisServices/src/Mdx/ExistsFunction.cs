/*
 * Wraps an inner set in an Exists call, limited by a slice tuple and/or a measure group name. Also
 * builds an Extract of a dimension from the axis the dimension sits on.
 */
using System.Linq;
using System.Text;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices.Mdx {
	/// <summary>Represents an "Exists".</summary>
	internal class ExistsFunction : MdxSetFunction {

		internal ExistsFunction(Query query)
			: base(query)
		{
		}

		internal Exists Exists { get; set; }

		/// <summary>Writes the MDX to return the set.</summary>
		protected override void WriteSet(StringBuilder sbMdx)
		{
			// When the server type is Unknown, the inner set is written unchanged, with no Exists
			// wrapper.
			if (m_Query.ServerType != ServerTypes.Unknown) {

				sbMdx.Append("Exists( ");
				InnerSet.WriteMdx(sbMdx);

				bool doneCommaAlready = false;

				if (Exists != null && Exists.Slice.Count > 0) {
					doneCommaAlready = true;
					sbMdx.Append(", ");
					// The slice tuple becomes the second Exists argument, in parentheses.
					AddTupleClause(sbMdx, Exists.Slice, "(", ")", false, false, false);
				}

				if (Exists != null && !Exists.MeasureGroup.IsNullOrEmpty()) {
					if (!doneCommaAlready) {
						sbMdx.Append(", ");
					}

					sbMdx.Append(", \"" + Exists.MeasureGroup + "\"");
				}

				sbMdx.Append(" )");

			} else {
				// Exists not supported by this server so calculate the standard way.
				InnerSet.WriteMdx(sbMdx);
			}
		}

	}


	/// <summary>
	/// Writes Extract(axis set, dimension unique name), with the axis taken from the axis that owns
	/// the dimension.
	/// </summary>
	internal class ExtractFunction : MdxSet {

		internal ExtractFunction(Query query)
			: base(query)
		{
		}

		public Dimension Dimension { get; set; }


		/// <summary>Writes the MDX to return the set.</summary>
		protected override void WriteSet(StringBuilder sbMdx)
		{
			AxisFunction axisFunction = new AxisFunction(m_Query, Dimension.Dimensions.Axis.ID);

			sbMdx.Append(" Extract ( " + axisFunction.Mdx + ", " + Dimension.UniqueName + ")");
		}
	}
}
