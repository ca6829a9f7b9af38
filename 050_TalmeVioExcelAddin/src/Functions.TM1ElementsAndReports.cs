/*
 * Exposes TM1 worksheet functions to Excel through Excel-DNA. Each one is a thin adapter: it finds
 * the calling cell and its workbook, then hands its arguments to that workbook's TM1 query engine.
 * Every function first calls GetCallerInfo to get the caller reference, book name, sheet name and
 * formula, then looks the workbook up by that book name. If no workbook is found,
 * HandleBookIsUnknown builds the result from the caller's first column and row. Otherwise optional
 * Excel arguments are turned into strings, flags and counts, and GetCaller packs formula, sheet
 * and reference into the first argument of the same-named method on workbook.QueryEngine.TM1.
 * Exceptions are reported through OnFunctionException and then turned into a returned cell value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System;
using System.IO;
using ExcelDna.Integration;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Excel.Addin.Advanced;
using TalmeVio.Excel.Extensions;
using TalmeVio.Excel.Licensing;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Shapes;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.SpreadsheetFunctions.Client;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.ViewModel.Interfaces;
using Excel = Microsoft.Office.Interop.Excel;

namespace TalmeVio.Excel.Addin
{
	public static partial class Functions
	{
		/// <summary>
		/// Pairs a sheet name with the name of the workbook that holds it; both values are fixed
		/// once constructed.
		/// </summary>
		private class SheetInfo
		{
			/// <summary>
			/// The private setter means only the constructor assigns this, so an instance never
			/// changes after creation.
			/// </summary>
			internal string SheetName { get; private set; }
			internal string BookName { get; private set; }

			/// <summary>
			/// Both parameters are strings with the sheet first and the book second, so swapped
			/// arguments compile without error and silently give mismatched names.
			/// </summary>
			internal SheetInfo (string sheetname, string bookname)
			{
				SheetName = sheetname;
				BookName = bookname;
			}
		}

		/// <summary>
		/// IsExceptionSafe tells Excel-DNA that the function handles its own exceptions, so the
		/// try/catch below is what turns failures into a cell result. IsMacroType registers it as a
		/// macro-sheet-equivalent function, which allows C API calls that ordinary worksheet
		/// functions may not make.
		/// </summary>
		[ExcelFunction (IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns a parent of an element.")]
		public static object ELPAR ([ExcelArgument (Name = "Server:Dimension", Description = "Connection to use")] string dimension, [ExcelArgument (Name = "Element", Description = "Element")] string element, [ExcelArgument (Name = "Index", Description = "Index")] double index)
		{
			// The same shape repeats in every function below: caller info, workbook lookup,
			// unknown-book handling, engine delegation, and the same two-step catch.
			try
			{
				// Must run first, because the book name used for the lookup and the reference,
				// sheet and formula passed to the engine all come from here.
				GetCallerInfo( out ExcelReference caller, out string bookName, out string worksheetName, out string formula );
				var workbook = GetWorkbook( bookName );

				// Without this check the null workbook would throw on QueryEngine and reach the
				// catch, so the cell would get the generic exception result instead of the
				// unknown-book result.
				if ( workbook == null )
					return HandleBookIsUnknown( bookName, worksheetName, caller.ColumnFirst, caller.RowFirst );

				// Excel passes the index as a double, and the cast truncates toward zero, so 2.9
				// becomes 2 and -0.5 becomes 0 before the engine sees it.
				return workbook.QueryEngine.TM1.ELPAR( GetCaller( formula, worksheetName, caller ), dimension, element, ( int )index );
			}
			catch ( Exception ex )
			{
				// The exception is reported before it is converted, so logging or notification
				// happens even though the cell only receives a value.
				OnFunctionException( ex );
				return FormulaExceptionThrown( ex );
			}
		}

		/// <summary>
		/// Returns the engine's level result for the selection in the given dimension; the
		/// connection and dimension arrive together in one string argument.
		/// </summary>
		[ExcelFunction( IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns the level of an element." )]
		public static object ELLEV ( [ExcelArgument( Name = "Server:Dimension", Description = "Connection to use" )] string dimension,
		                             [ExcelArgument( Name = "Selection", Description = "Selection" )] string selection )
		{
			try
			{
				GetCallerInfo( out var caller, out var bookName, out var worksheetName, out var formula );
				var           workbook = GetWorkbook( bookName );

				if ( workbook == null )
					return HandleBookIsUnknown( bookName, worksheetName, caller.ColumnFirst, caller.RowFirst );

				// Dimension and selection are forwarded as received, with no parsing or trimming
				// here.
				return workbook.QueryEngine.TM1.ELLEV( GetCaller( formula, worksheetName, caller ), dimension, selection );
			}
			catch ( Exception ex )
			{
				OnFunctionException( ex );
				return FormulaExceptionThrown( ex );
			}
		}

		/// <summary>
		/// Same delegation pattern as ELLEV with identical arguments; only the engine method
		/// differs.
		/// </summary>
		[ExcelFunction( IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns length of an element name." )]
		public static object ELSLEN ( [ExcelArgument( Name = "Server:Dimension", Description = "Connection to use" )] string dimension,
		                              [ExcelArgument( Name = "Selection", Description = "Selection" )] string selection )
		{
			try
			{
				GetCallerInfo( out var caller, out var bookName, out var worksheetName, out var formula );
				var           workbook = GetWorkbook( bookName );

				if ( workbook == null )
					return HandleBookIsUnknown( bookName, worksheetName, caller.ColumnFirst, caller.RowFirst );

				return workbook.QueryEngine.TM1.ELSLEN( GetCaller( formula, worksheetName, caller ), dimension, selection );
			}
			catch ( Exception ex )
			{
				OnFunctionException( ex );
				return FormulaExceptionThrown( ex );
			}
		}

		/// <summary>
		/// Parent comes before child in both the Excel signature and the engine call; both are
		/// strings, so a swap would not be caught by the compiler.
		/// </summary>
		[ExcelFunction( IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns the weight of the child to parent." )]
		public static object ELWEIGHT ( [ExcelArgument( Name = "Server:Dimension", Description = "Connection to use" )] string dimension,
		                                [ExcelArgument( Name = "Parent Element", Description = "Parent Element" )] string parent,
		                                [ExcelArgument( Name = "Child Element", Description = "Child Element" )] string child )
		{
			try
			{
				GetCallerInfo( out var caller, out var bookName, out var worksheetName, out var formula );
				var           workbook = GetWorkbook( bookName );

				if ( workbook == null )
					return HandleBookIsUnknown( bookName, worksheetName, caller.ColumnFirst, caller.RowFirst );

				// The two element names are forwarded in parent, child order to match the engine
				// method's parameters.
				return workbook.QueryEngine.TM1.ELWEIGHT( GetCaller( formula, worksheetName, caller ), dimension, parent, child );
			}
			catch ( Exception ex )
			{
				OnFunctionException( ex );
				return FormulaExceptionThrown( ex );
			}
		}

		/// <summary>
		/// The first argument is the cube, and the index picks a dimension of that cube after
		/// truncation to int, as in ELPAR.
		/// </summary>
		[ExcelFunction( IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns a dimension from the cube." )]
		public static object TABDIM ( [ExcelArgument( Name = "Cube", Description = "Connection to use" )] string cube, [ExcelArgument( Name = "Index", Description = "Index" )] double index )
		{
			try
			{
				GetCallerInfo( out var caller, out var bookName, out var worksheetName, out var formula );
				var           workbook = GetWorkbook( bookName );

				if ( workbook == null )
					return HandleBookIsUnknown( bookName, worksheetName, caller.ColumnFirst, caller.RowFirst );

				// A fractional index such as 1.5 reaches the engine as 1, the same truncation
				// ELPAR applies.
				return workbook.QueryEngine.TM1.TABDIM( GetCaller( formula, worksheetName, caller ), cube, ( int ) index );
			}
			catch ( Exception ex )
			{
				OnFunctionException( ex );
				return FormulaExceptionThrown( ex );
			}
		}

		/// <summary>
		/// Forwards dimension and subset names unchanged and returns whatever count or error value
		/// the engine produces.
		/// </summary>
		[ExcelFunction( IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns the number of members in a subset." )]
		public static object SUBSIZ ( [ExcelArgument( Name = "Server:Dimension", Description = "Connection to use" )] string dimension,
		                              [ExcelArgument( Name = "Subset", Description = "Subset" )] string subset )
		{
			try
			{
				GetCallerInfo( out var caller, out var bookName, out var worksheetName, out var formula );
				var           workbook = GetWorkbook( bookName );

				if ( workbook == null )
					return HandleBookIsUnknown( bookName, worksheetName, caller.ColumnFirst, caller.RowFirst );

				return workbook.QueryEngine.TM1.SUBSIZ( GetCaller( formula, worksheetName, caller ), dimension, subset );
			}
			catch ( Exception ex )
			{
				OnFunctionException( ex );
				return FormulaExceptionThrown( ex );
			}
		}

		/// <summary>
		/// Returns a two-dimensional array so the result can fill a range of cells, which is why
		/// every return path, the error paths included, must yield object[,] rather than a single
		/// value.
		/// </summary>
		[ExcelFunction( IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Defines a Report Layout." )]
		public static object[,] TM1ELLIST ( [ExcelArgument( Name = "Dimension", Description = "Dimension" )] string dimension, [Optional][ExcelArgument( Name = "Subset", Description = "Subset" )] object subset,
		                                    [Optional][ExcelArgument( Name = "Elements", Description = "Elements" )] object subsetEls, [Optional][ExcelArgument( Name = "Alias", Description = "Alias" )] object alias,
		                                    [Optional][ExcelArgument( Name = "Expand Above", Description = "Expand Above" )] object expandAbove, [Optional][ExcelArgument( Name = "Mdx", Description = "Mdx" )] object mdx, [Optional][ExcelArgument( Name = "Indents", Description = "Indents" )] object indents,
		                                    [Optional][ExcelArgument( Name = "Indent Character", Description = "Indent Character" )] object indentChar )
		{
			try
			{
				GetCallerInfo( out var caller, out var bookName, out var worksheetName, out var formula );
				var           workbook = GetWorkbook( bookName );

				if ( workbook == null )
					return new object[,] { { HandleBookIsUnknown( bookName, worksheetName, caller.ColumnFirst, caller.RowFirst ) } };

				// Collects the element list from the Elements argument, which may be a single
				// value or a range; its boolean result is not checked, and els is passed on in
				// whatever state the out parameter leaves it.
				TryGetStringParameters( out var els, subsetEls );
				var subsetName = GetOptionalStringParameter( subset );
				var aliasName = GetOptionalStringParameter( alias );
				// GetOptionalDoubleParameter yields a nullable double, and a null compared with 1
				// is false, so an omitted argument gives false, 1 gives true, and any other number
				// such as 2 also gives false.
				var expandAboveFlag = GetOptionalDoubleParameter( expandAbove ) == 1;
				var mdxQuery = GetOptionalStringParameter( mdx );
				// An omitted Indents argument becomes 0 through GetValueOrDefault, and a
				// fractional value is truncated, so 3.9 becomes 3 indents.
				var indentCount = ( int ) GetOptionalDoubleParameter( indents ).GetValueOrDefault();
				// Unlike TM1RPTROW, this function takes an indent character, which is forwarded as
				// a string or whatever the helper returns when it is omitted.
				var indentCharacter = GetOptionalStringParameter( indentChar );

				return workbook.QueryEngine.TM1.TM1ELLIST( GetCaller( formula, worksheetName, caller ), dimension, subsetName, els, aliasName, expandAboveFlag, mdxQuery, indentCount, indentCharacter );
			}
			catch ( Exception ex )
			{
				OnFunctionException( ex );
				// Returns the literal text "#err!" in a 1x1 array instead of the result of
				// FormulaExceptionThrown, so this function's error cells show that string rather
				// than the value the other functions return.
				return new object[,] { { "#err!" } };
			}
		}

		/// <summary>
		/// The reptRow argument names the TM1RPTROW that defines the row context, and the element
		/// is checked within that context by the engine.
		/// </summary>
		[ExcelFunction( IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns whether an element is consolidated." )]
		public static object TM1RPTELISCONSOLIDATED ( [ExcelArgument( Name = "TM1RPTROW", Description = "TM1RPTROW reference" )] string reptRow,
		                                              [ExcelArgument( Name = "Element", Description = "Element to check" )] string element )
		{
			try
			{
				GetCallerInfo( out var caller, out var bookName, out var worksheetName, out var formula );
				var           workbook = GetWorkbook( bookName );

				if ( workbook == null )
					return HandleBookIsUnknown( bookName, worksheetName, caller.ColumnFirst, caller.RowFirst );

				// Both strings are forwarded unchanged, and the engine alone decides how the
				// consolidation result is represented in the cell.
				return workbook.QueryEngine.TM1.TM1RPTELISCONSOLIDATED( GetCaller( formula, worksheetName, caller ), reptRow, element );
			}
			catch ( Exception ex )
			{
				OnFunctionException( ex );
				return FormulaExceptionThrown( ex );
			}
		}

		/// <summary>
		/// Same argument pair as TM1RPTELISCONSOLIDATED; only the engine method differs, returning
		/// a level relative to the report row's subset.
		/// </summary>
		[ExcelFunction( IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns an element level relative to the subset root level." )]
		public static object TM1RPTELLEV ( [ExcelArgument( Name = "TM1RPTROW", Description = "TM1RPTROW reference" )] string reptRow,
		                                   [ExcelArgument( Name = "Element", Description = "Element to check" )] string element )
		{
			try
			{
				GetCallerInfo( out var caller, out var bookName, out var worksheetName, out var formula );
				var           workbook = GetWorkbook( bookName );

				if ( workbook == null )
					return HandleBookIsUnknown( bookName, worksheetName, caller.ColumnFirst, caller.RowFirst );

				return workbook.QueryEngine.TM1.TM1RPTELLEV( GetCaller( formula, worksheetName, caller ), reptRow, element );
			}
			catch ( Exception ex )
			{
				OnFunctionException( ex );
				return FormulaExceptionThrown( ex );
			}
		}

		/// <summary>
		/// Forwards the view and element names; the result is whatever the engine returns for the
		/// title cell.
		/// </summary>
		[ExcelFunction( IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Defines a Report Title." )]
		public static object TM1RPTTITLE ( [ExcelArgument( Name = "View", Description = "View" )] string view,
		                                   [ExcelArgument( Name = "Element", Description = "Element" )] string element )
		{
			try
			{
				GetCallerInfo( out var caller, out var bookName, out var worksheetName, out var formula );
				var           workbook = GetWorkbook( bookName );

				if ( workbook == null )
					return HandleBookIsUnknown( bookName, worksheetName, caller.ColumnFirst, caller.RowFirst );

				return workbook.QueryEngine.TM1.TM1RPTTITLE( GetCaller( formula, worksheetName, caller ), view, element );
			}
			catch ( Exception ex )
			{
				OnFunctionException( ex );
				return FormulaExceptionThrown( ex );
			}
		}

		/// <summary>
		/// Declares a view name, a zero-suppression value and up to 29 optional title-or-range
		/// slots in the Excel signature.
		/// </summary>
		[ExcelFunction( IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Defines a Report View." )]
		public static object TM1RPTVIEW ( [ExcelArgument( Name = "View", Description = "View" )] string view,
		                                  [ExcelArgument( Name = "ZeroSupression", Description = "ZeroSupression" )] double zeroSupression, [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange1,
		                                  [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange2, [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange3,
		                                  [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange4, [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange5,
		                                  [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange6, [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange7,
		                                  [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange8, [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange9,
		                                  [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange10, [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange11,
		                                  [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange12, [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange13,
		                                  [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange14, [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange15,
		                                  [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange16, [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange17,
		                                  [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange18, [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange19,
		                                  [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange20, [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange21,
		                                  [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange22, [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange23,
		                                  [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange24, [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange25,
		                                  [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange26, [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange27,
		                                  [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange28, [Optional][ExcelArgument( Name = "Title or Range", Description = "Title or Range" )] object titleOrRange29 )
		{
			try
			{
				GetCallerInfo( out var caller, out var bookName, out var worksheetName, out var formula );
				var           workbook = GetWorkbook( bookName );

				if ( workbook == null )
					return HandleBookIsUnknown( bookName, worksheetName, caller.ColumnFirst, caller.RowFirst );

				// The zero-suppression value is passed as the raw double, with no comparison to 1
				// as TM1RPTROW does for its flags, and the last engine argument is null.
				return workbook.QueryEngine.TM1.TM1RPTVIEW( GetCaller( formula, worksheetName, caller ), view, zeroSupression, null );
			}
			catch ( Exception ex )
			{
				OnFunctionException( ex );
				return FormulaExceptionThrown( ex );
			}
		}

		/// <summary>
		/// Shares most optional arguments with TM1ELLIST but returns a single object, adds a view
		/// and a consolidation-drill flag, and has no indent character.
		/// </summary>
		[ExcelFunction( IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Defines a Report Layout." )]
		public static object TM1RPTROW ( [ExcelArgument( Name = "View", Description = "View" )] string view, [ExcelArgument( Name = "Dimension", Description = "Dimension" )] string dimension,
		                                 [Optional][ExcelArgument( Name = "Subset", Description = "Subset" )] object subset, [Optional][ExcelArgument( Name = "Elements", Description = "Elements" )] object subsetEls,
		                                 [Optional][ExcelArgument( Name = "Alias", Description = "Alias" )] object alias, [Optional][ExcelArgument( Name = "Expand Above", Description = "Expand Above" )] object expandAbove,
		                                 [Optional][ExcelArgument( Name = "Mdx", Description = "Mdx" )] object mdx, [Optional][ExcelArgument( Name = "Indents", Description = "Indents" )] object indents,
		                                 [Optional][ExcelArgument( Name = "Consolidation Drill", Description = "Consolidation Drill" )] object consolidDrill )
		{
			try
			{
				GetCallerInfo( out var caller, out var bookName, out var worksheetName, out var formula );
				var           workbook = GetWorkbook( bookName );

				// Because the return type is object, the unknown-book result is returned directly
				// rather than wrapped in an array as in TM1ELLIST.
				if ( workbook == null )
					return HandleBookIsUnknown( bookName, worksheetName, caller.ColumnFirst, caller.RowFirst );

				TryGetStringParameters( out var els, subsetEls );
				var subsetName = GetOptionalStringParameter( subset );
				var aliasName = GetOptionalStringParameter( alias );
				var expandAboveFlag = GetOptionalDoubleParameter( expandAbove ) == 1;
				var mdxQuery = GetOptionalStringParameter( mdx );
				// Omitted indents become 0, and fractional values are truncated toward zero before
				// forwarding.
				var indentCount = ( int ) GetOptionalDoubleParameter( indents ).GetValueOrDefault();
				// As with Expand Above, only a value of exactly 1 sets the flag; an omitted
				// argument or any other number leaves it false.
				var consolidationDrillFlag = GetOptionalDoubleParameter( consolidDrill ) == 1;

				// The argument order here must match the engine's TM1RPTROW parameters exactly;
				// several neighbours share types (strings, bools), so a reordering would compile
				// and pass values into the wrong slots.
				return workbook.QueryEngine.TM1.TM1RPTROW( GetCaller( formula, worksheetName, caller ), view, dimension, subsetName, els, aliasName, expandAboveFlag, mdxQuery, indentCount, consolidationDrillFlag );
			}
			catch ( Exception ex )
			{
				OnFunctionException( ex );
				return FormulaExceptionThrown( ex );
			}
		}

		/// <summary>
		/// Takes the server and cube as one connection string plus twenty positional member
		/// arguments, one per possible dimension of the cross section.
		/// </summary>
		[ExcelFunction( IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns a cube cell value for a given cross section of the cube." )]
		public static object VIEW ( [ExcelArgument( Name = "Server:Cube", Description = "Connection to use" )] string connection, string member1, string member2, string member3, string member4, string member5, string member6, string member7, string member8, string member9,
		                            string member10, string member11, string member12, string member13, string member14, string member15, string member16, string member17, string member18, string member19, string member20 )
		{
			try
			{
				GetCallerInfo( out var caller, out var bookName, out var worksheetName, out var formula );
				var           workbook = GetWorkbook( bookName );

				if ( workbook == null )
					return HandleBookIsUnknown( bookName, worksheetName, caller.ColumnFirst, caller.RowFirst );

				// The array keeps the member arguments in their positional order, so member1 is at
				// index 0 and member20 at index 19; the tuple built next depends on that order.
				string[] members =
				{
					member1, member2, member3, member4, member5, member6, member7, member8, member9, member10,
					member11, member12, member13, member14, member15, member16, member17, member18, member19, member20
				};

				// GetTM1Tuple turns the twenty raw member strings into the tuple the engine
				// expects, so any filtering of empty slots or ordering rules live there.
				var    tuple = GetTM1Tuple( members );

				// The connection string is forwarded unchanged alongside the tuple, leaving it to
				// the engine to split it into server and cube.
				return workbook.QueryEngine.TM1.VIEW( GetCaller( formula, worksheetName, caller ), connection, tuple );
			}
			catch ( Exception ex )
			{
				OnFunctionException( ex );
				return FormulaExceptionThrown( ex );
			}
		}

		/// <summary>
		/// Takes only a server name and returns the engine's current sandbox for that server.
		/// </summary>
		[ExcelFunction( IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns the current sandbox." )]
		public static object TM1GLOBALSANDBOX ( [ExcelArgument( Name = "Server", Description = "Server Name" )] string server )
		{
			try
			{
				GetCallerInfo( out var caller, out var bookName, out var worksheetName, out var formula );
				var           workbook = GetWorkbook( bookName );

				if ( workbook == null )
					return HandleBookIsUnknown( bookName, worksheetName, caller.ColumnFirst, caller.RowFirst );

				// The server name is forwarded as received, and any failure in the engine call
				// goes through the same report-then-convert catch as the other functions.
				return workbook.QueryEngine.TM1.TM1GLOBALSANDBOX( GetCaller( formula, worksheetName, caller ), server );
			}
			catch ( Exception ex )
			{
				OnFunctionException( ex );
				return FormulaExceptionThrown( ex );
			}
		}

		/// <summary>
		/// Takes a single property name and returns the engine's value for it, following the same
		/// caller and workbook resolution as every other function here.
		/// </summary>
		[ExcelFunction (IsMacroType = true, IsExceptionSafe = true, Category = "TM1", Description = "Returns a client property.")]
		public static object TM1INFO ([ExcelArgument (Name = "Property", Description = "Property")] string property)
		{
			try
			{
				GetCallerInfo (out var caller, out var bookName, out var worksheetName, out var formula);
				var workbook = GetWorkbook (bookName);

				if (workbook == null)
					return HandleBookIsUnknown (bookName, worksheetName, caller.ColumnFirst, caller.RowFirst);

				// Even though the property does not refer to a cube or dimension, the call still
				// needs a resolved workbook, because the engine instance belongs to it.
				return workbook.QueryEngine.TM1.TM1INFO (GetCaller (formula, worksheetName, caller), property);
			}
			catch (Exception ex)
			{
				// The same report-then-convert pair as elsewhere, so a failure reading the
				// property shows in the cell rather than propagating to Excel.
				OnFunctionException (ex);
				return FormulaExceptionThrown (ex);
			}
		}
	}
}
