/*
 * Holds public fields only: error info, two 64-bit model serial numbers, and arrays of
 * view-request and system-action results.
 */
using System;

namespace TalmeVio.Data.Dorrilia.Refresh
{
    public class ViewRequestSetResult
    {
        public ErrorInfo errorInfo;
        public Int64 modelSerialNumber;
        public Int64 modelDefinitionSerialNumber;

        public ViewRequestResult[] viewRequestResults;
        public SystemActionResult[] systemActionResults;
    }
}
