using System.Collections.Generic;
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Mdx {

	internal class DimensionSet : MdxSetFunction {

		internal DimensionSet(Query query, string uniqueName)
			: base(query)
		{
			UniqueName = uniqueName;
			ExtraCalculatedMembers = new List<string>();
		}

		public string UniqueName { get; private set; }

		/// <summary>Extra Formula of Calculated members to be added to this set, in addition to the other members.</summary>
		public List<string> ExtraCalculatedMembers { get; private set; }

		/// <summary>Writes the MDX to return the set.</summary>
		protected override void WriteSet(StringBuilder sbMdx)
		{
			// Braces are written only when extra formulas exist, so a plain set passes through
			// unwrapped and the formulas join the inner set's members.
			bool addCalcMembers = ExtraCalculatedMembers.Count > 0;

			if (addCalcMembers) {
				sbMdx.Append("{");
			}

			InnerSet.WriteMdx(sbMdx);

			if (addCalcMembers) {
				foreach (string calcMemberMdx in ExtraCalculatedMembers) {
					// Each formula goes in after a comma inside the same braces, so it must be a
					// valid set member expression on its own.
					sbMdx.Append("," + calcMemberMdx);
				}

				sbMdx.Append("}");
			}
		}
	}

}
