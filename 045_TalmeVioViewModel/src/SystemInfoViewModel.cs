/*
 * Builds a plain-text system report once, at construction, and keeps it in Info. The report has a
 * header with version and timestamp, then OS, Excel, license and extension sections. Each section
 * comes from a protected virtual method that a subclass can override. CopyInfo puts the stored
 * text on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using YasWorkbooks = TalmeVio.Model.WorkbookSet;
using YasRes = TalmeVio.Resources.TextResources;
using System.Text;
using System.Globalization;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Displays system information
    /// </summary>
    public class SystemInfoViewModel
    {
        private YasWorkbooks _wbs;

        public bool IsEvaulation { get; private set; }
        public bool IsValid { get; private set; }

        public Dictionary<string, string> LicenseDetails { get; private set; }
        public List<Tuple<string, string>> ExcelDetails { get; private set; }

        public SystemInfoViewModel(YasWorkbooks wbs, bool LicenseValid, bool LicenseEval, Dictionary<string, string> licenseDetails, List<Tuple<string, string>> excelDetails)
        {
            _wbs = wbs;
            IsEvaulation = LicenseValid;
            IsValid = LicenseEval;
            LicenseDetails = licenseDetails;
            ExcelDetails = excelDetails;
            InitialiseViewModel();
            CopyInfo = new RelayCommand(_ => OnCopyInfo());
        }

        public ICommand CopyInfo { get; set; }

        private void InitialiseViewModel()
        {
            Info = GetInfo();
        }

        public string Info { get; private set; }

        #region Common Functions

        /// <summary>
        /// Each section string already ends with a newline, and AppendLine adds one more, so a
        /// blank line separates the sections. The timestamp is the moment the view model was built,
        /// not the moment of copying.
        /// </summary>
        protected virtual string GetInfo()
        {
            StringBuilder info = new StringBuilder(1000);

            // The version is read from the assembly running this code.
            info.AppendLine("***** " + YasRes.GetString("mnuAddinName") + " " + string.Format("Version {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString()));
            info.AppendLine("***** " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());

            info.AppendLine("** SYSTEM INFO");
            info.AppendLine(GetOSDetails());

            info.AppendLine("** EXCEL INFO");
            info.AppendLine(GetExcelDetails());

            info.AppendLine("** LICENSE INFO");
            info.AppendLine(GetLicenseDetails());

            info.AppendLine("** EXTENSION INFO");
            info.AppendLine(_wbs.GetExtensionsDebugInfo());

            return info.ToString();
        }

        protected virtual string GetOSDetails()
        {
            StringBuilder info = new StringBuilder(1000);

            info.AppendLine("Platform=" + Environment.OSVersion.Platform.ToString());
            info.AppendLine("Version=" + Environment.OSVersion.VersionString);
            info.AppendLine("SP=" + Environment.OSVersion.ServicePack);
            info.AppendLine("x64=" + Environment.Is64BitOperatingSystem.ToString());
            info.AppendLine("x64 Process=" + Environment.Is64BitProcess.ToString());
            info.AppendLine("Locale=" + CultureInfo.CurrentCulture.EnglishName);

            return info.ToString();
        }

        protected virtual string GetExcelDetails()
        {
            StringBuilder info = new StringBuilder(1000);

            foreach (var item in ExcelDetails)
            {
                string line;

                // Names containing a colon already carry their own separator and are joined
                // directly. For example, ("Path:", "x") gives "Path:x", while ("Build", "16")
                // gives "=Build=16".
                if (item.Item1.Contains(":"))
                {
                    line = item.Item1 + item.Item2;
                }
                else
                {
                    line = "=" + item.Item1 + "=" + item.Item2;
                }

                info.AppendLine(line);
            }

            return info.ToString();
        }

        protected virtual string GetLicenseDetails()
        {
            StringBuilder info = new StringBuilder(1000);

            info.AppendLine("IsEval=" + this.IsEvaulation.ToString());
            info.AppendLine("IsValid=" + this.IsValid.ToString());
            // License entries follow in the dictionary's enumeration order, one "key=value" line
            // each.
            foreach (var d in this.LicenseDetails)
            {
                info.AppendLine(d.Key + "=" + d.Value);
            }


            return info.ToString();
        }

        protected virtual void OnCopyInfo()
        {
            // Copies the text captured at construction; it is not regenerated here.
            Clipboard.SetText(this.Info);
        }

        #endregion Common Functions
    }
}
