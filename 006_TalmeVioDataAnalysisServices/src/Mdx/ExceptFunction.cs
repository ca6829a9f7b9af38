using TalmeVio.Data.ReportDefinition;
using System.Linq;
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Mdx {
	/// <summary>Represents an "Except set from the children of the specified hierarchy".
	/// Used to implement exception to the current axis selection.</summary>
	internal class ExceptFunction : MdxSetFunction {

		private Dimension m_Dimension;

		internal ExceptFunction(Query query)
			: base(query)
		{
		}

		public Dimension Dimension {
			get { return m_Dimension; }
			set { m_Dimension = value; }
		}


		/// <summary>Writes the MDX to return the set.</summary>
		protected override void WriteSet(StringBuilder sbMdx)
		{
			string exceptedMembers;
			bool hasExceptedMembers = HasExceptedMembers(out exceptedMembers);

			// Without excepted members the inner set is written on its own, with no Except call.
			if (hasExceptedMembers) {
				sbMdx.Append(" Except ( ");
			}

			InnerSet.WriteMdx(sbMdx);

			if (hasExceptedMembers) {

				sbMdx.Append(" , " + exceptedMembers + " )");
			}
		}

		/// <summary>Deals with the excepted members.</summary>
		private bool HasExceptedMembers(out string ExceptedMembers)
		{
			StringBuilder sb = new StringBuilder();

			bool dirty = false;
			foreach (MemberSelection ms in Dimension.MemberSelections) {
			}

			if (dirty) {
				sb.Append(" } ");
				ExceptedMembers = sb.ToString();
			} else {
				ExceptedMembers = null;
			}

			return dirty;
		}


	}
}
