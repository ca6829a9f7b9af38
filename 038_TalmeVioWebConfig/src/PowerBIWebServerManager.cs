using System;
using Microsoft.Web.Administration;

namespace TalmeVio.Web.Config
{
    /// <summary>
    /// Lets the site run inside the Power BI visual, which frames it from another origin: the
    /// browser then only sends the site's cookies when they are marked SameSite=None and Secure.
    /// </summary>
    public class PowerBIWebServerManager : IDisposable
    {
        private readonly ServerManager _server;
        private readonly bool _windowsAuthentication;

        public PowerBIWebServerManager(string server, bool windowsAuthentication)
        {
            _server = server.ToLower() != "localhost" ? ServerManager.OpenRemote(server) : new ServerManager();
            _windowsAuthentication = windowsAuthentication;
        }

        public void EnablePowerBIVisualSupport(string website, string directory)
        {
            Configuration config = _server.Sites[website].Applications[directory].GetWebConfiguration();

            ConfigurationSection cookies = config.GetSection("system.web/httpCookies");
            cookies.SetAttributeValue("sameSite", "None");
            cookies.SetAttributeValue("requireSSL", true);

            config.GetSection("system.web/sessionState").SetAttributeValue("cookieSameSite", "None");

            // The forms ticket is a cookie too; Windows authentication needs no cookie of its own.
            if (!_windowsAuthentication)
            {
                ConfigurationElement forms = config.GetSection("system.web/authentication").GetChildElement("forms");
                forms.SetAttributeValue("cookieSameSite", "None");
                forms.SetAttributeValue("requireSSL", true);
            }

            _server.CommitChanges();
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
