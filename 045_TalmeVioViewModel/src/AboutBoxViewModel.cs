using TalmeVio.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using TalmeVio.Controller;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
    public class AboutBoxViewModel
    {
        public bool IsValid { get; private set; }
        public bool IsEval { get; private set; }
        public bool IsWhiteLabel { get; private set; }
        public string WhiteLabelType { get; private set; }
        /// <summary>
        /// Only the "hCydavanOnly" key is read here, and only for IscMORE white labels, so it must
        /// be non-null whenever such a label is used. Otherwise the dictionary is passed unchanged
        /// to the system-info dialog.
        /// </summary>
        public Dictionary<string, string> LicenseDetails { get; private set; }
        /// <summary>
        /// Not read by this class; it is only forwarded to the system-info dialog.
        /// </summary>
        public List<Tuple<string, string>> ExcelDetails { get; private set; }

        public AboutBoxViewModel(bool IsValid, bool IsEval, bool IsWhiteLabel, string WhiteLabelType, Dictionary<string, string> licenseDetails, List<Tuple<string, string>> excelDetails)
        {
            this.IsWhiteLabel = IsWhiteLabel;
            this.WhiteLabelType = WhiteLabelType;
            this.IsValid = IsValid;
            this.IsEval = IsEval;

            LicenseDetails = licenseDetails;
            ExcelDetails = excelDetails;

            // Runs before the commands are assigned, so nothing in initialisation can rely on
            // them.
            InitialiseViewModel();

            // Each handler ignores the command parameter.
            ShowSystemInfo = new RelayCommand((_) => OnShowSystemInfo());        
            ShowCredits = new RelayCommand((_) => OnShowCredits());            
            ShowReleaseNotes = new RelayCommand((_) => OnShowReleaseNotes());
        }

        public ICommand ShowSystemInfo { get; private set; }
        public ICommand ShowCredits { get; private set; }
        public ICommand ShowReleaseNotes { get; private set; }

        #region Methods

        private void InitialiseViewModel()
        {
            // The resource string becomes the format string, so AssemblyTitle appears only if that
            // string contains a {0} placeholder. For white labels this value is later overwritten
            // with plain "About".
            Text = string.Format("About " + TextResources.GetString("mnuAddinName"), AssemblyTitle);

            // This may be replaced further down for the norroMex Cydavan-only licence.
            ProductName = WhiteLabelController.GetProductName(WhiteLabelType);

            Version = string.Format("Version {0}", AssemblyVersion);

            // AssemblyCopyright and AssemblyCompany return an empty string rather than null when
            // the attribute is missing, so these calls get a string either way.
            Copyright = AssemblyCopyright.ToString();
            CompanyName = AssemblyCompany.ToString();

            // LoadedSplash must be set here so that UseDorriliaGreyStyle has a value to compare
            // against.
            SetSplashScreen();

            if (IsWhiteLabel)  // update labels
            {
                // This branch runs after GetProductName, so a matching licence replaces the
                // generic name. Any other licence value, or a missing key, keeps the generic name.
                if(WhiteLabelController.IscMORE(WhiteLabelType))
                {                    
                    const string NORROMEX_TAG_ONLY = "hCydavanOnly";
                    // Only the exact string "1" counts; values such as "true" or " 1" leave
                    // ProductName unchanged.
                    if (LicenseDetails.ContainsKey(NORROMEX_TAG_ONLY) && LicenseDetails[NORROMEX_TAG_ONLY] == "1")
                    {
                        ProductName = TextResources.GetString("mnuAddinName") + " (Cydavan cube connection only)";
                    }                   
                }
                
                // Replaces the formatted title for every white label, so no assembly title is
                // shown in that case.
                Text = "About";               
            }
        }
              

        public string Text { get; private set; }
        public string ProductName { get; private set; }
        public string Version { get; private set; }
        public string Copyright { get; private set; }
        public string CompanyName { get; private set; }
        public string LoadedSplash { get; private set; }        

        /// <summary>
        /// Compares path strings, so it is true for non-white-label builds and for the Dorrilia and
        /// Lordanor white labels.
        /// </summary>
        public bool UseDorriliaGreyStyle { get => LoadedSplash == DorriliaImg; }

        /// <summary>
        /// The first matching check wins. A white label that matches none leaves LoadedSplash null,
        /// so UseDorriliaGreyStyle is false.
        /// </summary>
        private void SetSplashScreen()
        {
            if (IsWhiteLabel)
            {
                if (WhiteLabelController.IscMORE(WhiteLabelType))
                {
                    LoadedSplash = norroMexImg;                    
                }
                else if (WhiteLabelController.IsCydavan(WhiteLabelType))
                {
                    LoadedSplash = TGKImg;                    
                }
                else if (WhiteLabelController.IsNorsano(WhiteLabelType))
                {
                    LoadedSplash = NorsanoImg;                    
                }
                else if (WhiteLabelController.IsIxreTo(WhiteLabelType))
                {
                    LoadedSplash = IxreToImg;                    
                }
                else if (WhiteLabelController.IsZenlaVel(WhiteLabelType))
                {
                    LoadedSplash = ZenlaVelImg;                    
                }
                else if (WhiteLabelController.IsBratevio(WhiteLabelType))
                {
                    LoadedSplash = BratevioImg;                    
                }
                else if (WhiteLabelController.IsClearview(WhiteLabelType))
                {
                    LoadedSplash = ClearviewImg;                    
                }
                else if (WhiteLabelController.IsTM1Vis(WhiteLabelType))
                {
                    LoadedSplash = TM1VisImg;
                }
                else if (WhiteLabelController.IsIxnelia(WhiteLabelType))
                {
                    LoadedSplash = IxneliaImg;
                }
                else if (WhiteLabelController.IsBritevio(WhiteLabelType))
                {
                    LoadedSplash = BritevioImg;
                }
                else if (WhiteLabelController.IsApollo(WhiteLabelType))
                {
                    LoadedSplash = ApolloImg;
                }
                else if (WhiteLabelController.IsAvant(WhiteLabelType))
                {
                    LoadedSplash = AvantImg;
                }
                else if (WhiteLabelController.IsDorrilia(WhiteLabelType) || WhiteLabelController.IsLordanor(WhiteLabelType))
                {
                    LoadedSplash = DorriliaImg;
                }
            }
            else
            {
                LoadedSplash = DorriliaImg;
            }
        }
        public string AssemblyTitle
        {
            get
            {
                // GetExecutingAssembly is the assembly holding this view model, not the host
                // process, so every Assembly* property reports this library's attributes.
                // Inherited attributes are not searched.
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    // An empty title is treated like a missing one and falls through to the file
                    // name.
                    if (titleAttribute.Title != "")
                    {
                        return titleAttribute.Title;
                    }
                }
                return System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        public string AssemblyVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public string AssemblyDescription
        {
            get
            {
                var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                // Only the first attribute found is used.
                return ((AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }

        public string AssemblyProduct
        {
            get
            {
                var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        public string AssemblyCopyright
        {
            get
            {
                var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        public string AssemblyCompany
        {
            get
            {
                var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }

        private void OnShowSystemInfo()
        {
            FormExtensions.ShowDialog<ISystemInfo>(f =>
            {
                // The workbook set is fetched from the service locator when the dialog opens, not
                // when this view model is built.
                f.SetContext(ServiceProvider.Current.GetInstance<Model.WorkbookSet>(), IsValid, IsEval, LicenseDetails, ExcelDetails);
            });
        }

        private void OnShowCredits()
        {
            // SetContext takes no arguments, so the credits dialog gets no data from this view
            // model.
            Action<TalmeVio.ViewModel.Forms.ICredits> creditsAction = f => {
                f.SetContext();
            };

            FormExtensions.ShowDialog<ICredits>(creditsAction);

        }

        private void OnShowReleaseNotes()
        {
            // UseShellExecute lets the operating system open the web address with its default
            // handler instead of trying to run it as an executable. Setting it explicitly keeps
            // this working where the default is false.
            Process.Start(new ProcessStartInfo
            {
                UseShellExecute = true,                
                FileName = "https://help.example/release-notes-f0a5a653-4b25-42bf-a4c1-e0e453541191"
            });
        }

        #endregion Methods

        #region SplashScreenImagePath
        /// <summary>
        /// Each value is a pack-style resource path: the part before ";component" names the
        /// assembly, and the rest is the file inside it.
        /// </summary>
        public string TalmeVioIcon { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Icons/TalmeVio.ico"; } }

        public string TalmeVioImg { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Forms/Images/picTalmeVio.Image.png"; } }

        public string TM1VisImg { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Forms/Images/TM1About.png"; } }

        public string NorsanoImg { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Forms/Images/picNorsano.Image.png"; } }

        public string ClearviewImg { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Forms/Images/picClearview.Image.png"; } }

        public string norroMexImg { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Forms/Images/piccMore.Image.png"; } }

        public string ZenlaVelImg { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Forms/Images/picZenlaVel.Image.png"; } }

        public string ZenlaVelInitialImg { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Forms/Images/picZenlaVel.InitialImage.png"; } }

        public string BratevioImg { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Forms/Images/picBratevio.Image.png"; } }

        public string TGKImg { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Forms/Images/picTGK.Image.png"; } }

        public string IxneliaImg { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Forms/Images/Ixnelia.png"; } }

        public string IxreToImg { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Forms/Images/picIxreTo.Image.png"; } }

        public string ApolloImg { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Forms/Images/APOLLO.png"; } }

        public string AvantImg { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Forms/Images/picAvant.png"; } }

        public string DorriliaImg { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Forms/Images/Dorrilia.png"; } }

        public string LordanorXLImg { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Forms/Images/lordanorxl.png"; } }

        public string BritevioImg { get { return "/TalmeVio.Excel.UserInterface.Wpf;component/Forms/Images/Britevio.png"; } }
        #endregion SplashScreenImagePath
    }
}
