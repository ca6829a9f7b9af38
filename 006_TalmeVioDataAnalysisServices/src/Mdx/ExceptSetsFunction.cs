namespace TalmeVio.Data.AnalysisServices.Mdx {
	/// <summary>Represents an Except, but which includes all the tuple properties.</summary>
	internal class ExceptSetsFunction : MdxTwoSetFunction {

		/// <summary>
		/// Passes "Except" to the shared two-set writer.
		/// </summary>
		internal ExceptSetsFunction(Query query)
			: base(query, "Except")
		{
		}

	}
}
