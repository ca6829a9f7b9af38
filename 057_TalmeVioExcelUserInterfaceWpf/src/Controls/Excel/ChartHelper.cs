/*
 * Gives the shared chart-scripting base class its resources from this WPF assembly and adds script
 * that depends on language and culture. Text resources are read as UTF-8 from the assembly's
 * Resources folder, and binary ones as bytes from its Resources/NewSmallMultiples folder.
 * WriteAdditionalScript adds the language's text script, and RegisterScriptLocalisables writes the
 * workbook culture's number and date settings as script globals. The context passed in must hold a
 * workbook by the time the localisable values are written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using TalmeVio.Data;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Publication;
using TalmeVio.Model;
using TalmeVio.Model.Document;
using TalmeVio.Resources;
using TalmeVio.View.Charting;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using Excel = Microsoft.Office.Interop.Excel;
using TalmeVio.ViewModel.Forms;
using System.Windows.Resources;
using Excel2 = Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using System.Web;
using TalmeVio.Data.Client;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// A control that contains full interactive small multiples.
    /// </summary>
    public partial class NewSmallmultipleView : WebViewControl, INewSmallMultipleChart
    {
    }

    public class ChartHelper : JSChartHelper
    {
        /// <summary>
        /// Read only by RegisterScriptLocalisables, for the workbook's culture.
        /// </summary>
        private ApplicationContext _ctx;

        public ChartHelper(ApplicationContext ctx)
        {
            _ctx = ctx;
        }

        public static Stream GetEmbeddedResourceStream(string file)
        {
            // The component path is relative, so a file such as "a/b.js" resolves to
            // Resources/a/b.js in this assembly.
            StreamResourceInfo sri = Application.GetResourceStream(new Uri("TalmeVio.Excel.UserInterface.Wpf;component/Resources/" + file, UriKind.Relative));
            return sri.Stream;
        }

        internal static string GetEmbeddedResourceString(string file)
        {
            Stream stream = GetEmbeddedResourceStream(file);
            // Disposing the reader also closes the resource stream, so callers of this method get
            // a string and hold no open stream.
            using (StreamReader rdr = new StreamReader(stream, Encoding.UTF8))
            {
                return rdr.ReadToEnd();
            }
        }

        protected override string GetResourceString(string file)
        {
            return GetEmbeddedResourceString(file);
        }

        protected override byte[] GetResourceData(string file)
        {
            // The base folder is NewSmallMultiples under Resources, unlike the text lookup, so
            // "x.png" resolves to Resources/NewSmallMultiples/x.png.
            StreamResourceInfo sri = Application.GetResourceStream(new Uri("TalmeVio.Excel.UserInterface.Wpf;component/Resources/NewSmallMultiples/" + file, UriKind.Relative));
            using (MemoryStream ms = new MemoryStream())
            {
                // The whole resource is copied into memory so the bytes can be returned as one
                // array.
                sri.Stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        protected override void WriteAdditionalScript(StringBuilder supportHtml)
        {
            // When TextResources.LangID is N, this loads
            // Resources/NewSmallMultiples/TextResources/ResN.js and inlines it inside a script
            // tag.
            supportHtml.AppendLine("<script>" + GetResourceString("NewSmallMultiples/TextResources/Res" + TextResources.LangID + ".js") + "</script>");
        }

        public override void RegisterScriptLocalisables(StringBuilder sb)
        {
            System.Globalization.CultureInfo uiculture;
            // The workbook's culture is used, not the thread's UI culture, so the script formats
            // numbers and dates the way the workbook does.
            uiculture = _ctx.Workbook.CurrentCulture;

            // Each global assignment ends with a newline, so every value is its own script
            // statement.
            sb.AppendLine("<script type=\"text/javascript\">\n" +
                //Provide the currency symbol used for the Excel sheet
                "CurrencySymbol = \"" + uiculture.NumberFormat.CurrencySymbol + "\"\n" +
                "IsoCurrencySymbol = \"" + NumberFormatConvertor.GetISOCurrencySymbol(uiculture) + "\"\n" +

                //Provide the Thousand separator used for the Excel sheet
                "ThousandSeparator = \"" + uiculture.NumberFormat.NumberGroupSeparator + "\"\n" +

                //Provide the Decimal point used for the Excel sheet
                "DecimalPoint = \"" + uiculture.NumberFormat.NumberDecimalSeparator + "\"\n" +

                //Provide the Locale date format (ShortDateFomat) used for the Excel sheet
                "ShortDatePattern = \"" + uiculture.DateTimeFormat.ShortDatePattern + "\"\n" +

                //Provide the Locale setting of the Windows
                "Locale = \"" + uiculture.Name + "\"\n" +

                "</script>");
        }
    }
}
