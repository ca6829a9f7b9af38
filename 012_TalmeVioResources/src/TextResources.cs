/*
 * Maps numeric language IDs 1–9 to locale codes and lazily cached CultureInfo objects, and uses
 * them to look up localized strings from StringResources.ResourceManager and localized day and
 * month names. The current language lives in the static LangID, which the overloads without a
 * language argument read. Out-of-range IDs fall through to English in both switches. GetBestMatch
 * ranks a culture against the known locales by exact name, then by two-letter code, then by the
 * prefix before a hyphen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using TalmeVio.Resources.Strings;

namespace TalmeVio.Resources 
{
    public static class TextResources 
    {
		/// <summary>
		/// Values run without gaps from 1 to 9, and MinLang, MaxLang and the 1..9 loop in
		/// GetBestMatch rely on that. A new language needs both switches, MaxLang, that loop and
		/// GetLanguages updated together.
		/// </summary>
		public enum TextResourcesLanguage
		{
            Default = 1,
			Russian = 2,
			Spanish = 3,
			German = 4,
			Portuguese = 5,
			French = 6,
			Chinese = 7,
			Dutch = 8,
			Japanese = 9
		}

        private const int MinLang = (int)TextResourcesLanguage.Default;
        private const int MaxLang = (int)TextResourcesLanguage.Japanese;

        /// <summary>
        /// Each cache is filled on first use by LazyInitializer.EnsureInitialized. Under a race the
        /// factory may run more than once, but only one instance is published and returned to every
        /// caller.
        /// </summary>
        private static CultureInfo _defaultCulture;
        private static CultureInfo _germanCulture;
        private static CultureInfo _portugueseCulture;
        private static CultureInfo _russianCulture;
        private static CultureInfo _spanishCulture;
        private static CultureInfo _frenchCulture;
        private static CultureInfo _chineseCulture;
        private static CultureInfo _dutchCulture;
		private static CultureInfo _japaneseCulture;

        /// <summary>
        /// Clamps to English rather than to the nearest bound, so 0 and 10 both give 1, while 5
        /// stays 5.
        /// </summary>
        public static int CheckIsValid(int langID)
        {
            if (langID < MinLang || MaxLang < langID)
            {
                return MinLang;
            }

            return langID;
        }

        /// <summary>
        /// The setter does not validate, so an out-of-range value reaches the default branches and
        /// yields English.
        /// </summary>
        public static int LangID { get; set; } = MinLang;

        public static string AddinName { get; set; } = "Dorrilia XL";

        public static string Customer { get; set; } 

        /// <summary>
        /// Static initializers run in textual order, so this field is built once from AddinName's
        /// initial value plus " Web". Later assignments to AddinName do not change it.
        /// </summary>
        public static string WebProductName = AddinName + " Web";

        public static string Language
        {
            get => GetLanguageLocale(LangID);
        }

        /// <summary>
        /// Casting an int to the enum does no range check, so for example 0 or 42 reaches the
        /// default branch and returns "en".
        /// </summary>
        public static string GetLanguageLocale(int lang)
        {
            return GetLanguageLocale((TextResourcesLanguage) lang);
        }

		public static string GetLanguageLocale(TextResourcesLanguage lang)
		{
			switch (lang)
			{
				case TextResourcesLanguage.Default:
					return "en";
				
				case TextResourcesLanguage.German:
					return "de";

				// This is the only hyphenated locale. GetBestMatch's prefix rule depends on it,
				// and GetCultureInfo builds it with CreateSpecificCulture.
				case TextResourcesLanguage.Portuguese:
					return "pt-br";
					
                case TextResourcesLanguage.Russian:
                    return "ru";

                case TextResourcesLanguage.Spanish:
                    return "es";

				case TextResourcesLanguage.French:
					return "fr";

				case TextResourcesLanguage.Chinese:
					return "zh";

				case TextResourcesLanguage.Dutch:
					return "nl";

				case TextResourcesLanguage.Japanese:
					return "ja";

				default:
					return "en";
			}
		}

        private static CultureInfo GetCultureInfo(int lang)
        {
            return GetCultureInfo((TextResourcesLanguage) lang);
        }

        private static CultureInfo GetCultureInfo(TextResourcesLanguage lang)
        {
            switch (lang)
            {
                case TextResourcesLanguage.Default:
                    LazyInitializer.EnsureInitialized(ref _defaultCulture,()=>
						    new CultureInfo("en"));
                    return _defaultCulture;
				
                case TextResourcesLanguage.German:
				    LazyInitializer.EnsureInitialized(ref _germanCulture, () =>
						    new CultureInfo("de"));
                    return _germanCulture;

                case TextResourcesLanguage.Portuguese:
				    LazyInitializer.EnsureInitialized(ref _portugueseCulture, () =>
					    CultureInfo.CreateSpecificCulture(GetLanguageLocale(TextResourcesLanguage.Portuguese)));
			        return _portugueseCulture;

                case TextResourcesLanguage.Russian:
				    LazyInitializer.EnsureInitialized(ref _russianCulture, () =>
						    new CultureInfo("ru"));
                    return _russianCulture;
					
                case TextResourcesLanguage.Spanish:
				    LazyInitializer.EnsureInitialized(ref _spanishCulture, () =>
						    new CultureInfo("es"));
                    return _spanishCulture;

				case TextResourcesLanguage.French:
                    LazyInitializer.EnsureInitialized(ref _frenchCulture, () =>
						    new CultureInfo("fr"));
                    return _frenchCulture;

				case TextResourcesLanguage.Chinese:
                    LazyInitializer.EnsureInitialized(ref _chineseCulture, () =>
						    new CultureInfo("zh"));
                    return _chineseCulture;

                case TextResourcesLanguage.Dutch:
                    LazyInitializer.EnsureInitialized(ref _dutchCulture, () =>
						    new CultureInfo("nl"));
                    return _dutchCulture;

                case TextResourcesLanguage.Japanese:
                    LazyInitializer.EnsureInitialized(ref _japaneseCulture, () =>
						    new CultureInfo("ja"));
                    return _japaneseCulture;
					
                default:
				    LazyInitializer.EnsureInitialized(ref _defaultCulture, () =>
							new CultureInfo("en"));
					return _defaultCulture;
            }
        }

        /// <summary>
        /// Within each tier a later language overwrites an earlier one. Examples: "pt-BR" exactly
        /// equals "pt-br" ignoring case, so it returns 5 at once. "en-US" has short name "en", so
        /// best becomes 1. "pt-PT" matches no locale exactly, but "pt-br" has prefix "pt", giving
        /// bestGenericMatch 5. "ko" matches nothing and falls back to 1.
        /// </summary>
        public static int GetBestMatch(CultureInfo currentCulture)
        {
            var best = -1;
            var bestGenericMatch = -1;

            var langName = currentCulture.Name;
            var langShortName = currentCulture.TwoLetterISOLanguageName;

            // This fixed 1..9 range must stay equal to MinLang..MaxLang.
            for (var lang = 1; lang <= 9; ++lang)
            {
                var locale = GetLanguageLocale(lang);

                if (String.Equals(locale, langName, StringComparison.OrdinalIgnoreCase))
                {
                    return lang;
                }

                if (String.Equals(locale, langShortName, StringComparison.OrdinalIgnoreCase)) 
                {
                    best = lang;
                } 
                else if (locale.Contains('-') && String.Equals(locale.Substring(0, locale.IndexOf('-')), langShortName, StringComparison.OrdinalIgnoreCase)) 
                {
                    bestGenericMatch = lang;
                }
            }

			// Single language / generic match wins over multiple language / specific match
            return best <= -1 ? bestGenericMatch <= -1 ? 1 : bestGenericMatch : best;
        }

        /// <summary>
        /// Uses the same ranking as the ID version, but over caller-supplied locales, and returns
        /// null instead of English when nothing matches. Only the exact-name tier returns the first
        /// hit; the other tiers keep the last hit.
        /// </summary>
        public static string GetBestMatch(CultureInfo currentCulture, string[] locales)
        {
            string best = null;
            string bestGenericMatch = null;

            var langName = currentCulture.Name;
            var langShortName = currentCulture.TwoLetterISOLanguageName;

            foreach (var locale in locales)
            {
                if (String.Equals(locale, langName, StringComparison.OrdinalIgnoreCase))
                {
                    return locale;
                }

                if (String.Equals(locale, langShortName, StringComparison.OrdinalIgnoreCase))
                {
                    best = locale;
                }
                else if (locale.Contains('-') && String.Equals(locale.Substring(0, locale.IndexOf('-')), langShortName, StringComparison.OrdinalIgnoreCase))
                {
                    bestGenericMatch = locale;
                }
            }
            
            // Single language / generic match wins over multiple language / specific match
            return best == null ? bestGenericMatch == null ? null : bestGenericMatch : best;
        }

        /// <summary>
        /// The locale goes through CultureInfo.GetCultureInfo, which throws
        /// CultureNotFoundException for names the platform does not know. It is then mapped to one
        /// of the nine IDs. For example, "pt-PT" maps to 5 and gives the Portuguese string. Null or
        /// empty uses the current LangID.
        /// </summary>
        public static string GetString(string strResCode, string locale)
        {
            if (String.IsNullOrEmpty(locale))
            {
	            return GetString(strResCode);
            }

            return GetString(strResCode, GetBestMatch(CultureInfo.GetCultureInfo(locale)));
        }

        public static string GetString(string strResCode)
        {
            return GetString(strResCode, LangID);
        }

	    /// <summary>
	    /// A null code gives null. A code with no resource entry is returned as-is, so missing
	    /// translations show the key. Either way, every "{AddinName}" is replaced with the current
	    /// AddinName at call time.
	    /// </summary>
	    public static string GetString(string strResCode, int iLangID)
		{
			if (strResCode == null)
			{
				return null;
			}

            var culture = GetCultureInfo(iLangID);

		    return (StringResources.ResourceManager.GetString(strResCode, culture) ?? strResCode).Replace("{AddinName}", AddinName);
		}

        /// <summary>
        /// The order matches the enum, so index i holds the name for language ID i + 1; "English"
        /// at index 0 is Default.
        /// </summary>
        public static List<string> GetLanguages()
		{
			return new List<string>() 
			{ 
			"English" ,
			"Russian" ,
			"Spanish" ,
			"German",
			"Portuguese",
			"French",
			"Chinese" ,
			"Dutch",
		    "Japanese"
			};
		}

        public static string GetDayName(DayOfWeek day)
        {
            return GetDayName(day, LangID);
        }

        public static string GetDayName(DayOfWeek day, int lang)
        {
            return GetDayName(day, GetCultureInfo(lang));
        }

        public static string GetDayName(DayOfWeek day, CultureInfo culture)
        {
            // DayOfWeek counts from Sunday = 0, which lines up with the DayNames array.
            return culture.DateTimeFormat.DayNames[(int) day];
        }

        public static string GetMonthName(int month)
        {
            return GetMonthName(month, LangID);
        }

        public static string GetMonthName(int month, int lang)
        {
            return GetMonthName(month, GetCultureInfo(lang));
        }

        public static string GetMonthName(int month, CultureInfo culture)
        {
            // MonthNames is indexed from 0, so 0 gives January and 11 gives December. Index 12 is
            // the thirteenth-month slot, which is an empty string in Gregorian cultures, and 13 or
            // more throws IndexOutOfRangeException.
            return culture.DateTimeFormat.MonthNames[month];
        }
    }
}
