/*
 * Defines the two-set MDX Generate function node.
 */
namespace TalmeVio.Data.AnalysisServices.Mdx
{
	class GenerateFunction : MdxTwoSetFunction
	{
		internal GenerateFunction(Query query)
			: base(query, "Generate")
		{
		}
	}
}
