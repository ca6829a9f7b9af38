/*
 * Declares one method that turns a WebBook into a byte array.
 */
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Mvc.View.Templates
{
    public interface ITemplateGenerator
    {
        byte[] GenerateTemplate(WebBook book);
    }
}
