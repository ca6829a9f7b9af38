/*
 * A report identified by Guid, with its caption, report definition, member names per axis and
 * dimension, and nested child linked reports.
 */
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data;

namespace TalmeVio.Model
{
	public interface ILinkedReport : IGuidObject
    {
        bool HasUserDefinedCaption { get; }
        string Caption { get; }

        Report Report { get; }

        IEnumerable<string> GetMembers(Axes axis, int Dimension);

        IEnumerable<ILinkedReport> ChildLinkedReports { get; }
    }
}
