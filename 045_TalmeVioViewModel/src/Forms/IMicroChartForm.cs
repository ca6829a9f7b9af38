/*
 * Declares a form that is initialised with a workbook, a connection and a dimension name, plus
 * either a MemberSelection or a SelectionItem, and exposes the resulting MicroChartMember.
 */
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
    public interface IMicroChartForm : IForm
    {
        MicroChartMember MicroChartMember { get; }

        void InitMicroChartForm(Workbook oWorkbook, Connection oConn, MemberSelection oMemberSelection, string strDimension);
        void InitMicroChartForm(Workbook oWorkbook, Connection oConn, SelectionItem oItem, string strDimension);
    }
}
