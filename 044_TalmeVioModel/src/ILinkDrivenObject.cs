namespace TalmeVio.Model
{
    /// <summary>	Interface for an object driven by report links. </summary>
    public interface ILinkDrivenObject : IGuidObject
    {
        /// <summary>	true if the object refreshes when a report link changes, false if not. </summary>
        bool RefreshOnReportLinkChange { get; }
    }
}
