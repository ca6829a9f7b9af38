/*
 * Copies the user's SingleMembersOnFilters setting onto every dimension of every axis of a report;
 * ExcelGridController.InitDefaults calls it after setting grid defaults.
 */
using Serilog;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Collections;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model.Settings;

namespace TalmeVio.Excel.Controller
{
    internal class ExcelReportController
    {
        internal static void Init(Report rep, UserSettings settings)
        {
            rep.Axes.SelectMany(ax => ax.Dimensions, (ax, dim) => dim).ForEach(d =>
                {
                    d.SingleMembersOnFilters = settings.SingleMembersOnFilters;
                });
        }

    }
}
