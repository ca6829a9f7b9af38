/*
 * Answers feature and branding questions for a white-label code string passed to each method. Each
 * Is method is an exact, case-sensitive comparison with one code, so null or differently cased
 * values return false; composite checks such as IsDorrilia, IsCydavan and IsLordanorBackend
 * combine them, and the feature switches are built from those checks. GetRibbonTitle and
 * GetProductName map codes to display strings, and unknown or null codes fall back to a default
 * name.
 */
namespace TalmeVio.Controller
{
using System.Drawing;

	public static class WhiteLabelController
	{
		/// <summary>
		/// Nothing in this class reads these properties; every method takes the label as an
		/// argument instead.
		/// </summary>
		public static string WhiteLabel { get; set; }
		public static Color PrimaryBush50 { get; set; }
		public static Color PrimaryButtonColor { get; set; }

		/// <summary>
		/// False only for "TGK"; "TGKFULL" still gets the grid ribbon.
		/// </summary>
		public static bool HasGridRibbon(string strWhiteLabel)
		{
			return !IsCydavanSimple(strWhiteLabel);
		}

		public static bool HasStandardRibbon(string strWhiteLabel)
		{
			// Standard ribbon is hidden for the simple Cydavan, MESSAGE and TM1VIS labels.
			return !(IsCydavanSimple(strWhiteLabel) || IsMessage(strWhiteLabel) || IsTM1Vis(strWhiteLabel));
		}

		/// <summary>
		/// Returns true for every label; the argument is ignored, as it is in the next method.
		/// </summary>
		public static bool CanUseRelationalConnections(string strWhiteLabel)
		{
			return true;
		}

		public static bool CanUseExcelConnections(string strWhiteLabel)
		{
			return true;
		}

		/// <summary>
		/// Writeback is off only for "IXNELIA".
		/// </summary>
		public static bool CanUseWriteback(string strWhiteLabel)
		{
			return !(IsIxnelia(strWhiteLabel));
		}

		/// <summary>
		/// Returns false for every label.
		/// </summary>
		public static bool CanInsertPowerBiObjects(string strWhiteLabel)
		{
			return false;
		}

		/// <summary>
		/// Comparisons here and in the other Is methods use string equality, so "dorrilia" or a
		/// padded "DORRILIA " do not match.
		/// </summary>
		public static bool IsDorrilia(string whiteLabel)
		{
			// DORRILIA_CLOSED counts as Dorrilia too, so both checks are true for it.
			return whiteLabel == "DORRILIA" || whiteLabel == "DORRILIA_OPEN" || IsDorriliaClosed(whiteLabel);
		}

		public static bool IsDorriliaClosed(string whiteLabel)
		{
			return whiteLabel == "DORRILIA_CLOSED";
		}

		public static bool IsBritevio(string whiteLabel)
		{
			return whiteLabel == "BRITEVIO";
		}

		public static bool IsIxnelia(string strWhiteLabel)
		{
			return strWhiteLabel == "IXNELIA";
		}

		/// <summary>
		/// True for both "TGK" and "TGKFULL".
		/// </summary>
		public static bool IsCydavan(string strWhiteLabel)
		{
			return IsCydavanSimple(strWhiteLabel) || IsCydavanFull(strWhiteLabel);
		}

		public static bool IsCydavanSimple(string strWhiteLabel)
		{
			return strWhiteLabel == "TGK";
		}

		public static bool IsCydavanFull(string strWhiteLabel)
		{
			return strWhiteLabel == "TGKFULL";
		}

		public static bool IsMessage(string strWhiteLabel)
		{
			return strWhiteLabel == "MESSAGE";
		}

		public static bool IscMORE(string strWhiteLabel)
		{
			return strWhiteLabel == "CMORE";
		}

		public static bool IsNAV(string strWhiteLabel)
		{
			return strWhiteLabel == "NAV";
		}

		public static bool IsNorsano(string strWhiteLabel)
		{
			return strWhiteLabel == "NORSANO";
		}

		/// <summary>
		/// The method names below do not always spell their codes: this one checks "CLEAR" and
		/// IsIxreTo checks "TIMEX".
		/// </summary>
		public static bool IsClearview(string strWhiteLabel)
		{
			return strWhiteLabel == "CLEAR";
		}

		public static bool IsIxreTo(string strWhiteLabel)
		{
			return strWhiteLabel == "TIMEX";
		}

		public static bool IsBratevio(string strWhiteLabel)
		{
			return strWhiteLabel == "BRATEVIO";
		}

		public static bool IsTelnoRio(string strWhiteLabel)
		{
			return strWhiteLabel == "TELNORIO";
		}

		public static bool IsZenlaVel(string strWhiteLabel)
		{
			return strWhiteLabel == "ZENLAVEL";
		}

		public static bool IsPronto(string strWhiteLabel)
		{
			return strWhiteLabel == "PRONTO";
		}

		public static bool IsTM1Vis(string strWhiteLabel)
		{
			return strWhiteLabel == "TM1VIS";
		}

		public static bool IsLordanor(string strWhiteLabel)
		{
			return strWhiteLabel == "LORDANOR";
		}

		public static bool IsLordanorBackend(string strWhiteLabel)
		{
			// The Lordanor backend is shared by the LORDANOR and AVANT labels.
			return IsLordanor(strWhiteLabel) || IsAvant(strWhiteLabel);
		}

		public static bool IsApollo(string strWhiteLabel)
		{
			return strWhiteLabel == "APOLLO";
		}

        public static bool IsAvant(string strWhiteLabel)
		{
			return strWhiteLabel == "AVANT";
		}

        public static bool IsLegacyTalmeVio(string strWhiteLabel)
        {
			return strWhiteLabel == "LEGACYTALMEVIO";
		}

		/// <summary>
		/// "CMORE" and "AVANT" get their own contacts; every other code, including null, gets a web
		/// address, so the result is not always an e-mail address.
		/// </summary>
		public static string GetSupportEmail(string strWhiteLabel)
		{
			switch (strWhiteLabel)
			{
				case "CMORE":
					return "support@partner-one.example";
				case "AVANT":
					return "support@partner-two.example";
				default:
					return "https://support.product.example";
			}
		}

		/// <summary>
		/// "LORDANOR" shares the Dorrilia ribbon title even though IsDorrilia is false for it.
		/// </summary>
		public static string GetRibbonTitle(string strWhiteLabel)
		{
			switch (strWhiteLabel)
			{
				case "DORRILIA":
				case "LORDANOR":
				case "DORRILIA_OPEN":
				case "DORRILIA_CLOSED":
				// An empty label gets Dorrilia branding; a null label falls to the default and
				// gets the product name instead.
				case "":
					return "Dorrilia XL";
				default:
					// Labels without a special title use the product name, e.g. "TGK" gives
					// "Cydavan Analytics".
					return GetProductName(strWhiteLabel);
			}
		}

		/// <summary>
		/// "WEBCAT" has a product name here but no Is method in this class; "TGK" and "TGKFULL"
		/// share a name.
		/// </summary>
		public static string GetProductName(string strWhiteLabel)
		{
			switch (strWhiteLabel)
			{
				case "TGK":
				case "TGKFULL":
					return "Cydavan Analytics";
				case "CMORE":
					return "cMORE/XL";
				case "NAV":
					return "TalmeVio NAV";
				case "NORSANO":
					return "BIC GRC Analytics";
				case "TIMEX":
					return "TXF Analysis";
				case "ZENLAVEL":
					return "FIS Risk Reporting";
				case "PRONTO":
					return "Pronto BI";
				case "BRATEVIO":
					return "bratevio DataViews";
				case "CLEAR":
					return "Clearview Analytics";
				case "WEBCAT":
					return "WebCat";
				case "TM1VIS":
					return "TM1 Visuals";
				case "IXNELIA":
					return "Ixnelia";
				case "BRITEVIO":
					return "Britevio";
				case "APOLLO":
					return "APOLLO";
				case "DORRILIA":
				case "LORDANOR":
				case "DORRILIA_OPEN":
				case "DORRILIA_CLOSED":
				case "":
                    return "Dorrilia XL Reporting";
                case "AVANT":
                    return "AVANT Cruise";
				case "LEGACYTALMEVIO":
					return "TalmeVio";
                // Unknown codes, including null, get the same name as the Dorrilia labels.
                default:
					return "Dorrilia XL Reporting";
			}
		}
	}
}
