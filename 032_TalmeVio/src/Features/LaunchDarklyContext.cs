using System;
using LaunchDarkly.Sdk;

namespace TalmeVio.Features
{
    public class LaunchDarklyContext
    {
        public ContextLicense License { get; set; }
        public ContextUser User { get; set; }
        public ContextEnvironment Environment { get; set; }

        public class ContextLicense : ILaunchDarklyContext
        {
            public string Key { get; set; }
            public string CustomerID { get; set; }
            public string CustomerName { get; set; }
            public bool? IsInternal { get; set; }
            public bool? IsEval { get; set; }
            public string WhiteLabel { get; set; }

            public ContextLicense(string key)
            {
                Key = key;
            }
        }

        public class ContextUser : ILaunchDarklyContext
        {
            public string Key { get; set; }
            public ContextUser(string key)
            {
                Key = key;
            }
        }

        public class ContextEnvironment : ILaunchDarklyContext
        {
            public string Key { get; set; }

            public string XL3Version { get; set; }
            public string ExcelVersion { get; set; }
            public int? ExcelBuild { get; set; }
            public bool? IsDebug { get; set; }
            
            public string Dorrilia { get; set; }

            public ContextEnvironment(string key)
            {
                Key = key;
            }
        }
    }
}
