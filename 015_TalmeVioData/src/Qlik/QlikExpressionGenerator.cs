/*
 * Builds the calculation template list for Qlik; every call returns a new empty list, whatever the
 * accessor, connection or flags.
 */
using System;
using System.Collections.Generic;

using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.Qlik
{
    internal class QlikExpressionGenerator
    {
        internal static List<MdxCalculationTemplate> GetCalculationTemplates(DataAccessor dataAccessor, Connection conn, bool inReportContext, Boolean allowTimeShortcutFunctions)
        {
            List<MdxCalculationTemplate> calculationTemplateList = new List<MdxCalculationTemplate>();

            return calculationTemplateList;
        }

    }
}
