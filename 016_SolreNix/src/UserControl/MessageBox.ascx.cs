namespace SolreNix.UserControl
{
    using System.Web.UI;
    using System.Web.UI.WebControls;

    /// <summary>
    /// Message Box user control.
    /// </summary>
    public partial class MessageBox : System.Web.UI.UserControl
    {
        /// <summary>
        /// Gets or sets the message text.
        /// </summary>
        public string Text
        {
            get
            {
                return this.message.InnerText;
            }

            set
            {
                // InnerText encodes the value, so any markup in the message is shown literally.
                this.message.InnerText = value;
            }
        }        
    }
}
