/*
 * Holds a fixed credits notice for a dialog to bind to. The text gives the add-in name, then
 * third-party libraries with their licence links, a blank line, and the map data sources. It is
 * built once in the constructor and never changes afterwards.
 */
using TalmeVio.Resources;

namespace TalmeVio.ViewModel
{
    public class CreditsViewModel
    {
        public CreditsViewModel()
        {
            // TextResources.AddinName is read only here, so the notice keeps the name current at
            // construction. Lines end with CRLF, giving one entry per line in a multi-line text
            // box.
            CreditsText = TextResources.AddinName + " contains software from:\r\n\r\n" +
                "Autofac - https://opensource.org/licenses/mit-license.php\r\n" +
                "Google.Apis - http://www.apache.org/licenses/LICENSE-2.0\r\n" +
                "LumenWorks - https://opensource.org/licenses/mit-license.php\r\n" +
                "Microsoft - https://www.microsoft.com/net/dotnet_library_license.htm\r\n" +
                "Newtonsoft.Json - https://raw.githubusercontent.com/JamesNK/Newtonsoft.Json/master/LICENSE.md\r\n" +
                "Npgsql - https://github.com/npgsql/npgsql/blob/master/LICENSE.txt\r\n" +
                "Tulpep - https://raw.githubusercontent.com/Tulpep/Active-Directory-Dialogs/master/LICENSE\r\n" +
                "WpfAnimatedGif - http://www.apache.org/licenses/LICENSE-2.0.txt\r\n" +
                "ChartJS - https://github.com/chartjs/Chart.js/blob/master/LICENSE.md\r\n" +
                "\r\n" +
                "Netherlands map courtesy of ESRI Nederland and University of Groningen -" +
                "https://creativecommons.org/licenses/by/3.0/nl/\r\n" +
                "German PLZ map courtesy of opendatasoft.com -" +
                "https://opendatacommons.org/licenses/odbl/1-0/\r\n" +
                "Selected other map data © OpenStreetMap contributors -" +
                "https://www.openstreetmap.org/copyright";

        }

        public string CreditsText { get; private set; }


    }
}
