namespace TalmeVio.Excel.Licensing.Properties
{

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    [global::System.ComponentModel.LicenseProviderAttribute(typeof(TalmeVio.Common.Account))]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        
        private static Settings defaultInstance;

        static Settings()
        {
            global::System.ComponentModel.LicenseManager.Validate(typeof(Settings));
            defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        }

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }
    }
}

[global::System.ComponentModel.LicenseProviderAttribute(typeof(TalmeVio.Common.Account))]
internal sealed class LicenseHolder
{
    static LicenseHolder()
    {
        global::System.ComponentModel.LicenseManager.Validate(typeof(LicenseHolder));
    }
}
