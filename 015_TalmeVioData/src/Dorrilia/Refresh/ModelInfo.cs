/*
 * Model information type that declares no members.
 */
namespace TalmeVio.Data.Dorrilia.Refresh
{
    public class ModelInfo
    {
    }
}
