// Stand-in for the PowerPoint interop assembly (Microsoft.Office.Interop.PowerPoint): callers only name the namespace.
namespace Microsoft.Office.Interop.PowerPoint
{
    public class Application { }
}
