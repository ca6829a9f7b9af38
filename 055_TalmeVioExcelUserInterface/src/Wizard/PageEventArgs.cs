namespace TalmeVio.Excel.UserInterface.Wizard
{
    /// <summary>
    /// Page change of the wizard: Page is the page to go to; a handler that sets it to its own page keeps the wizard there.
    /// </summary>
    public class PageEventArgs : System.EventArgs
    {
        public PageEventArgs(WizardPage page)
        {
            Page = page;
        }

        public WizardPage Page { get; set; }
    }
}
