using TalmeVio.Data.AnalysisServices.Xmla;

namespace TalmeVio.Data.PowerPivot.AdomdXmla
{
    /// <summary>
    /// Wraps an ADOMD.NET restriction as an IXmlaRestriction; changes are made on the wrapped one.
    /// </summary>
    internal class AdomdXmlaRestriction : IXmlaRestriction
    {
        internal Microsoft.AnalysisServices.AdomdClient.AdomdRestriction _restriction;

        public AdomdXmlaRestriction(Microsoft.AnalysisServices.AdomdClient.AdomdRestriction restriction) { _restriction = restriction; }

        public string Name { get => _restriction.Name; set => _restriction.Name = value; }

        public object Value { get => _restriction.Value; set => _restriction.Value = value; }
    }
}
