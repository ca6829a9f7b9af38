/*
 * Worksheet functions for Excel, registered through Excel-DNA attributes, plus a chart-finding
 * helper; they report connection and user details, pick or collect formula arguments, and run two
 * averaged-measure calculations. Most of the functions follow one path: GetCallerInfo identifies
 * the calling cell, GetWorkbook maps its book name to a loaded model workbook, an unknown book is
 * answered by HandleBookIsUnknown, and the work goes to the workbook's QueryEngine or
 * ArgumentSniffer. Functions with a try block report any exception through OnFunctionException and
 * return the value from FormulaExceptionThrown to the cell. XL3ArgumentSniffer relies on state
 * held on the workbook: it reads the sniffing type already stored in book.ArgumentSniffer and
 * marks that object as Set once its handler has run.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using TalmeVio.Controller;
using TalmeVio.Excel.Extensions;
using TalmeVio.Excel.Model;
using TalmeVio.Extensions;
using TalmeVio.Model;
using LegacyBook = TalmeVio.Model.Workbook;

namespace TalmeVio.Excel.Addin
{
	public static partial class Functions
	{
		/// <summary>
		/// Finds a chart by name, first on the named worksheet and then across the whole book, and
		/// returns the first match or null when no sheet has one.
		/// </summary>
		private static Chart FindChart(LegacyBook book, string worksheetname, string chartName)
		{
			// The explicit cast requires the sheet to be a TalmeVio.Excel.Model.Worksheet; any
			// other model worksheet type makes the cast throw InvalidCastException instead of
			// returning null.
			Chart chart = ((TalmeVio.Excel.Model.Worksheet)book.Worksheets[worksheetname]).FindExcelChart(chartName);
			if (chart == null)
			{
				// Fallback scan in the book's worksheet order. It includes the named sheet again,
				// so a chart missing there is searched for twice, which only costs time. The first
				// sheet that holds a chart with that name wins, so duplicate chart names on
				// several sheets resolve to the earliest sheet.
				foreach (TalmeVio.Model.Worksheet worksheet in book.Worksheets)
				{
					chart = ((TalmeVio.Excel.Model.Worksheet)worksheet).FindExcelChart(chartName);
					if (chart != null) break;
				}
			}

			return chart;
		}

		/// <summary>
		/// Returns information about one of the workbook's connections, as produced by the
		/// QueryEngine for the chosen connection number, item and caption flag.
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Return connection info")]
		public static object XL3ConnInfo(
			[Optional, ExcelArgument(Name = "Connection id", Description = "LastPublished, ReportName, Description, PublishedBy etc")] int connection,
			[Optional, ExcelArgument(Name = "Info Item", Description = "server, cube, database")]object info,
			[Optional, ExcelArgument(Name = "Show caption", Description = "Return the item caption")] object showcaption
			)
		{
			try
			{
				// The caller reference, book name and sheet name are needed only to find the
				// workbook and to report an unknown book at the caller's cell; the formula text is
				// not used here.
				GetCallerInfo(out ExcelReference caller, out string bookName, out string sheetname, out string formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookName);
				// When the calling book has no loaded model, the unknown-book result is returned
				// to the cell and the query engine is never touched.
				if (book == null) return HandleBookIsUnknown(bookName, sheetname, caller.ColumnFirst, caller.RowFirst);

				// A missing or unreadable caption argument falls back to false, so the raw item
				// value is returned unless the caller asks for the caption.
				bool bshowcaption = GetOptionalBoolParameter(showcaption, false);

				// Excel-DNA passes an omitted optional argument as ExcelMissing rather than null,
				// so both cases are turned into a null item name here; any other value, such as a
				// number, is passed on as its string form.
				return book.QueryEngine.GetConnectionInfo(connection, info != null && !(info is ExcelMissing) ? info.ToString() : null, bshowcaption);

			}
			catch (Exception ex)
			{
				// The exception is logged or handled first, and then converted into the value
				// shown in the cell, so a failing query never propagates out to Excel.
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Echoes the info argument back as text: null gives null, and any other value, including a
		/// missing-argument marker, gives its ToString result.
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Return published report info (web only)")]
		public static string Xl3ReportInfo(
			[Optional, ExcelArgument(Name = "Info Item", Description = "LastPublished, ReportName, Description, PublishedBy etc")]object info
			)
		{
			if (info == null)
				return null;

			return info.ToString();
		}

		/// <summary>
		/// Returns the Windows account name of the process running Excel, with or without the
		/// domain prefix.
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Get the logged in user's name")]
		public static string XL3UserName(
			[Optional, ExcelArgument(Name = "Include domain (optional)", Description = "Include the domain (defaults to false)")] object includeDomain
			)
		{
			try
			{
				// Defaults to false, so a plain call gives only the account name.
				var includeDomainFlag = GetOptionalBoolParameter(includeDomain, false);

				var user = WindowsIdentity.GetCurrent().Name; //Eg DOMAIN\USERNAME

				if (!includeDomainFlag)
				{
					int separatorIndex = user.IndexOf('\\');
					if (separatorIndex > -1) user = user.Substring(separatorIndex + 1);
				}

				return user;
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Returns the resource key text unchanged as the cell value.
		/// </summary>
		[ExcelFunction(IsMacroType = false, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Get resource text")]
		public static string XL3ResourceLookup([ExcelArgument(Name = "ClassKey", Description = "Class key")] string classKey, [ExcelArgument(Name = "ResourceKey", Description = "Resource key")] string resourceKey)
		{
			return resourceKey;
		}

		/// <summary>
		/// Hidden function that returns one of its 29 value arguments, chosen by the number in the
		/// first argument; for example XL3ParmVal(2, "a", "b") yields "b".
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, IsHidden = true)]
		public static object XL3ParmVal(
			[Optional]	object oParmNumber,
			[Optional]	object oParm1,
			[Optional]	object oParm2,
			[Optional]	object oParm3,
			[Optional]	object oParm4,
			[Optional]	object oParm5,
			[Optional]	object oParm6,
			[Optional]	object oParm7,
			[Optional]	object oParm8,
			[Optional]	object oParm9,
			[Optional]	object oParm10,
			[Optional]	object oParm11,
			[Optional]	object oParm12,
			[Optional]	object oParm13,
			[Optional]	object oParm14,
			[Optional]	object oParm15,
			[Optional]	object oParm16,
			[Optional]	object oParm17,
			[Optional]	object oParm18,
			[Optional]	object oParm19,
			[Optional]	object oParm20,
			[Optional]	object oParm21,
			[Optional]	object oParm22,
			[Optional]	object oParm23,
			[Optional]	object oParm24,
			[Optional]	object oParm25,
			[Optional]	object oParm26,
			[Optional]	object oParm27,
			[Optional]	object oParm28,
			[Optional]	object oParm29
			)
		{
			try
			{
				// Fallback value returned when the requested number does not select an argument.
				var dontuse = "#PARMS";

				// Only 1 through 29 select an argument; 0, negatives and anything above 29 fall
				// through the switch and return the "#PARMS" text. A selected argument that was
				// left out comes back as whatever Excel-DNA passed for it, not as "#PARMS". If
				// GetIntParameter throws on unusable input, the catch block produces the cell
				// value.
				switch (GetIntParameter(oParmNumber))
				{
					case 1: return oParm1;
					case 2: return oParm2;
					case 3: return oParm3;
					case 4: return oParm4;
					case 5: return oParm5;
					case 6: return oParm6;
					case 7: return oParm7;
					case 8: return oParm8;
					case 9: return oParm9;
					case 10: return oParm10;
					case 11: return oParm11;
					case 12: return oParm12;
					case 13: return oParm13;
					case 14: return oParm14;
					case 15: return oParm15;
					case 16: return oParm16;
					case 17: return oParm17;
					case 18: return oParm18;
					case 19: return oParm19;
					case 20: return oParm20;
					case 21: return oParm21;
					case 22: return oParm22;
					case 23: return oParm23;
					case 24: return oParm24;
					case 25: return oParm25;
					case 26: return oParm26;
					case 27: return oParm27;
					case 28: return oParm28;
					case 29: return oParm29;
				}

				return dontuse;
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		/// <summary>
		/// Hidden function that gathers up to 200 formula arguments and passes them to the handler
		/// chosen by the workbook's current sniffing type. The handler reads the arguments into the
		/// book's ArgumentSniffer state, and the cell itself only receives a placeholder number.
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, IsHidden = true)]
		public static object XL3ArgumentSniffer(
				[Optional]	object oParm0,
				[Optional]	object oParm1,
				[Optional]	object oParm2,
				[Optional]	object oParm3,
				[Optional]	object oParm4,
				[Optional]	object oParm5,
				[Optional]	object oParm6,
				[Optional]	object oParm7,
				[Optional]	object oParm8,
				[Optional]	object oParm9,
				[Optional]	object oParm10,
				[Optional]	object oParm11,
				[Optional]	object oParm12,
				[Optional]	object oParm13,
				[Optional]	object oParm14,
				[Optional]	object oParm15,
				[Optional]	object oParm16,
				[Optional]	object oParm17,
				[Optional]	object oParm18,
				[Optional]	object oParm19,
				[Optional]	object oParm20,
				[Optional]	object oParm21,
				[Optional]	object oParm22,
				[Optional]	object oParm23,
				[Optional]	object oParm24,
				[Optional]	object oParm25,
				[Optional]	object oParm26,
				[Optional]	object oParm27,
				[Optional]	object oParm28,
				[Optional]	object oParm29,
				[Optional]	object oParm30,
				[Optional]	object oParm31,
				[Optional]	object oParm32,
				[Optional]	object oParm33,
				[Optional]	object oParm34,
				[Optional]	object oParm35,
				[Optional]	object oParm36,
				[Optional]	object oParm37,
				[Optional]	object oParm38,
				[Optional]	object oParm39,
				[Optional]	object oParm40,
				[Optional]	object oParm41,
				[Optional]	object oParm42,
				[Optional]	object oParm43,
				[Optional]	object oParm44,
				[Optional]	object oParm45,
				[Optional]	object oParm46,
				[Optional]	object oParm47,
				[Optional]	object oParm48,
				[Optional]	object oParm49,
				[Optional]	object oParm50,
				[Optional]	object oParm51,
				[Optional]	object oParm52,
				[Optional]	object oParm53,
				[Optional]	object oParm54,
				[Optional]	object oParm55,
				[Optional]	object oParm56,
				[Optional]	object oParm57,
				[Optional]	object oParm58,
				[Optional]	object oParm59,
				[Optional]	object oParm60,
				[Optional]	object oParm61,
				[Optional]	object oParm62,
				[Optional]	object oParm63,
				[Optional]	object oParm64,
				[Optional]	object oParm65,
				[Optional]	object oParm66,
				[Optional]	object oParm67,
				[Optional]	object oParm68,
				[Optional]	object oParm69,
				[Optional]	object oParm70,
				[Optional]	object oParm71,
				[Optional]	object oParm72,
				[Optional]	object oParm73,
				[Optional]	object oParm74,
				[Optional]	object oParm75,
				[Optional]	object oParm76,
				[Optional]	object oParm77,
				[Optional]	object oParm78,
				[Optional]	object oParm79,
				[Optional]	object oParm80,
				[Optional]	object oParm81,
				[Optional]	object oParm82,
				[Optional]	object oParm83,
				[Optional]	object oParm84,
				[Optional]	object oParm85,
				[Optional]	object oParm86,
				[Optional]	object oParm87,
				[Optional]	object oParm88,
				[Optional]	object oParm89,
				[Optional]	object oParm90,
				[Optional]	object oParm91,
				[Optional]	object oParm92,
				[Optional]	object oParm93,
				[Optional]	object oParm94,
				[Optional]	object oParm95,
				[Optional]	object oParm96,
				[Optional]	object oParm97,
				[Optional]	object oParm98,
				[Optional]	object oParm99,
				[Optional]	object oParm100,
				[Optional]	object oParm101,
				[Optional]	object oParm102,
				[Optional]	object oParm103,
				[Optional]	object oParm104,
				[Optional]	object oParm105,
				[Optional]	object oParm106,
				[Optional]	object oParm107,
				[Optional]	object oParm108,
				[Optional]	object oParm109,
				[Optional]	object oParm110,
				[Optional]	object oParm111,
				[Optional]	object oParm112,
				[Optional]	object oParm113,
				[Optional]	object oParm114,
				[Optional]	object oParm115,
				[Optional]	object oParm116,
				[Optional]	object oParm117,
				[Optional]	object oParm118,
				[Optional]	object oParm119,
				[Optional]	object oParm120,
				[Optional]	object oParm121,
				[Optional]	object oParm122,
				[Optional]	object oParm123,
				[Optional]	object oParm124,
				[Optional]	object oParm125,
				[Optional]	object oParm126,
				[Optional]	object oParm127,
				[Optional]	object oParm128,
				[Optional]	object oParm129,
				[Optional]	object oParm130,
				[Optional]	object oParm131,
				[Optional]	object oParm132,
				[Optional]	object oParm133,
				[Optional]	object oParm134,
				[Optional]	object oParm135,
				[Optional]	object oParm136,
				[Optional]	object oParm137,
				[Optional]	object oParm138,
				[Optional]	object oParm139,
				[Optional]	object oParm140,
				[Optional]	object oParm141,
				[Optional]	object oParm142,
				[Optional]	object oParm143,
				[Optional]	object oParm144,
				[Optional]	object oParm145,
				[Optional]	object oParm146,
				[Optional]	object oParm147,
				[Optional]	object oParm148,
				[Optional]	object oParm149,
				[Optional]	object oParm150,
				[Optional]	object oParm151,
				[Optional]	object oParm152,
				[Optional]	object oParm153,
				[Optional]	object oParm154,
				[Optional]	object oParm155,
				[Optional]	object oParm156,
				[Optional]	object oParm157,
				[Optional]	object oParm158,
				[Optional]	object oParm159,
				[Optional]	object oParm160,
				[Optional]	object oParm161,
				[Optional]	object oParm162,
				[Optional]	object oParm163,
				[Optional]	object oParm164,
				[Optional]	object oParm165,
				[Optional]	object oParm166,
				[Optional]	object oParm167,
				[Optional]	object oParm168,
				[Optional]	object oParm169,
				[Optional]	object oParm170,
				[Optional]	object oParm171,
				[Optional]	object oParm172,
				[Optional]	object oParm173,
				[Optional]	object oParm174,
				[Optional]	object oParm175,
				[Optional]	object oParm176,
				[Optional]	object oParm177,
				[Optional]	object oParm178,
				[Optional]	object oParm179,
				[Optional]	object oParm180,
				[Optional]	object oParm181,
				[Optional]	object oParm182,
				[Optional]	object oParm183,
				[Optional]	object oParm184,
				[Optional]	object oParm185,
				[Optional]	object oParm186,
				[Optional]	object oParm187,
				[Optional]	object oParm188,
				[Optional]	object oParm189,
				[Optional]	object oParm190,
				[Optional]	object oParm191,
				[Optional]	object oParm192,
				[Optional]	object oParm193,
				[Optional]	object oParm194,
				[Optional]	object oParm195,
				[Optional]	object oParm196,
				[Optional]	object oParm197,
				[Optional]	object oParm198,
				[Optional]	object oParm199
				)
		{
			try
			{
				// Only the formula text from the caller is used later, and only by the handlers
				// that take a calling-cell object.
				GetCallerInfo(out ExcelReference caller, out string bookName, out string sheetname, out string formula);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookName);
				// For an unknown book, nothing is sniffed and Set is left as it was.
				if (book == null) return HandleBookIsUnknown(bookName, sheetname, caller.ColumnFirst, caller.RowFirst);

				// Capacity matches the 200 parameters, so the list never grows while it is filled.
				var list = new List<object>(200);
				// Every parameter is added, omitted ones included, so list index i always holds
				// oParm i and the list always has exactly 200 entries; handlers can address
				// arguments by position, e.g. list[3] is the fourth formula argument.
				list.Add(oParm0);
				list.Add(oParm1);
				list.Add(oParm2);
				list.Add(oParm3);
				list.Add(oParm4);
				list.Add(oParm5);
				list.Add(oParm6);
				list.Add(oParm7);
				list.Add(oParm8);
				list.Add(oParm9);
				list.Add(oParm10);
				list.Add(oParm11);
				list.Add(oParm12);
				list.Add(oParm13);
				list.Add(oParm14);
				list.Add(oParm15);
				list.Add(oParm16);
				list.Add(oParm17);
				list.Add(oParm18);
				list.Add(oParm19);
				list.Add(oParm20);
				list.Add(oParm21);
				list.Add(oParm22);
				list.Add(oParm23);
				list.Add(oParm24);
				list.Add(oParm25);
				list.Add(oParm26);
				list.Add(oParm27);
				list.Add(oParm28);
				list.Add(oParm29);
				list.Add(oParm30);
				list.Add(oParm31);
				list.Add(oParm32);
				list.Add(oParm33);
				list.Add(oParm34);
				list.Add(oParm35);
				list.Add(oParm36);
				list.Add(oParm37);
				list.Add(oParm38);
				list.Add(oParm39);
				list.Add(oParm40);
				list.Add(oParm41);
				list.Add(oParm42);
				list.Add(oParm43);
				list.Add(oParm44);
				list.Add(oParm45);
				list.Add(oParm46);
				list.Add(oParm47);
				list.Add(oParm48);
				list.Add(oParm49);
				list.Add(oParm50);
				list.Add(oParm51);
				list.Add(oParm52);
				list.Add(oParm53);
				list.Add(oParm54);
				list.Add(oParm55);
				list.Add(oParm56);
				list.Add(oParm57);
				list.Add(oParm58);
				list.Add(oParm59);
				list.Add(oParm60);
				list.Add(oParm61);
				list.Add(oParm62);
				list.Add(oParm63);
				list.Add(oParm64);
				list.Add(oParm65);
				list.Add(oParm66);
				list.Add(oParm67);
				list.Add(oParm68);
				list.Add(oParm69);
				list.Add(oParm70);
				list.Add(oParm71);
				list.Add(oParm72);
				list.Add(oParm73);
				list.Add(oParm74);
				list.Add(oParm75);
				list.Add(oParm76);
				list.Add(oParm77);
				list.Add(oParm78);
				list.Add(oParm79);
				list.Add(oParm80);
				list.Add(oParm81);
				list.Add(oParm82);
				list.Add(oParm83);
				list.Add(oParm84);
				list.Add(oParm85);
				list.Add(oParm86);
				list.Add(oParm87);
				list.Add(oParm88);
				list.Add(oParm89);
				list.Add(oParm90);
				list.Add(oParm91);
				list.Add(oParm92);
				list.Add(oParm93);
				list.Add(oParm94);
				list.Add(oParm95);
				list.Add(oParm96);
				list.Add(oParm97);
				list.Add(oParm98);
				list.Add(oParm99);
				list.Add(oParm100);
				list.Add(oParm101);
				list.Add(oParm102);
				list.Add(oParm103);
				list.Add(oParm104);
				list.Add(oParm105);
				list.Add(oParm106);
				list.Add(oParm107);
				list.Add(oParm108);
				list.Add(oParm109);
				list.Add(oParm110);
				list.Add(oParm111);
				list.Add(oParm112);
				list.Add(oParm113);
				list.Add(oParm114);
				list.Add(oParm115);
				list.Add(oParm116);
				list.Add(oParm117);
				list.Add(oParm118);
				list.Add(oParm119);
				list.Add(oParm120);
				list.Add(oParm121);
				list.Add(oParm122);
				list.Add(oParm123);
				list.Add(oParm124);
				list.Add(oParm125);
				list.Add(oParm126);
				list.Add(oParm127);
				list.Add(oParm128);
				list.Add(oParm129);
				list.Add(oParm130);
				list.Add(oParm131);
				list.Add(oParm132);
				list.Add(oParm133);
				list.Add(oParm134);
				list.Add(oParm135);
				list.Add(oParm136);
				list.Add(oParm137);
				list.Add(oParm138);
				list.Add(oParm139);
				list.Add(oParm140);
				list.Add(oParm141);
				list.Add(oParm142);
				list.Add(oParm143);
				list.Add(oParm144);
				list.Add(oParm145);
				list.Add(oParm146);
				list.Add(oParm147);
				list.Add(oParm148);
				list.Add(oParm149);
				list.Add(oParm150);
				list.Add(oParm151);
				list.Add(oParm152);
				list.Add(oParm153);
				list.Add(oParm154);
				list.Add(oParm155);
				list.Add(oParm156);
				list.Add(oParm157);
				list.Add(oParm158);
				list.Add(oParm159);
				list.Add(oParm160);
				list.Add(oParm161);
				list.Add(oParm162);
				list.Add(oParm163);
				list.Add(oParm164);
				list.Add(oParm165);
				list.Add(oParm166);
				list.Add(oParm167);
				list.Add(oParm168);
				list.Add(oParm169);
				list.Add(oParm170);
				list.Add(oParm171);
				list.Add(oParm172);
				list.Add(oParm173);
				list.Add(oParm174);
				list.Add(oParm175);
				list.Add(oParm176);
				list.Add(oParm177);
				list.Add(oParm178);
				list.Add(oParm179);
				list.Add(oParm180);
				list.Add(oParm181);
				list.Add(oParm182);
				list.Add(oParm183);
				list.Add(oParm184);
				list.Add(oParm185);
				list.Add(oParm186);
				list.Add(oParm187);
				list.Add(oParm188);
				list.Add(oParm189);
				list.Add(oParm190);
				list.Add(oParm191);
				list.Add(oParm192);
				list.Add(oParm193);
				list.Add(oParm194);
				list.Add(oParm195);
				list.Add(oParm196);
				list.Add(oParm197);
				list.Add(oParm198);
				list.Add(oParm199);

				// The sniffing type is read from the workbook, so it must be chosen on
				// book.ArgumentSniffer before the formula is evaluated; this function never sets
				// it.
				switch (book.ArgumentSniffer.FormulaSniffingType)
				{
					// The four lookup-style types share one handler, which receives the book and
					// the argument list without the calling cell.
					case LegacyBook.ArgumentSnifferInfo.FormulaSniffingTypes.XL3Lookup:
					case LegacyBook.ArgumentSnifferInfo.FormulaSniffingTypes.XL3LookupLegacy:
					case LegacyBook.ArgumentSnifferInfo.FormulaSniffingTypes.XL3LookupRW:
					case LegacyBook.ArgumentSnifferInfo.FormulaSniffingTypes.DBRW:
						book.ArgumentSniffer.SniffXL3Lookup(book, list);
						break;

					case LegacyBook.ArgumentSnifferInfo.FormulaSniffingTypes.XL3FlexMember:
						// These member-style handlers also get the calling cell, built from the
						// caller's formula, the sheet and the caller reference. The other handlers
						// get only the book and the argument list.
						book.ArgumentSniffer.SniffXL3FlexMemberLookup(book, GetCaller(formula, sheetname, caller), list);
						break;

					case LegacyBook.ArgumentSnifferInfo.FormulaSniffingTypes.XL3MemberLookup:
						book.ArgumentSniffer.SniffXL3MemberLookup(book, GetCaller(formula, sheetname, caller), list);
						break;

					case LegacyBook.ArgumentSnifferInfo.FormulaSniffingTypes.XL3Member:
						book.ArgumentSniffer.SniffXL3Member(book, list);
						break;

					case LegacyBook.ArgumentSnifferInfo.FormulaSniffingTypes.XL3MemberAlias:
						book.ArgumentSniffer.SniffXL3MemberAlias(book, GetCaller(formula, sheetname, caller), list);
						break;

					case LegacyBook.ArgumentSnifferInfo.FormulaSniffingTypes.XL3ValueRankLookup:
						book.ArgumentSniffer.SniffXL3RankValueLookup(book, list);
						break;

					case LegacyBook.ArgumentSnifferInfo.FormulaSniffingTypes.XL3SetProperty:
						book.ArgumentSniffer.SniffXL3SetProperty(book, list);
						break;

					case LegacyBook.ArgumentSnifferInfo.FormulaSniffingTypes.XL3MemberNavigate:
						book.ArgumentSniffer.SniffXL3MemberNavigate(book, GetCaller(formula, sheetname, caller), list);
						break;

					case LegacyBook.ArgumentSnifferInfo.FormulaSniffingTypes.XL3PropertyLookup:
						book.ArgumentSniffer.SniffXL3PropertyLookup(book, list);
						break;

					case LegacyBook.ArgumentSnifferInfo.FormulaSniffingTypes.XL3Link:
						book.ArgumentSniffer.SniffXL3Link(book, list);
						break;

					// Types not listed in this switch call no handler, but still reach the line
					// that sets Set.
					case LegacyBook.ArgumentSnifferInfo.FormulaSniffingTypes.TM1RPTVIEW:
						book.ArgumentSniffer.SniffTM1RPTVIEW(book, list);
						break;

					case LegacyBook.ArgumentSnifferInfo.FormulaSniffingTypes.SUBNM:
						book.ArgumentSniffer.SniffSUBNM(book, list);
						break;
				}

				// Set is assigned after the switch whether or not a handler ran. If a handler
				// throws, control jumps to the catch block and Set is not assigned.
				book.ArgumentSniffer.Set = true;

				return 0; //dodgy but need to return something for CALL function
			}
			catch (Exception ex)
			{
				// The return value here replaces the placeholder 0, so the cell shows the
				// exception result instead.
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}
		/// <summary>
		/// Returns the rolling seven-day average value that the QueryEngine computes for a measure
		/// over a time hierarchy, for use inside an XL3Lookup in place of a measure.
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Returns the average rolling 7-day YTD value for the supplied measure - use in XL3Lookup inplace of a measure")]
		public static object XL3Calc7DayAvg(
			[ExcelArgument(Name = "Hierarchy", Description = "Time hierarchy")] object timeHierarchy,
			[ExcelArgument(Name = "Measure", Description = "Measure to average")] object measure
			)
		{
			try
			{
				// This overload of GetCallerInfo gives no formula text; only the caller reference,
				// book name and sheet name are used.
				GetCallerInfo(out ExcelReference caller, out string bookName, out string tabName);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookName);
				if (book == null) return HandleBookIsUnknown(bookName, tabName, caller.ColumnFirst, caller.RowFirst);

				// Hierarchy and measure go to the engine as strings, together with the sheet name
				// and the calling cell's first column and row, so the result is computed for that
				// specific cell position.
				return book.QueryEngine.Calc7DayAvg(GetStringParameter(timeHierarchy), GetStringParameter(measure), tabName, caller.ColumnFirst, caller.RowFirst);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}
		/// <summary>
		/// Returns the month-to-date average that the QueryEngine computes for a measure, for use
		/// inside an XL3Lookup in place of a measure; it follows the same steps as XL3Calc7DayAvg,
		/// only the engine method differs.
		/// </summary>
		[ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Returns the average MTD for the supplied measure - use in XL3Lookup inplace of a measure")]
		public static object XL3CalcAvgMtd(
			[ExcelArgument(Name = "Hierarchy", Description = "Time hierarchy")] object timeHierarchy,
			[ExcelArgument(Name = "Measure", Description = "Measure to use for average")] object measure
			)
		{
			try
			{
				GetCallerInfo(out ExcelReference caller, out string bookName, out string tabName);

				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookName);
				if (book == null) return HandleBookIsUnknown(bookName, tabName, caller.ColumnFirst, caller.RowFirst);

				// As in XL3Calc7DayAvg, the sheet name and the caller's first column and row are
				// passed along with the two string arguments.
				return book.QueryEngine.CalcAvgMtd(GetStringParameter(timeHierarchy), GetStringParameter(measure), tabName, caller.ColumnFirst, caller.RowFirst);
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}
	}
}
