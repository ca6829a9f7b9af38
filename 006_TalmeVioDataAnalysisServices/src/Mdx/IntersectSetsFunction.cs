/*
 * Defines the two-set MDX Intersect function node.
 */
namespace TalmeVio.Data.AnalysisServices.Mdx
{
	class IntersectSetsFunction : MdxTwoSetFunction
	{
		internal IntersectSetsFunction(Query query)
			: base(query, "Intersect")
		{
		}
	}
}
