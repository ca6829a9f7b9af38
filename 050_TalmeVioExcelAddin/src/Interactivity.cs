namespace TalmeVio.Excel.Addin
{
    /// <summary>
    /// The click counts with which a cell's interactive links are run: a drill is a double click.
    /// </summary>
    internal enum Interactivity
    {
        Drill = 2
    }
}
