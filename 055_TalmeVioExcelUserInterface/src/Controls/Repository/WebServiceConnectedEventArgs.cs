using System;

namespace TalmeVio.Excel.UserInterface.Controls.Repository
{
    /// <summary>
    /// Result of connecting to a repository web site: whether it succeeded, its address, application directory and kind.
    /// </summary>
    public class WebServiceConnectedEventArgs : EventArgs
    {
        public WebServiceConnectedEventArgs(bool connected, string webSiteAddress, string appDirectory, bool isSharePoint)
        {
            Connected = connected;
            WebSiteAddress = webSiteAddress;
            AppDirectory = appDirectory;
            IsSharePoint = isSharePoint;
        }

        public bool Connected { get; private set; }
        public string WebSiteAddress { get; private set; }
        public string AppDirectory { get; private set; }
        public bool IsSharePoint { get; private set; }
    }
}
