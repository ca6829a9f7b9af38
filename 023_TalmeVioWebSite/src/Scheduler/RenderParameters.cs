/*
 * Carries a report path, a locale, role names, parameter names and values, and the names of the
 * must-be-true and email-address parameters. One constructor overload accepts a single string per
 * parameter value.
 */
using System.Linq;

namespace TalmeVio.Web.Site.Scheduler
{
    /// <summary>
    /// Parameters provided from external services
    /// that trigger subscription scheduled action.
    /// </summary>
    public class RenderParameters
    {
        public string ReportPath { get; set; }
        public string Locale { get; set; }
        public string[] RoleNames { get; set; }
        public string[] ParameterNames { get; set; }
        /// <summary>
        /// Jagged so that each entry can hold several values; the string-array constructor fills
        /// every entry with exactly one.
        /// </summary>
        public object[][] ParameterValues { get; set; }
        public string MustBeTrueParamName { get; set; }
        public string EmailAddressesParamName { get; set; }

        public RenderParameters(string reportPath, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, 
            string mustBeTrueParamName, string emailAddressesParamName)
        {
            ReportPath = reportPath;
            Locale = locale;
            RoleNames = roleNames;
            ParameterNames = parameterNames;
            ParameterValues = parameterValues;
            MustBeTrueParamName = mustBeTrueParamName;
            EmailAddressesParamName = emailAddressesParamName;
        }

        public RenderParameters(string reportPath, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues,
            string mustBeTrueParamName, string emailAddressesParamName)
            : this(reportPath, locale, roleNames, parameterNames, ConvertParameterValues(parameterValues), mustBeTrueParamName, emailAddressesParamName)
        {
        }
        private static object[][] ConvertParameterValues(string[] values)
        {
            if (values == null) return null;
            // Each string becomes a single-element array, so ["a", "b"] turns into [["a"], ["b"]];
            // a null input stays null rather than becoming an empty array.
            return values.Select(v => new object[] { v }).ToArray();
        }
    }
}
