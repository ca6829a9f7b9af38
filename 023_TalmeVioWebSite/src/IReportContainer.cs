/*
 * Exposes open workbooks and analytics books by GUID; Deserialise looks up connections in them.
 */
using System;
using System.Collections.Generic;

namespace TalmeVio.Web.Site
{
    public interface IReportContainer
    {
        IDictionary<Guid, MvcWorkbook> OpenWorkbooks { get; }
        IDictionary<Guid, AnalyticsMvcBook> OpenAnalyticsbooks { get; }
    }
}
