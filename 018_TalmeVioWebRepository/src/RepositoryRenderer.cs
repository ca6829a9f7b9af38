/*
 * Renders a repository's folder tree as nested HTML lists, with optional inline SVG icons, files
 * sorted in natural order and culture-specific names, descriptions and dates.
 * GetRepositoryTreeHtmlAndOpen first localises well-known subfolder names, then alternates between
 * GetRepositoryTreeHtml_FoldersAndFiles, which writes a ul holding files and subfolders, and
 * GetRepositoryTreeHtml_Rec, which writes a folder's li and recurses into it, all appending to one
 * StringBuilder. Text is encoded through HttpContext.Current, so rendering has to run inside a web
 * request. TreeHmlSettings chooses whether files, icons, report links and name tooltips appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalmeVio.Web.Repository
{
    using System.Globalization;
    using System.Web;
    using TalmeVio.Core.Interop;
    using TalmeVio.Model.IO;
    using TalmeVio.Model.PublishedFiles;
    using TalmeVio.Resources;

    /// <summary>
    /// Language id and culture are fixed at construction and used for every name, description and
    /// date rendered by the instance.
    /// </summary>
    public class RepositoryRenderer
    {
        private string _FolderPic;
        private string _Chevron;
        private string _ReportPlusPic;
        private string _ReportPic;
        private string _ReportPicRS;
        private string _ReportPicAnalytics;
        private string _ReportShortcutPic;
        private string _GridPlusPic;
        private string _GridPic;
        private string _CalcPic;
        private string _SlicePic;
        private string _ConFmtPic;
        private string _CollaborationPic;

        /// <summary>
        /// Used to turn file paths back into repository-relative paths for the mobile links.
        /// </summary>
        private Repository repository;

        /// <summary>
        /// Gets or sets the language id for localisation
        /// </summary>
        public int LangID { get; private set; }

        CultureInfo currentCulture;

        /// <summary>
        /// Evaluated on each use, so there is no cached context; outside a request it is null and
        /// the HtmlEncode calls fail.
        /// </summary>
        private HttpContext context => HttpContext.Current;

        private string GetString(string str)
        {
            return TextResources.GetString(str, LangID);
        }

        /// <summary>
        /// Icon URLs are computed once here from the application URL, so later changes to that URL
        /// do not affect an existing renderer.
        /// </summary>
        public RepositoryRenderer(Repository repository, string ApplicationUrl, int langid, CultureInfo cultureInfo)
        {
            this.repository = repository;
            LangID = langid;
            this.currentCulture = cultureInfo;

            GetImageLocations(ApplicationUrl);
        }

        /// <summary>
        /// Translates the names of well known folders
        /// </summary>
        public void Localise(IFolder folder)
        {
            // Only direct subfolders are checked, and only the exact name "My Reports" is
            // translated; deeper folders keep their names.
            foreach (IFolder subFolder in folder.SubFolders)
            {
                if (subFolder.Name == "My Reports")
                {
                    ((Folder)subFolder).Name = GetString(subFolder.Name);
                }
            }
        }

        /// <summary>
        /// Builds absolute icon URLs by joining each image path to the application URL.
        /// </summary>
        private void GetImageLocations(string ApplicationUrl)
        {
            _FolderPic = Path.CombinePath(ApplicationUrl, "/Images/chevron.png");
            _ReportPlusPic = Path.CombinePath(ApplicationUrl, "/Images/ReportPlus.gif");
            _ReportPic = Path.CombinePath(ApplicationUrl, "/Images/Report.gif");
            _ReportPicRS = Path.CombinePath(ApplicationUrl, "/Images/ReportRS.gif");
            _ReportPicAnalytics = Path.CombinePath(ApplicationUrl, "/Images/ReportAnalytics.png");
            _ReportShortcutPic = Path.CombinePath(ApplicationUrl, "/Images/ReportShortcut.gif");
            _GridPlusPic = Path.CombinePath(ApplicationUrl, "/Images/AdHocPlus.gif");
            _GridPic = Path.CombinePath(ApplicationUrl, "/Images/AdHoc.gif");
            _CalcPic = Path.CombinePath(ApplicationUrl, "/Images/SavedCalcCol.gif");
            _SlicePic = Path.CombinePath(ApplicationUrl, "/Images/SavedSliceHighlight.gif");
            _ConFmtPic = Path.CombinePath(ApplicationUrl, "/Images/SavedCondFormat.gif");
            _CollaborationPic = Path.CombinePath(ApplicationUrl, "/Images/collab.gif");
        }

        /// <summary>
        /// Turns a slash-separated repository path into a mapped file-system path: "Sales/Q1"
        /// becomes "&lt;root&gt;\Sales\Q1\" with a trailing backslash; null stays null.
        /// </summary>
        private string UnmapOpenToPath(string OpenToPath)
        {
            if (OpenToPath != null)
            {
                // A new Repository instance supplies the mapped root here rather than the one
                // passed to the constructor.
                var repository = new Repository();
                OpenToPath = (repository.RepositoryRootMapped + "\\" + OpenToPath.Replace('/', '\\') + "\\");
            }
            return OpenToPath;
        }

        private string _folderSvg = @"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 12 10"" class=""svg-icon folder-icon fill""><path stroke-width=""1"" d=""m 0.76156348,0.03671096 c -0.4268838,0 -0.77427534,0.34739155 -0.77427534,0.77427535 V 2.3595371 H 0.24537992 11.601419 11.859511 V 1.8433535 c 0,-0.4268838 -0.347392,-0.7742754 -0.774275,-0.7742754 l -6.956885,0.00151 C 4.0563434,1.0445233 3.9074203,0.80742157 3.8274118,0.67992426 3.6294554,0.3640199 3.4242967,0.03671112 3.0843898,0.03671112 Z M 0.24537992,2.8757208 c -0.14246665,0 -0.25809178,0.1156251 -0.25809178,0.2580919 v 6.9684783 c 0,0.427658 0.34661727,0.774276 0.77427534,0.774276 H 11.085236 c 0.427658,0 0.774275,-0.346618 0.774275,-0.774276 V 3.1338127 c 0,-0.1424668 -0.115625,-0.2580919 -0.258092,-0.2580919 z"" /></svg>";
        private string _chevronSvg = @"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 4 8"" class=""svg-icon chevron-icon stroke""><path id = ""chevron-right"" stroke-width=""1"" d=""M -0.02,0.02 C -0.02,0.02 4.00,4.02 4.00,4.02 4.00,4.02 0.03,7.98 0.03,7.98"" /></svg>";
        private string _fileSvg = @"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 16 16"" class=""svg-icon file-icon fill""><path stroke-width=""1"" d=""M 2.00,0.00 C 2.00,0.00 2.00,16.00 2.00,16.00 2.00,16.00 14.00,16.00 14.00,16.00 14.00,16.00 14.00,4.67 14.00,4.67 14.00,4.67 9.33,0.00 9.33,0.00 9.33,0.00 2.00,0.00 2.00,0.00 Z M 3.33,1.33 C 3.33,1.33 8.67,1.33 8.67,1.33 8.67,1.33 8.67,5.33 8.67,5.33 8.67,5.33 12.67,5.33 12.67,5.33 12.67,5.33 12.67,14.67 12.67,14.67 12.67,14.67 3.33,14.67 3.33,14.67 3.33,14.67 3.33,1.33 3.33,1.33 Z"" /></svg>";
        private string _fileShortCutSvg = @"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 16.5 16"" class=""svg-icon file-icon fill""><path stroke-width=""1"" d=""M 5.9915254,16 H 14 V 4.67 L 9.33,0 H 2 V 7.0084746 L 3.33,7 V 1.33 h 5.34 v 4 h 4 v 9.34 H 6 Z""/><path stroke-width=""1"" d=""M 4,16 C 2,12 6.5857865,10.828428 6.5857865,10.828428 L 8,12.242642 V 8 H 3.7573595 l 1.414213,1.4142135 C 5.1715725,9.4142135 0,12 4,16 Z""/></svg>";
        private string _fileAnalyticsSvg = @"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 16.5 16"" class=""svg-icon file-icon fill""><path stroke-width=""1"" d=""M 2.00,0.00 C 2.00,0.00 2.00,16.00 2.00,16.00 2.00,16.00 14.00,16.00 14.00,16.00 14.00,16.00 14.00,4.67 14.00,4.67 14.00,4.67 9.33,0.00 9.33,0.00 9.33,0.00 2.00,0.00 2.00,0.00 Z M 3.33,1.33 C 3.33,1.33 8.67,1.33 8.67,1.33 8.67,1.33 8.67,5.33 8.67,5.33 8.67,5.33 12.67,5.33 12.67,5.33 12.67,5.33 12.67,14.67 12.67,14.67 12.67,14.67 3.33,14.67 3.33,14.67 3.33,14.67 3.33,1.33 3.33,1.33 Z""/><path stroke-width=""1"" d=""M 6.0917969,4.6972656 3.5527344,9.7773438 4.4472656,10.222656 5.90625,7.3027344 7.9082031,13.302734 10.136719,8.84375 11.646484,10.353516 12.353516,9.6464844 9.8632812,7.15625 8.09375,10.697266 Z""/></svg>";
        private string _fileRSSvg = @"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 16 16"" class=""svg-icon file-icon fill""><path stroke-width=""1"" d=""M 2.00,0.00 C 2.00,0.00 2.00,16.00 2.00,16.00 2.00,16.00 14.00,16.00 14.00,16.00 14.00,16.00 14.00,4.67 14.00,4.67 14.00,4.67 9.33,0.00 9.33,0.00 9.33,0.00 2.00,0.00 2.00,0.00 Z M 3.33,1.33 C 3.33,1.33 8.67,1.33 8.67,1.33 8.67,1.33 8.67,5.33 8.67,5.33 8.67,5.33 12.67,5.33 12.67,5.33 12.67,5.33 12.67,14.67 12.67,14.67 12.67,14.67 3.33,14.67 3.33,14.67 3.33,14.67 3.33,1.33 3.33,1.33 Z"" /><rect width=""2"" height=""6"" x=""10"" y=""8""><rect width=""2"" height=""4"" x=""7"" y=""10""><rect width=""2"" height=""2"" x=""4"" y=""12""></svg>";

        public string GetRepositoryTreeHtml(TreeHmlSettings Settings, IFolder folder)
        {
            return GetRepositoryTreeHtmlAndOpen(Settings, folder, null);
        }

        public string GetRepositoryTreeHtmlAndOpen(TreeHmlSettings Settings, IFolder folder, string OpenToPath)
        {
            // Localisation renames folder objects in place, so the passed tree stays changed after
            // rendering.
            Localise(folder);

            StringBuilder sb = new StringBuilder();
            OpenToPath = UnmapOpenToPath(OpenToPath);
            int level = 0;

            // The root folder gets no li of its own; its files and subfolders are written at level
            // 0 inside the outer ul.
            GetRepositoryTreeHtml_FoldersAndFiles(Settings, folder, sb, OpenToPath, level);

            return sb.ToString();
        }

        private void GetRepositoryTreeHtml_Rec(TreeHmlSettings Settings, IFolder Folder, StringBuilder sb, string OpenToPath, int level)
        {
            bool HasSubObject;

            // Computed but not used by the rendering below.
            var path = Folder.Path + "\\";
            // With ShowFiles off, a folder holding only files counts as empty and gets no nested
            // list.
            HasSubObject = Folder.SubFolders.Any() || (Settings.ShowFiles && Folder.Files.Any());

            var liStyles = new List<string>();

            if (!string.IsNullOrEmpty(Folder.BackColour))
            {
                liStyles.Add("background-color:" + Folder.BackColour);
            }

            if (!string.IsNullOrEmpty(Folder.ForeColour))
            {
                liStyles.Add("color:" + Folder.ForeColour);
            }

            // The path is written twice, URL-encoded in "path" and attribute-encoded in "path2";
            // data-level carries the nesting depth, where direct children of the root are 0.
            sb.Append("<li path=\"" + HttpUtility.UrlEncode(Folder.Path) + "\" " + (liStyles.Count == 0 ? "" : "style=\"" + HttpUtility.HtmlAttributeEncode(liStyles.Join(";")) + "\"") + " path2=\"" + HttpUtility.HtmlAttributeEncode(Folder.Path) + "\" isfolder=\"1\" data-level=\"" + level + "\"><span class=\"folder\">" + (Settings.ShowIcons ? _folderSvg + _chevronSvg : null) + context.Server.HtmlEncode(Folder.Name) + "</span>");

            //if the folder has subfolders or files to show
            if (HasSubObject)
            {
                // Only nested content gets the higher level; the folder's own li keeps the level
                // it was called with.
                level++;
                GetRepositoryTreeHtml_FoldersAndFiles(Settings, Folder, sb, OpenToPath, level);
            }

            sb.AppendLine("</li>");
        }
        private void GetRepositoryTreeHtml_FoldersAndFiles(TreeHmlSettings Settings, IFolder Folder, StringBuilder sb, string OpenToPath, int level)
        {
            // Every call opens one ul and closes it below, so each recursion level yields one
            // balanced list.
            sb.Append("<ul class=\"files\">");

            // Files go either before or after the subfolders depending on the flag; with ShowFiles
            // off neither branch adds them.
            if (Settings.ShowFiles && Settings.ShowFilesBeforeFolder)
            {
                GetRepositoryFiles(Settings, Folder, sb);
            }

            foreach (IFolder subFolder in Folder.SubFolders)
            {
                GetRepositoryTreeHtml_Rec(Settings, subFolder, sb, OpenToPath, level);
            }

            if (Settings.ShowFiles && !Settings.ShowFilesBeforeFolder)
            {
                GetRepositoryFiles(Settings, Folder, sb);
            }
            sb.AppendLine("</ul>");
        }

        /// <summary>
        /// Files are rendered sorted by their culture-specific display name; subfolders keep the
        /// order the folder returns.
        /// </summary>
        private void GetRepositoryFiles(TreeHmlSettings Settings, IFolder Folder, StringBuilder sb)
        {
            // Make a copy of the folder's files to avoid iterating over collection during sort
            var foldersArray = Folder.Files.ToList();

            // Sort the file name inside each folder in ASCII including embedded numerics
            foldersArray.Sort((f1, f2) =>
            {
                // Logical comparison treats digit runs as numbers, so "Report2" sorts before
                // "Report10" while a plain string comparison would put it after.
                return DllImports.StrCmpLogicalW(f1.GetName(currentCulture), f2.GetName(currentCulture));
            });

            foreach (IFile rep in foldersArray)
            {
                AppendHtmlFile(Settings, rep, sb);
            }
        }

        /// <summary>
        /// Chooses an icon from the file format, builds a tooltip, and writes one li; only URL
        /// files get an href attribute.
        /// </summary>
        protected void AppendHtmlFile(TreeHmlSettings Settings, IFile rep, StringBuilder sbFiles)
        {
            string url = null;

            string src;
            switch (FileFormat.GetFileFormat(rep.Path))
            {
                case FileFormats.Workbook:
                    src = _fileSvg;
                    break;

                case FileFormats.Url:
                    src = _fileShortCutSvg;
                    // URL files are cast to UrlFile to read the target; GetLinkUrl yields null for
                    // targets it rejects, and then no href is written.
                    url = GetLinkUrl(((UrlFile)rep).Url);

                    break;

                case FileFormats.ReportingServicesLink:
                    // Unlike the other cases this is an img element pointing at the icon URL, not
                    // inline SVG.
                    src = "<img src=\"" + HttpUtility.HtmlAttributeEncode(_ReportPicRS) + "\">";
                    break;

                case FileFormats.Analyticsbook:
                case FileFormats.AnalyticsbookZip:
                    src = _fileAnalyticsSvg;
                    break;

                default:
                    src = _fileSvg;
                    break;
            }

            // The description and display name are resolved for the renderer's culture; Name is
            // the raw name, used only when the tooltip setting asks for it.
            string ShortDesc = rep.GetDescription(currentCulture);
            string Name = Settings.ShowReportNameInTooltip ? rep.Name : "";

            string Tooltip;
            if (rep is PublishInfo pinfo)
            {
                // Published files append publisher and short date and time. With name "Sales" and
                // empty description the tooltip is "Sales\n<publisher>\n<date time>"; an empty
                // part drops its separating newline.
                Tooltip = Name + (string.IsNullOrEmpty(Name) ? "" : "\n") + ShortDesc + (string.IsNullOrEmpty(ShortDesc) ? "" : "\n") + pinfo.PublishedBy + "\n" + pinfo.DatePublished.ToString(currentCulture.DateTimeFormat.ShortDatePattern + ' ' + currentCulture.DateTimeFormat.ShortTimePattern);
            }
            else
            {                
                Tooltip = Name + (string.IsNullOrEmpty(Name) ? "" : "\n") + ShortDesc;
            }

            // The title attribute is left out when the tooltip is empty, so a file with neither
            // name setting nor description gets no tooltip.
            sbFiles.Append("<li" + (string.IsNullOrEmpty(Tooltip) ? "" : " title=\"" + context.Server.HtmlEncode(Tooltip) + "\"") + " path=\"" + HttpUtility.UrlEncode(rep.Path) + "\" path2=\"" + HttpUtility.HtmlAttributeEncode(rep.Path) + "\"" +  (url ==null ? "" : " href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\"")  + " isfile=\"1\"><span>");

            if (Settings.ShowIcons)
            {
                sbFiles.Append(src);
            }

            sbFiles.Append(context.Server.HtmlEncode(rep.GetName(currentCulture)));

            if (Settings.HasLinks)
            {
                // The link calls a client-side handler by name, so that function has to be defined
                // on the page that shows the tree.
                sbFiles.Append("<br><a onclick=\"evt_GoToReport()\">View this report</a>");
            }

            sbFiles.AppendLine("</span></li>");
        }

        private static string GetLinkUrl(string url)
        {
            if (url != null
                && Uri.TryCreate(url.Trim(), UriKind.RelativeOrAbsolute, out Uri uri)
                && (!uri.IsAbsoluteUri || uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return url;
            }
            return null;
        }

        private void CreateMobileRepository_Rec(IFolder Folder, StringBuilder sb, int Depth)
        {
            // Two non-breaking spaces per depth level, so depth 2 gives four.
            string indent = "";
            for (int i = 0; i < Depth; i++)
            {
                indent += "&nbsp;&nbsp;";
            }

            sb.Append(indent + "<div><img src=\"" + _FolderPic + "\"> " + context.Server.HtmlEncode(Folder.Name) + "</div>\n");

            if (!Folder.Files.Any())
            {
                sb.Append(indent + "&nbsp;&nbsp;<div>No Reports.</div>\n");
            }
            else
            {
                foreach (IFile rep in Folder.Files)
                {
                    // The unmapped path is URL-encoded for the query string, then
                    // attribute-encoded for the surrounding href.
                    sb.Append(indent + "&nbsp;&nbsp;<a href=\"ShowReport.aspx?rep=" + HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(repository.UnmapPath(rep.Path))) + "\">" + context.Server.HtmlEncode(rep.Name) + "</a><br>\n");
                }
            }

            // Subfolders are written after this folder's files, each one level deeper.
            foreach (IFolder subFolder in Folder.SubFolders)
            {
                CreateMobileRepository_Rec(subFolder, sb, Depth + 1);
            }
        }

        public class TreeHmlSettings
        {
            /// <summary>
            /// Leaves every flag false, so this renders folders only, with no icons, links or
            /// tooltip names.
            /// </summary>
            public TreeHmlSettings()
            {
            }

            /// <summary>
            /// Files before folders and name tooltips are switched off explicitly; the other three
            /// flags come from the arguments.
            /// </summary>
            public TreeHmlSettings(bool hasLinks, bool showFiles, bool showIcons)
            {
                this.HasLinks = hasLinks;
                this.ShowFiles = showFiles;
                this.ShowIcons = showIcons;
                this.ShowFilesBeforeFolder = false;
                this.ShowReportNameInTooltip = false;
            }

            /// <summary>
            /// Whether to show links to open the report in the repository view
            /// </summary>
            public bool HasLinks { get; set; }

            /// <summary>
            /// Whether to show files, or just folders
            /// </summary>
            public bool ShowFiles { get; set; }

            /// <summary>
            /// Whether to show the icons next to files
            /// </summary>
            public bool ShowIcons { get; set; }

            /// <summary>
            /// Whether to show files before or after folders
            /// </summary>
            public bool ShowFilesBeforeFolder { get; set; }
            /// <summary>
            /// Whether to append the report name in the tooltip
            /// </summary>
            public bool ShowReportNameInTooltip { get; set; }
        }
    }
}
