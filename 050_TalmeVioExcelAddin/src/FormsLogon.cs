namespace TalmeVio.Excel.Addin
{
    /// <summary>
    /// The add-in's logon form. Core creates one at start-up only to read the screen DPI from its Graphics.
    /// </summary>
    internal class FormsLogon : System.Windows.Forms.Form
    {
        public FormsLogon()
        {
            Text = "Logon";
        }
    }
}
