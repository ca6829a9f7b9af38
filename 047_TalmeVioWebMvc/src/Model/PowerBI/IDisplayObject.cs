/*
 * Declares settable Power BI display state: a filters-updated flag, filter values and a page name
 * to activate.
 */
using TalmeVio.Model;
using TalmeVio.Model.PowerBI.Json;

namespace TalmeVio.Web.Mvc.Model.PowerBI
{
    public interface IDisplayObject
    {
        bool FiltersUpdated { get; set; }
        Filter[] FilterValues { get; set; }
        string SetActivePageTo { get; set; }
    }
}
