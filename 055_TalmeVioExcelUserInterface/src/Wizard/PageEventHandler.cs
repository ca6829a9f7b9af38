namespace TalmeVio.Excel.UserInterface.Wizard
{
    /// <summary>
    /// Handler for wizard page events
    /// </summary>
    public delegate void PageEventHandler(object sender, PageEventArgs e);
}
