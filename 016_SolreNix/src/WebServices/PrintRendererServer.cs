/*
 * Exposes report rendering as a WCF service. Each public method takes flat arguments and packs
 * them into parameter objects such as RenderParameters, AreaParameters, SlicerParameters or
 * ImageParameters. It hands these to the one SchedulingRenderer built in the constructor. The
 * renderer returns a RenderResult: its File bytes become the return value, and its ReportName,
 * ReportExtension and EmailAddresses are copied into out parameters. Most operations come in
 * overloads that differ only in whether parameter values arrive as string[] or object[][]. The
 * renderer is the only state the methods share, and it stays fixed for the life of the service
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Activation;
using TalmeVio.Model.Scheduling;
using TalmeVio.Web.Site.WebServices;
using Site = TalmeVio.Web.Site;
using Web = SolreNix;

namespace SolreNix.WebServices
{
	/// <summary>
	/// With Allowed, the host may run the service with ASP.NET compatibility mode switched on or
	/// off; activation does not require either setting.
	/// </summary>
	[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
	public class PrintRendererServer : WcfWorkbookService, IPrintRendererServer
	{
		/// <summary>
		/// The constructor sets this to true and nothing else in this class changes it. It is
		/// public and settable, so outside code can change it after construction.
		/// </summary>
		public bool CalledFromScheduling { get; set; }

		/// <summary>
		/// Every rendering and parameter method delegates to this renderer. It is assigned once in
		/// the constructor, so all calls on one service instance share it.
		/// </summary>
		private Site.Scheduler.SchedulingRenderer _renderer;

		public PrintRendererServer()
			: base()
		{
			// The renderer gets this service itself, the culture current on the constructing
			// thread, and the OpenWorkbooks and BeginRequest members. The culture is read once
			// here, not per call, so later calls keep the construction-time culture.
			_renderer = new Site.Scheduler.SchedulingRenderer(this, System.Globalization.CultureInfo.CurrentCulture, OpenWorkbooks, BeginRequest);
			// This is set after the renderer is built. If the renderer reads the flag through the
			// service during its own construction, it sees the default false.
			CalledFromScheduling = true;
		}

		public string GetAppDir()
		{
			// Returns the value held by TalmeVio.Web.Path.AppDir directly; the renderer is not
			// involved.
			return TalmeVio.Web.Path.AppDir;
		}

		#region Excel

		/// <summary>
		/// Works on a report already open under tabId rather than one loaded from a reportPath. No
		/// RenderParameters are built and no email addresses are passed back.
		/// </summary>
		public byte[] RenderOpenReportAsStaticExcel(Guid tabId, string sheet, out string reportName, out string reportExtension)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderOpenReportAsStaticExcel(tabId, sheet);

			// Only the name and extension are copied out of the result; the caller gets the File
			// bytes as the return value.
			reportName = result.ReportName;
			reportExtension = result.ReportExtension;
			return result.File;
		}

		/// <summary>
		/// Static Excel from a stored report, taking parameter values as object[][]. The string[]
		/// overload of the same name sits in the Deprecated region.
		/// </summary>
		public byte[] RenderReportAsStaticExcel(string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, out string reportName, out string reportExtension, out string[] emailAddresses)
		{
			// The area arguments sit between reportPath and locale in the signature but go into
			// AreaParameters, so RenderParameters receives reportPath followed directly by locale.
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsStaticExcel(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.AreaParameters(areaToRenderType, areaToRender));

			reportName = result.ReportName;
			reportExtension = result.ReportExtension;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		/// <summary>
		/// Static Excel with slicer selections. slicerGuids and slicerSelections travel together in
		/// one SlicerParameters; the report and area arguments are wired as in
		/// RenderReportAsStaticExcel.
		/// </summary>
		public byte[] RenderReportChangingSlicersAsStaticExcel(string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, Guid[] slicerGuids, string[][] slicerSelections, out string reportName, out string reportExtension, out string[] emailAddresses)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportChangingSlicersAsStaticExcel(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.AreaParameters(areaToRenderType, areaToRender), new Site.Scheduler.SlicerParameters(slicerGuids, slicerSelections));

			reportName = result.ReportName;
			reportExtension = result.ReportExtension;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		/// <summary>
		/// Live-Excel counterpart of RenderOpenReportAsStaticExcel. It has the same tabId and sheet
		/// inputs and also returns no email addresses.
		/// </summary>
		public byte[] RenderOpenReportAsLiveExcel(Guid tabId, string sheet, out string reportName, out string reportExtension)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderOpenReportAsLiveExcel(tabId, sheet);

			reportName = result.ReportName;
			reportExtension = result.ReportExtension;
			return result.File;
		}

		/// <summary>
		/// Live Excel from a stored report. The wiring matches RenderReportAsStaticExcel and
		/// differs only in which renderer method is called.
		/// </summary>
		public byte[] RenderReportAsLiveExcel(string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, out string reportName, out string reportExtension, out string[] emailAddresses)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsLiveExcel(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.AreaParameters(areaToRenderType, areaToRender));

			reportName = result.ReportName;
			reportExtension = result.ReportExtension;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		#endregion Excel

		#region CSV

		/// <summary>
		/// CSV of one worksheet, taking parameter values as string[]. worksheetName goes to the
		/// renderer as a plain string, not through AreaParameters.
		/// </summary>
		public byte[] RenderReportAsCsv(string reportPath, string worksheetName, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, out string reportName, out string reportExtension, out string[] emailAddresses)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsCsv(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), worksheetName);

			reportName = result.ReportName;
			reportExtension = result.ReportExtension;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		/// <summary>
		/// object[][] overload of the CSV render. The bodies are identical, so the type of
		/// parameterValues alone decides which RenderParameters constructor is used.
		/// </summary>
		public byte[] RenderReportAsCsv(string reportPath, string worksheetName, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, out string reportName, out string reportExtension, out string[] emailAddresses)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsCsv(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), worksheetName);

			reportName = result.ReportName;
			reportExtension = result.ReportExtension;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		#endregion CSV

		#region Text

		/// <summary>
		/// Text render of one worksheet, taking parameter values as string[]. It is wired like the
		/// CSV overloads but calls RenderReportAsText.
		/// </summary>
		public byte[] RenderReportAsText(string reportPath, string worksheetName, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, out string reportName, out string reportExtension, out string[] emailAddresses)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsText(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), worksheetName);

			reportName = result.ReportName;
			reportExtension = result.ReportExtension;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		/// <summary>
		/// object[][] overload of the text render. It is otherwise the same as the string[] form
		/// above.
		/// </summary>
		public byte[] RenderReportAsText(string reportPath, string worksheetName, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, out string reportName, out string reportExtension, out string[] emailAddresses)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsText(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), worksheetName);

			reportName = result.ReportName;
			reportExtension = result.ReportExtension;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		/// <summary>
		/// Renders several text files from one report. It returns the files as an array of byte
		/// arrays with a matching array of names and a single extension shared by all of them.
		/// </summary>
		public byte[][] RenderRangesAsText(string reportPath, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, string delimiter, out string[] reportNames, out string reportExtension)
		{
			// Only an exact "," yields ".csv"; any other delimiter, for example "\t", ";" or null,
			// yields ".txt". The extension is fixed before rendering and is also passed to the
			// renderer.
			reportExtension = delimiter == "," ? ".csv" : ".txt";

			IEnumerable<Site.Scheduler.SchedulingRenderer.RenderResult> results = _renderer.RenderReportAsTexts(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), delimiter, reportExtension);
			// reportNames and the returned files come from two separate passes over results. They
			// are paired by position, so reportNames[i] names the i-th returned file.
			reportNames = results.Select(o => o.ReportName).ToArray();
			return results.Select(o => o.File).ToArray();
		}

		#endregion Text

		#region Live Excel

		/// <summary>
		/// Live Excel with slicer selections applied. It mirrors
		/// RenderReportChangingSlicersAsStaticExcel apart from the renderer method.
		/// </summary>
		public byte[] RenderReportChangingSlicersAsLiveExcel(string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, Guid[] slicerGuids, string[][] slicerSelections, out string reportName, out string reportExtension, out string[] emailAddresses)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportChangingSlicersAsLiveExcel(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.AreaParameters(areaToRenderType, areaToRender), new Site.Scheduler.SlicerParameters(slicerGuids, slicerSelections));

			reportName = result.ReportName;
			reportExtension = result.ReportExtension;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		#endregion Live Excel

		#region Embedded Image, Fileshare and PowerPoint

		/// <summary>
		/// Returns embedded-image bytes rendered for userID with string[] values. No extension is
		/// passed back, unlike the Excel, CSV and text methods.
		/// </summary>
		public byte[] RenderReportAsEmbededImage(string reportPath, int areaToRenderType, string locale, string[] roleNames, string userID, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, out string reportName, out string[] emailAddresses)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsEmbeddedImage(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), userID);

			reportName = result.ReportName;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		/// <summary>
		/// Renders to a file share instead of returning bytes. The bool from the renderer becomes
		/// this method's result, and the name and addresses are taken from the RenderResult it
		/// supplies.
		/// </summary>
		public bool RenderReportToFileshare(string reportPath, int areaToRenderType, string format, string locale, string[] roleNames, string userID, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, out string reportName, out string[] emailAddresses)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result;
			// AreaParameters gets null for the area name because this signature takes none. format
			// and userID are passed straight through, and the last renderer argument is null.
			bool rendered = _renderer.RenderReportToFileshare(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.AreaParameters(areaToRenderType, null), format, userID, out result, null);

			// result is an out argument, so it is definitely assigned. Its fields are copied
			// whether rendered is true or false.
			reportName = result.ReportName;
			emailAddresses = result.EmailAddresses;
			return rendered;
		}

		/// <summary>
		/// PowerPoint render with string[] values. The area type goes into AreaParameters with a
		/// null area name.
		/// </summary>
		public byte[] RenderReportAsPowerPoint(string reportPath, int areaToRenderType, string locale, string[] roleNames, string userID, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, out string reportName, out string[] emailAddresses)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsPowerPoint(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.AreaParameters(areaToRenderType, null), userID);

			reportName = result.ReportName;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		/// <summary>
		/// object[][] PowerPoint overload. It takes no area type and calls the renderer overload
		/// that receives no AreaParameters.
		/// </summary>
		public byte[] RenderReportAsPowerPoint(string reportPath, string locale, string[] roleNames, string userID, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, out string reportName, out string[] emailAddresses)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsPowerPoint(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), userID);

			reportName = result.ReportName;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		#endregion Embedded Image, Fileshare and PowerPoint

		#region Pdf

		/// <summary>
		/// PDF of a report already open under tabId. Only the report name comes back beside the
		/// bytes.
		/// </summary>
		public byte[] RenderOpenReportAsPdf(Guid tabId, string sheet, out string reportName)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderOpenReportAsPdf(tabId, sheet);

			reportName = result.ReportName;
			return result.File;
		}

		/// <summary>
		/// pdfRenderer is an int forwarded unchanged to the renderer alongside the report and area
		/// parameters.
		/// </summary>
		public byte[] RenderReportAsPdf(string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, int pdfRenderer, out string reportName, out string[] emailAddresses)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsPdf(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.AreaParameters(areaToRenderType, areaToRender), pdfRenderer);

			reportName = result.ReportName;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		/// <summary>
		/// Scheduler variant of RenderReportAsPdf. It additionally forwards userID, placed between
		/// the area parameters and pdfRenderer.
		/// </summary>
		public byte[] RenderReportAsPdfForScheduler(string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string userID, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, int pdfRenderer, out string reportName, out string[] emailAddresses)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsPdfForScheduler(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.AreaParameters(areaToRenderType, areaToRender), userID, pdfRenderer);

			reportName = result.ReportName;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		#endregion Pdf

		#region Parameters

		/// <summary>
		/// Asks the renderer to check the report's parameters without producing a file. reportName
		/// and emailAddresses are filled by the renderer through the out parameters passed on.
		/// </summary>
		public bool CheckReportParameters(string reportPath, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, out string reportName, out string[] emailAddresses)
		{
			return _renderer.CheckReportParameters(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), out reportName, out emailAddresses);
		}

		public Dictionary<string, object[]> RunReportReturningWebParameters(string reportPath, string locale, string[] roleNames, string[] inputParameterNames, object[][] inputParameterValues)
		{
			// Empty strings are passed for the must-be-true and email-address parameter names,
			// since this method exposes neither. The renderer's dictionary is returned unchanged.
			return _renderer.RunReportReturningWebParameters(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, inputParameterNames, inputParameterValues, "", ""));
		}

		public Dictionary<string, object[]> RunReportReturningRangeValues(string reportPath, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string[] rangesToReturn)
		{
			// Like RunReportReturningWebParameters, but rangesToReturn tells the renderer which
			// ranges' values to put in the returned dictionary.
			return _renderer.RunReportReturningRangeValues(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, "", ""), rangesToReturn);
		}

		#endregion Parameters

		#region Image

		/// <summary>
		/// Image of a sheet and range in imageFormat with slicer selections applied. sheet, range
		/// and format travel together in ImageParameters.
		/// </summary>
		public byte[] RenderReportAsImage(string reportPath, string sheet, string range, string imageFormat, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, Guid[] slicerGuids, string[][] slicerSelections, out string reportName, out string[] emailAddresses)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsImage(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.ImageParameters(sheet, range, imageFormat), new Site.Scheduler.SlicerParameters(slicerGuids, slicerSelections));

			reportName = result.ReportName;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		public byte[] RenderOpenReportAsImage(Guid tabId, string sheet, string range, string imageFormat)
		{
			// Open-report image: the renderer returns the bytes directly, so there is no name,
			// extension or email list.
			return _renderer.RenderOpenReportAsImage(tabId, new Site.Scheduler.ImageParameters(sheet, range, imageFormat));
		}

		#endregion Image

		#region Deprecated

		/// <summary>
		/// string[] counterpart of CheckReportParameters. It has the same renderer call and passes
		/// the out parameters through in the same way.
		/// </summary>
		public bool CheckReportParameters(string reportPath, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, out string reportName, out string[] emailAddresses)
		{
			return _renderer.CheckReportParameters(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), out reportName, out emailAddresses);
		}

		public byte[] RenderReportAsPdf(string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, int pdfRenderer, out string reportName, out string[] emailAddresses)
		{
			// string[] counterpart of RenderReportAsPdf; the area and pdfRenderer are wired the
			// same way.
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsPdf(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.AreaParameters(areaToRenderType, areaToRender), pdfRenderer);

			reportName = result.ReportName;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		/// <summary>
		/// Multi-sheet file of the given fileType for userID. isOffline and convertFormulasToValues
		/// are forwarded unchanged. fileType and convertFormulasToValues come after the out
		/// parameters in the signature, so callers supply them last.
		/// </summary>
		public byte[] RenderReportAsMultisheetFile(string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, string userID, bool isOffline, out string reportName, out string[] emailAddresses, ReportRenderType fileType, bool convertFormulasToValues)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsMultisheetFile(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.AreaParameters(areaToRenderType, areaToRender), userID, isOffline, fileType, convertFormulasToValues);

			reportName = result.ReportName;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		public byte[] RenderReportAsStaticExcel(string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, out string reportName, out string reportExtension, out string[] emailAddresses)
		{
			// string[] counterpart of RenderReportAsStaticExcel; only the RenderParameters
			// constructor chosen differs.
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsStaticExcel(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.AreaParameters(areaToRenderType, areaToRender));

			reportName = result.ReportName;
			reportExtension = result.ReportExtension;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		/// <summary>
		/// Static Excel for the scheduler with a convertFormulasToValues switch forwarded to the
		/// renderer. This method takes parameter values only as string[].
		/// </summary>
		public byte[] RenderReportAsStaticExcelForScheduler(string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, bool convertFormulasToValues, out string reportName, out string reportExtension, out string[] emailAddresses)
		{
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsStaticExcelForScheduler(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.AreaParameters(areaToRenderType, areaToRender), convertFormulasToValues);

			reportName = result.ReportName;
			reportExtension = result.ReportExtension;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		public byte[] RenderReportChangingSlicersAsStaticExcel(string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, Guid[] slicerGuids, string[][] slicerSelections, out string reportName, out string reportExtension, out string[] emailAddresses)
		{
			// string[] counterpart of the static Excel slicer render above, using the same
			// SlicerParameters wiring.
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportChangingSlicersAsStaticExcel(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.AreaParameters(areaToRenderType, areaToRender), new Site.Scheduler.SlicerParameters(slicerGuids, slicerSelections));

			reportName = result.ReportName;
			reportExtension = result.ReportExtension;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		public byte[] RenderReportAsLiveExcel(string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, out string reportName, out string reportExtension, out string[] emailAddresses)
		{
			// string[] counterpart of RenderReportAsLiveExcel.
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsLiveExcel(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.AreaParameters(areaToRenderType, areaToRender));

			reportName = result.ReportName;
			reportExtension = result.ReportExtension;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		public byte[] RenderReportChangingSlicersAsLiveExcel(string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, Guid[] slicerGuids, string[][] slicerSelections, out string reportName, out string reportExtension, out string[] emailAddresses)
		{
			// string[] counterpart of RenderReportChangingSlicersAsLiveExcel.
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportChangingSlicersAsLiveExcel(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.AreaParameters(areaToRenderType, areaToRender), new Site.Scheduler.SlicerParameters(slicerGuids, slicerSelections));

			reportName = result.ReportName;
			reportExtension = result.ReportExtension;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		public byte[] RenderReportAsPdfForScheduler(string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string userID, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, int pdfRenderer, out string reportName, out string[] emailAddresses)
		{
			// string[] counterpart of RenderReportAsPdfForScheduler, with userID and pdfRenderer
			// in the same positions.
			Site.Scheduler.SchedulingRenderer.RenderResult result = _renderer.RenderReportAsPdfForScheduler(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName), new Site.Scheduler.AreaParameters(areaToRenderType, areaToRender), userID, pdfRenderer);

			reportName = result.ReportName;
			emailAddresses = result.EmailAddresses;
			return result.File;
		}

		public Dictionary<string, object[]> RunReportReturningRangeValues(string reportPath, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string[] rangesToReturn)
		{
			// string[] counterpart of RunReportReturningRangeValues. It also passes empty strings
			// for the must-be-true and email-address names.
			return _renderer.RunReportReturningRangeValues(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, parameterNames, parameterValues, "", ""), rangesToReturn);
		}

		public Dictionary<string, object[]> RunReportReturningWebParameters(string reportPath, string locale, string[] roleNames, string[] inputParameterNames, string[] inputParameterValues)
		{
			// string[] counterpart of RunReportReturningWebParameters. Its input names and values
			// go into RenderParameters like the other overloads' names and values.
			return _renderer.RunReportReturningWebParameters(new Site.Scheduler.RenderParameters(reportPath, locale, roleNames, inputParameterNames, inputParameterValues, "", ""));
		}
		#endregion
	}
}
