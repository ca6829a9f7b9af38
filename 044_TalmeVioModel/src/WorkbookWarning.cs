using System;
namespace TalmeVio.Model
{
    /// <summary>
    /// A warning to display on the ribbon
    /// </summary>
    public class WorkbookWarning
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorkbookWarning"/> class.
        /// </summary>
        /// <param name="message">The message on the button.</param>
        /// <param name="icon">The icon on the button.</param>
        public WorkbookWarning(string message, string icon)
        {
            // Values are stored as given; null message or icon is not rejected here.
            Message = message;
            Icon = icon;
        }

        /// <summary>
        /// Constructor used by the Workbook Analyser for linked reports
        /// </summary>
        public WorkbookWarning(string message, string icon, ILinkedReport rep) : this (message, icon)
        {
            // The message and icon are set by the chained constructor before the report is
            // attached.
            LinkedReport = rep;
        }


        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        public String Message { get; set; }

        /// <summary>
        /// Gets or sets the icon.
        /// </summary>
        public String Icon { get; set; }

        /// <summary>
        /// The linked report to be updated when the WARN button is pressed
        /// </summary>
        public ILinkedReport LinkedReport { get; set; }
    }
}
