namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// A measure of a report as old (V5) books name it: by its position or by its path.
    /// </summary>
    public class Element
    {
        public int Position { get; set; }

        public string Path { get; set; }
    }
}
