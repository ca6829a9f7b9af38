/*
 * Adapts a SpreadsheetGear IHyperlink to the application's Hyperlink model. Every property get and
 * set, and Delete, forward straight to the wrapped object, so changes land on the spreadsheet at
 * once and nothing is cached here.
 */
using SpreadsheetGear;

namespace TalmeVio.Web.Mvc.Model
{
    public class Hyperlink : TalmeVio.Model.Hyperlink
    {        
        private IHyperlink _hyperlink;

        /// <summary>
        /// Code outside this assembly cannot construct one. HyperlinkCollection builds these around
        /// the items of a SpreadsheetGear hyperlink list.
        /// </summary>
        internal Hyperlink(IHyperlink hyperlink)
        {
            _hyperlink = hyperlink;
        }

        public override string Address
        {
            get
            {
                return _hyperlink.Address;
            }
            set
            {
                _hyperlink.Address = value;
            }
        }

        public override string EmailSubject
        {
            // Reads and writes the email subject of the hyperlink.
            get
            {
                return _hyperlink.EmailSubject;
            }
            set
            {
                _hyperlink.EmailSubject = value;
            }
        }

        public override string ScreenTip
        {
            get
            {
                return _hyperlink.ScreenTip;
            }
            set
            {       
                _hyperlink.ScreenTip = value;
            }
        }

        public override string SubAddress
        {
            get
            {
                return _hyperlink.SubAddress;
            }
            set
            {
                _hyperlink.SubAddress = value;
            }
        }

        public override string TextToDisplay
        {
            get
            {
                return _hyperlink.TextToDisplay;
            }
            set
            {
                _hyperlink.TextToDisplay = value;
            }
        }

        /// <summary>
        /// Deletes the underlying hyperlink; this wrapper still holds the reference to the deleted
        /// object after the call.
        /// </summary>
        public override void Delete()
        {
            this._hyperlink.Delete();
        }
    }
}
