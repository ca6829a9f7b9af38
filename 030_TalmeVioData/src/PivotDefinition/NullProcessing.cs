/*
 * The numbers are explicit and out of declaration order: Preserve is 0 and Automatic is 4.
 */
namespace TalmeVio.Data.PivotDefinition
{
    public enum NullProcessing
    {
        Automatic=4,
        Error=1,
        Preserve=0,
        UnknownMember=2,
        ZeroOrBlank=3,
        None=5
    }
}
