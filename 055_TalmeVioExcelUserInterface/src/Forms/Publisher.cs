/*
 * Runs the dialog that publishes the active workbook to a repository reached either through a web
 * service or through SharePoint, and that can also upload a format sheet or a preview under a
 * generated name. Setting WorkbookSet resets the embedded publication-information control and sets
 * button state from its connection flags; the control's connected event later refreshes that state
 * and reselects the last published node. The Publish, Preview and format-sheet buttons all funnel
 * into Publish. Publish builds the files through CreatePublishResults and then sends them to the
 * web service client or to SharePointController. WorkbookSet must be assigned before the buttons
 * are used, since most handlers call WorkbookSet.GetWorkbook() directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.IO;
using Microsoft.Office.Interop.Excel;
using System.Xml;
using System.Xml.Schema;
using System.Drawing;

using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Model.CubeDefinition;
using TalmeVio.Controller;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Controls.Repository;
using TalmeVio.Excel.Publication;
using TalmeVio.Xml;
using TalmeVio.WebServiceClient;

namespace TalmeVio.Excel.UserInterface.Forms
{
	public class Publisher : TalmeVio.Excel.UserInterface.Forms.BaseForm
	{
		protected override string HelpUrl
		{
			get
			{
				return "https://help.dorrilia.com/web-publishing-7786f109-d6df-40a0-933d-7ceb70b1cfbb";
			}
		}

		/// <summary>
		/// Backing field for WorkbookSet; assigning through the property also reinitialises
		/// pubInfo's defaults.
		/// </summary>
		private TalmeVio.Excel.Model.WorkbookSet _workbookSet;
		private System.Windows.Forms.Button close;
		private System.Windows.Forms.Button publish;
		private System.Windows.Forms.Button preview;
		private System.Windows.Forms.Button uploadFormatSheet;
		private System.Windows.Forms.CheckBox chkDisplayAfterPublish;

		private System.ComponentModel.IContainer components = null;
		private TalmeVio.Excel.UserInterface.Controls.Repository.PublicationInformation pubInfo;

		public Publisher()
		{
			InitializeComponent();

			UpdateForm(this);
		}

		/// <summary>
		/// Pure pass-through to pubInfo, so the value lives in the embedded control, not in this
		/// form.
		/// </summary>
		public bool PublishTemplate { get { return pubInfo.PublishTemplate; } set { pubInfo.PublishTemplate = value; } }

		public TalmeVio.Excel.Model.WorkbookSet WorkbookSet
		{
			get { return _workbookSet; }
			// Every assignment re-runs InitDefaults, even when the same set is assigned again,
			// which clears the publish name and recomputes which buttons are enabled.
			set
			{
				_workbookSet = value;
				InitDefaults();
			}
		}

		/// <summary>
		/// Handed unchanged to GenerateFiles for normal and preview publishes; the format-sheet
		/// path does not pass it on.
		/// </summary>
		public Dictionary<Guid, XmlDocument> Extensions { get; set; }

		private void InitDefaults()
		{
			// Cleared before pubInfo.InitDefaults so a name left from an earlier workbook is not
			// kept unless the control sets a new one.
			pubInfo.PublishName = null;
			pubInfo.InitDefaults(WorkbookSet);

			EnableConnectionControls(pubInfo.Connected, pubInfo.IsSharePoint);
		}

		private void publish_Click(object sender, System.EventArgs e)
		{
			// Folder, name and description are read only after the write-permission check passes;
			// otherwise a localized message is shown and nothing is published.
			if (pubInfo.CheckPermission(TalmeVio.Repository.RepositoryController.RepositoryAction.Write))
			{
				string Path = pubInfo.RepositoryTree.SelectedFolderPath;
				string Name = pubInfo.PublishName;
				string Description = pubInfo.PublishDescription;
				PublishBook(Path, Name, Description);
			}
			else
			{
				MessageBox.Show(TalmeVio.Resources.TextResources.GetString("repoNoPermission"));
			}
		}

		private void pubInfo_WebServiceConnected(object sender, TalmeVio.Excel.UserInterface.Controls.Repository.WebServiceConnectedEventArgs e)
		{
			EnableConnectionControls(e.Connected, e.IsSharePoint);

			// Reselection runs on every connected event, so the tree jumps back to the workbook's
			// last published location after each reconnect.
			SelectPublishedNode();
		}

		private void EnableConnectionControls(bool Connected, bool isSharepoint)
		{
			// Publish only needs a connection, while Preview and display-after-publish are also
			// turned off for SharePoint targets.
			preview.Enabled = Connected && !isSharepoint;
			publish.Enabled = Connected;
			chkDisplayAfterPublish.Enabled = Connected && !isSharepoint;

			// Format-sheet upload also needs a worksheet named "TalmeVioFormats" in the workbook.
			uploadFormatSheet.Enabled = Connected && WorkbookSet != null
				&& WorkbookSet.GetWorkbook().Worksheets["TalmeVioFormats"] != null
				&& !isSharepoint;
		}

		private void uploadFormatSheet_Click(object sender, EventArgs e)
		{
			PublishFormatSheet();
		}

		private void PublishFormatSheet()
		{
			try
			{
				Excel.Model.Workbook wb = WorkbookSet.GetWorkbook();
				// The format sheet always goes to folder "__talmevio__" under the name
				// "FormatSheet", built with the format-sheet generator rather than as a normal
				// report.
				string destPath = Publish(wb, "__talmevio__", "FormatSheet", "FormatSheet", null, true);

				// Success is shown only for a non-empty destination path; a null result from
				// Publish means the generator produced nothing, and exceptions go to a message box
				// instead of propagating.
				if (!string.IsNullOrEmpty(destPath))
				{
					MessageBox.Show(TalmeVio.Resources.TextResources.GetString("Publish succeeded"));
				}
			}
			catch (Exception exc)
			{
				MessageBox.Show(exc);
			}
		}

		private void PublishBook(string Path, string Name, string Description)
		{
			TalmeVio.Excel.Model.Workbook wb = WorkbookSet.GetWorkbook();
			// Saved so the finally block restores the workbook's comments server on every exit,
			// including the validation returns and exceptions.
			string oldCommentsWebServer = wb.CommentsWebServer;

			try
			{
				if (string.IsNullOrEmpty(Path))
				{
					MessageBox.Show("You must select a Folder.");
					return;
				}

				if (string.IsNullOrEmpty(Name))
				{
					MessageBox.Show("You must enter a Name.");
					return;
				}

				// The extension depends on the target, SharePoint link or workbook, so the
				// overwrite check looks for the same name with the file type that would actually
				// be written.
				string fileExt = TalmeVio.Model.PublishedFiles.FileFormat.GetFileExtension(pubInfo.IsSharePoint ? TalmeVio.Model.PublishedFiles.FileFormats.SharepointLink : TalmeVio.Model.PublishedFiles.FileFormats.Workbook);

				if (!pubInfo.CheckOverwrite(Path, Name, fileExt))
					return;


				if (!pubInfo.IsSharePoint)
				{
					// Only web-service targets point the comments server at the repository website
					// while files are generated; SharePoint publishing leaves it as it was.
					wb.CommentsWebServer = pubInfo.Website;
				}

				using (var excelHandler = new TalmeVio.Excel.UserInterface.Wpf.ExcelProtectionHandler(wb))
				{
					string destPath = Publish(wb, Path, Name, Name, Description, false);
					if (!string.IsNullOrEmpty(destPath))
					{
						// Stored on the workbook so SelectPublishedNode can reselect this location
						// the next time the dialog connects.
						wb.PublishedPath = destPath;
						// When checked, the report opens in the browser and the form closes; the
						// success message is shown only when unchecked.
						if (chkDisplayAfterPublish.Checked)
						{
							DisplayReport(destPath);
							this.Close();
						}
						else
						{
							MessageBox.Show(TalmeVio.Resources.TextResources.GetString("Publish succeeded"));
						}
					}
				}
			}
			catch (Exception exc)
			{
				MessageBox.Show(exc);
			}
			finally
			{
				wb.CommentsWebServer = oldCommentsWebServer;
			}
		}

		private string Publish(TalmeVio.Excel.Model.Workbook wb, string Path, string FileName, string ReportName, string Description, bool UpdateFormatSheet)
		{
			// Read before the hide-update scope starts and passed to the generator along with the
			// workbook.
			Microsoft.Office.Interop.Excel.XlCalculation currentCalcMode = WorkbookSet.Application.Calculation;

			string result;
			using (var upd = new Excel.Model.ExcelHideUpdate(WorkbookSet.Application, this))
			{
				RepositoryFileGenerator gen = new RepositoryFileGenerator(pubInfo.AppDir);
				// Screen updating is resumed only while the prompt is visible; answering No sets
				// Cancel on the generator's event.
				gen.AutoReloadFixupNeeded += new CancelEventHandler((sender, e) =>
				{
					using (upd.ResumeScreenUpdating())
					{
						e.Cancel = MessageBox.Show(TalmeVio.Resources.TextResources.GetString("AutoReloadFixupNeeded"), MessageBoxButtons.YesNo) == DialogResult.No;
					}
				});
				SelectionType sel = SelectionType.Workbook;
				string seldetail = null;

				using (var pubResults = CreatePublishResults(wb, ReportName, Description, UpdateFormatSheet, currentCalcMode, gen, sel, seldetail))
				{
					if (pubResults != null)
					{
						List<int> patternTypes = new List<int>();
						List<String> colours = new List<String>();
						// Patterns are split into two parallel lists, so index i of patternTypes
						// always pairs with index i of colours.
						foreach (Styling.Pattern pattern in pubResults.Patterns)
						{
							patternTypes.Add(pattern.patternID);
							colours.Add(pattern.colour);
						}

						if (pubInfo.IsSharePoint)
						{
							result = PublishToSharePoint(pubResults, patternTypes, colours, Path, FileName);
						}
						else
						{
							using (var client = WebServiceClient.GetRepositoryClient(pubInfo.Website))
							{
								// Patterns are sent only when at least one exists; images, the
								// workbook files and PowerPivot connections are then sent in that
								// order.
								if (patternTypes.Count > 0)
								{
									client.PublishPatterns(patternTypes, colours);
								}

								foreach (var image in pubResults.Images)
								{
									client.PublishImage(image.Name, image.Bitmap);
								}

								byte[] databases = DatabaseCollection.CompressCubesToArray(wb.Databases);

								// Databases are uploaded only when compression returns a non-null
								// array.
								if (databases != null)
								{
									client.PublishDatabases(Path, FileName, databases);
								}

								// An xlsx file is sent as raw bytes, while other workbook formats,
								// the XML and the CSS are deflate-compressed; IsXlsx travels with
								// the bytes so both agree.
								byte[] xlsBytes = pubResults.IsXlsx ? File.ReadAllBytes(pubResults.XlsFilePath) : CompressByteArray(pubResults.XlsFilePath);
								byte[] xmlBytes = CompressByteArray(pubResults.XmlFilePath);
								byte[] cssBytes = CompressByteArray(pubResults.CssFilePath);

								result = client.PublishWorkbook(Path, FileName, pubResults.IsXlsx, xlsBytes, xmlBytes, cssBytes);

								foreach (var pp in pubResults.PowerPivotConnections)
								{
									var encoding = new UTF8Encoding();
									var bytes = encoding.GetBytes(pp.Xml);
									// Each connection is stored under a fresh 32-hex-digit GUID
									// name in the destination folder, so repeated publishes add
									// new entries rather than reusing names.
									client.PublishPowerPivotConnection(Path, Guid.NewGuid().ToString("N"), bytes);
								}
							}
						}
					}
					else
					{
						result = null;
					}
				}
			}

			return result;
		}

		private PublishedWorkbookResult CreatePublishResults(Excel.Model.Workbook wb, string ReportName, string Description,
			bool UpdateFormatSheet, XlCalculation calcMode,
			RepositoryFileGenerator gen, SelectionType sel, string seldetail)
		{
			PublishedWorkbookResult pubResults;
			// Format-sheet publishing uses its own generator method without a publisher extension
			// or the Extensions dictionary.
			if (UpdateFormatSheet)
				pubResults = gen.GenerateFormatSheetFiles(WorkbookSet, wb, calcMode, WorkbookSet.UserSettings, ReportName, Description, sel, seldetail);
			else
			{
				IPublisherExtension ext = null;
				// The Excel 14 extension is attached only when ExcelVersion is at least 14; older
				// versions pass a null extension.
				if (Excel.Model.WorkbookSet.ExcelVersion >= 14)
				{
					ext = new TalmeVio.Excel.Publication.Advanced.Excel14PublisherExtension();
				}

				pubResults = gen.GenerateFiles(WorkbookSet, wb, calcMode, ext, WorkbookSet.UserSettings, ReportName, Description, sel, seldetail, Extensions);
			}

			return pubResults;
		}

		#region SharePoint helper
		private string PublishToSharePoint(PublishedWorkbookResult publishResults, List<int> patternTypes, List<String> colours, string destPath, string destName)
		{
			string tempPath = Path.GetTempPath();
			SharepointController controller = new SharepointController(tempPath);

			List<string> imagesList = new List<string>();
			foreach (var image in publishResults.Images)
			{
				// Images are written to the temp folder under their own names so the controller
				// can upload them by file path, and they are deleted after UploadWorkbook returns.
				string fileName = tempPath + image.Name;
				File.WriteAllBytes(fileName, image.Bitmap);
				imagesList.Add(fileName);
			}

			controller.UploadWorkbook(pubInfo.Website, destName, destPath, publishResults.XlsFilePath, publishResults.XmlFilePath, publishResults.CssFilePath, imagesList, pubInfo.PublishDescription);

			foreach (var fileName in imagesList)
			{
				File.Delete(fileName);
			}

			// The returned value joins folder and name with "//", e.g. folder Reports and name
			// Sales give Reports//Sales, which PublishBook stores as the published path.
			return destPath + "//" + destName;
		}
		#endregion
		public static byte[] CompressByteArray(string filePath)
		{
			return CompressByteArray(File.ReadAllBytes(filePath));
		}

		public static byte[] CompressByteArray(byte[] buffer)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				// Produces raw deflate data with no zlib or gzip header; the DeflateStream must be
				// disposed before ToArray so its final block is flushed into the memory stream.
				using (var cs = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Compress))
				{
					cs.Write(buffer, 0, buffer.Length);
				}

				return ms.ToArray();
			}
		}

		private void close_Click(object sender, System.EventArgs e)
		{
			Hide();
		}

		private void Publisher_Shown(object sender, EventArgs e)
		{
			// Reselection here covers a control that is already connected when the form appears;
			// otherwise the WebServiceConnected handler does it later.
			if (pubInfo.Connected)
			{
				SelectPublishedNode();
			}
		}

		private void SelectPublishedNode()
		{
			TalmeVio.Excel.Model.Workbook wb = WorkbookSet.GetWorkbook();

			// When the stored published path is not found in the tree, the selection is cleared
			// and the workbook file name is proposed, e.g. C:\Reports\Sales.xlsx gives Sales; if
			// that throws, the name stays null.
			if (!pubInfo.RepositoryTree.SelectFromPath(wb.PublishedPath))
			{
				pubInfo.RepositoryTree.SelectedNode = null;
				pubInfo.PublishName = null;

				try
				{
					pubInfo.PublishName = System.IO.Path.GetFileNameWithoutExtension(wb.FullName);
				}
				catch { ; }
			}
		}

		private void preview_Click(object sender, EventArgs e)
		{
			try
			{
				Excel.Model.Workbook wb = WorkbookSet.GetWorkbook();

				string previewPath = "__preview__";
				string previewName = Guid.NewGuid().ToString();
				// Each preview goes to folder __preview__ under a new GUID file name, with the
				// localized preview title as report name and the GUID as description.
				string destPath = Publish(wb, previewPath, previewName, Resources.TextResources.GetString("publishPreview"), previewName, false);

				if (!string.IsNullOrEmpty(destPath))
				{
					DisplayReport(destPath);
					Close();
				}
			}
			catch (Exception exc)
			{
				MessageBox.Show(exc);
			}
		}

		private void DisplayReport(string path)
		{
			DisplayReport(pubInfo.Website, path, null);
		}

		public static void DisplayReport(string website, string path, int? version)
		{
			// Builds the ShowReport.aspx address on the given website and passes the escaped
			// report path in the rep query parameter.
			string url = ClientFactory.CombinePath(website, "WebForm/ShowReport.aspx");

			if (version.HasValue)
			{
				// Add the version to the end. Must be have file extension for this to work.
				string fileName = System.IO.Path.GetDirectoryName(path) + "\\" + System.IO.Path.GetFileNameWithoutExtension(path);
				url += "?rep=" + Uri.EscapeDataString(fileName + "@" + version.Value + System.IO.Path.GetExtension(path));
			}
			else
			{
				url += "?rep=" + Uri.EscapeDataString(path);
			}

			ProcessExtensions.TryOpenWebsite(url);
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Publish is the AcceptButton and close the CancelButton, so Enter runs publish_Click and
		/// Escape goes to the close button.
		/// </summary>
		private void InitializeComponent()
		{
			this.close = new System.Windows.Forms.Button();
			this.publish = new System.Windows.Forms.Button();
			this.chkDisplayAfterPublish = new System.Windows.Forms.CheckBox();
			this.preview = new System.Windows.Forms.Button();
			this.uploadFormatSheet = new System.Windows.Forms.Button();
			this.pubInfo = new TalmeVio.Excel.UserInterface.Controls.Repository.PublicationInformation();
			this.SuspendLayout();
			// 
			// butBaseHelp
			// 
			this.butBaseHelp.Location = new System.Drawing.Point(3, 404);
			// 
			// close
			// 
			this.close.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.close.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.close.Location = new System.Drawing.Point(550, 404);
			this.close.Name = "close";
			this.close.Size = new System.Drawing.Size(75, 23);
			this.close.TabIndex = 6;
			this.close.Text = "Close";
			this.close.UseVisualStyleBackColor = true;
			this.close.Click += new System.EventHandler(this.close_Click);
			// 
			// publish
			// 
			this.publish.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.publish.Location = new System.Drawing.Point(459, 404);
			this.publish.Name = "publish";
			this.publish.Size = new System.Drawing.Size(88, 23);
			this.publish.TabIndex = 5;
			this.publish.Text = "publishBtnPublish";
			this.publish.UseVisualStyleBackColor = true;
			this.publish.Click += new System.EventHandler(this.publish_Click);
			// 
			// chkDisplayAfterPublish
			// 
			this.chkDisplayAfterPublish.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right))));
			this.chkDisplayAfterPublish.AutoSize = true;
			this.chkDisplayAfterPublish.Location = new System.Drawing.Point(476, 381);
			this.chkDisplayAfterPublish.Name = "chkDisplayAfterPublish";
			this.chkDisplayAfterPublish.Size = new System.Drawing.Size(149, 17);
			this.chkDisplayAfterPublish.TabIndex = 2;
			this.chkDisplayAfterPublish.Text = "publishDisplayAfterPublish";
			this.chkDisplayAfterPublish.UseVisualStyleBackColor = true;
			// 
			// preview
			// 
			this.preview.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.preview.AutoSize = true;
			this.preview.Location = new System.Drawing.Point(157, 404);
			this.preview.Name = "preview";
			this.preview.Size = new System.Drawing.Size(93, 23);
			this.preview.TabIndex = 4;
			this.preview.Text = "publishPreview";
			this.preview.UseVisualStyleBackColor = true;
			this.preview.Click += new System.EventHandler(this.preview_Click);
			// 
			// uploadFormatSheet
			// 
			this.uploadFormatSheet.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.uploadFormatSheet.Location = new System.Drawing.Point(31, 404);
			this.uploadFormatSheet.Name = "uploadFormatSheet";
			this.uploadFormatSheet.Size = new System.Drawing.Size(120, 23);
			this.uploadFormatSheet.TabIndex = 3;
			this.uploadFormatSheet.Text = "publishUpdateFormats";
			this.uploadFormatSheet.UseVisualStyleBackColor = true;
			this.uploadFormatSheet.Click += new System.EventHandler(this.uploadFormatSheet_Click);
			// 
			// pubInfo
			// 
			this.pubInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.pubInfo.AllowCreateTopLevelFolderMenuItem = true;
			this.pubInfo.AllowTreeContextMenu = true;
			this.pubInfo.Connected = false;
			this.pubInfo.FileType = TalmeVio.Model.PublishedFiles.FileFormats.Workbook;
			this.pubInfo.Location = new System.Drawing.Point(12, 12);
			this.pubInfo.Name = "pubInfo";
			this.pubInfo.PublishDescription = "";
			this.pubInfo.PublishName = "";
			this.pubInfo.PublishTemplate = false;
			this.pubInfo.Size = new System.Drawing.Size(613, 363);
			this.pubInfo.TabIndex = 0;
			this.pubInfo.WebServiceConnected += new System.EventHandler<TalmeVio.Excel.UserInterface.Controls.Repository.WebServiceConnectedEventArgs>(this.pubInfo_WebServiceConnected);
			// 
			// Publisher
			// 
			this.AcceptButton = this.publish;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.CancelButton = this.close;
			this.ClientSize = new System.Drawing.Size(637, 439);
			this.Controls.Add(this.pubInfo);
			this.Controls.Add(this.chkDisplayAfterPublish);
			this.Controls.Add(this.uploadFormatSheet);
			this.Controls.Add(this.preview);
			this.Controls.Add(this.publish);
			this.Controls.Add(this.close);
			this.Name = "Publisher";
			this.Text = "formPublisher";
			this.Shown += new System.EventHandler(this.Publisher_Shown);
			this.Controls.SetChildIndex(this.butBaseHelp, 0);
			this.Controls.SetChildIndex(this.close, 0);
			this.Controls.SetChildIndex(this.publish, 0);
			this.Controls.SetChildIndex(this.preview, 0);
			this.Controls.SetChildIndex(this.uploadFormatSheet, 0);
			this.Controls.SetChildIndex(this.chkDisplayAfterPublish, 0);
			this.Controls.SetChildIndex(this.pubInfo, 0);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
