/*
 * Ways an MDX override can apply; None is zero and so the default.
 */
namespace TalmeVio.Data.ReportDefinition
{
    public enum MdxOverrideMethods
    {
      None,
      InnerSet,
      WholeDimension,
      SingleMember
    }
}
