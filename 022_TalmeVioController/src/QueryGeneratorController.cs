/*
 * Prepares a copied query generator by giving it a new Guid and passing its query to the
 * workbook's UpdateConnection, in that order.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Resources;
using TalmeVio.Extensions;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model.SpreadsheetFunctions;
using static TalmeVio.Data.MemberInfo;
using TalmeVio.Model;

namespace TalmeVio.Controller
{
    public static class QueryGeneratorController
    {
        public static void UpdateNewDuplicatedQueryGenerator(Workbook book, QueryGenerator gen)
        {
            gen.Guid = Guid.NewGuid();
            book.UpdateConnection(gen.Query);
        }
    }
}
