/*
 * Copies cell data from external spreadsheets into the workbook passed to the constructor. The
 * sources can be a local file, an HTTP response parsed as HTML, an Azure blob or a SharePoint
 * file. UpdateSources walks the book's external sources in order, and UpdateSource sends each one
 * to a loader chosen by its type. Every loader hands its loaded ExcelFile to CopySource, which
 * writes cell values and matching defined names into same-named sheets of the book. A failing
 * source raises UpdateSourceFailed and the exception is rethrown; UpdateSources then records it
 * and either rethrows or returns false. Static helpers list a source's worksheet names or a
 * container's blob names without touching any book.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using GemBox.Spreadsheet;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading.Tasks;
using TalmeVio.Core;
using TalmeVio.Extensions;
using TalmeVio.Identity;
using TalmeVio.Model;
using TalmeVio.Model.ExternalSource;
using static TalmeVio.Model.ExternalSource.ExternalSource;

namespace TalmeVio.Controller
{
    public class ExternalSourceController
    {
        private readonly Workbook _book;
        private readonly ITalmeVioLogger _logger;
        /// <summary>
        /// Chooses the failure behaviour of UpdateSources: when true the exception is rethrown to
        /// the caller, otherwise false is returned.
        /// </summary>
        private readonly bool _isWeb;
        public ExternalSourceController(Workbook book, bool isWeb)
        {
            _book = book;
            _isWeb = isWeb;
            // Resolved from ServiceProvider.Current, so the provider must be configured before
            // this controller is constructed.
            _logger = ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
        }

        /// <summary>
        /// Passed to the SharePoint loader on each SharePoint update; when it is null, the loader
        /// resolves an ActiveDirectoryAuthentication from the service provider instead.
        /// </summary>
        public ActiveDirectoryAuthentication ADAuthentication { get; set; }

        /// <summary>
        /// Sources are updated one after another in collection order, and the first failure leaves
        /// the loop, so later sources are skipped while sheets already copied stay in the book.
        /// </summary>
        public async Task<bool> UpdateSources()
        {
            try
            {
                foreach (var source in _book.ExternalSources)
                {
                    await UpdateSource(source);
                }
            }
            catch (Exception ex)
            {
                // The exception is kept on the sources collection so callers that only get false
                // back can still inspect what went wrong.
                _book.ExternalSources.Exceptions.Add(ex);
                _logger.Error(ex,"Error in ExternalSourceController.UpdateSources");
#pragma warning disable S3168 // "async" methods should not return "void"
                if (_isWeb) throw;
#pragma warning restore S3168 // "async" methods should not return "void"
                return false;
            }
            return true;
        }

       public event EventHandler<EventArgs<(ExternalSource src,Exception ex)>> UpdateSourceFailed;
        /// <summary>
        /// Raised once per failing source, before UpdateSource rethrows, so subscribers learn which
        /// source failed even when a caller catches the exception.
        /// </summary>
        protected void OnUpdateSourceFailed(ExternalSource src, Exception ex)
        {
            UpdateSourceFailed?.Invoke(this, new((src, ex)));
        }

        public async Task UpdateSource(ExternalSource src)
        {

            try
            {
                switch (src.Type)
                {
                case ExternalSourceTypes.FileSystem:
                    LoadFromFileSystem(src);
                    break;
                case ExternalSourceTypes.WebRequest:
                    await LoadFileWebRequest(src);
                    break;
                case ExternalSourceTypes.AzureBlob:
                    LoadFromAzureBlob(src);
                    break;
                case ExternalSourceTypes.Sharepoint:
                    await LoadFromSharepoint(src);
                    break;
                default:
                    // Because this throw is inside the try, an unknown type also raises
                    // UpdateSourceFailed before it propagates.
                    throw new NotImplementedException($"'{src.Type}' is not a recognised {nameof(src.Type)}.");
                };
            }
            catch (Exception ex)
            {
                OnUpdateSourceFailed(src, ex);
                // A bare throw rethrows the original exception with its stack trace, so
                // UpdateSources sees the real cause.
                throw;
            }
        }

        private void LoadFromAzureBlob(ExternalSource src)
        {
            var file = LoadFromBlob(src.Path, src.ConnectionString, src.Container);
            CopySource(file, src);
        }

        private async Task<bool> LoadFromSharepoint(ExternalSource src)
        {

            var file = await LoadFromSharepoint(src.Tenant, src.SiteUrl, src.Path, ADAuthentication);
            CopySource(file, src);
            return true;
        }

        /// <summary>
        /// The body is copied only on a success status code; otherwise the method returns without
        /// copying anything and without raising an exception.
        /// </summary>
        private async Task LoadFileWebRequest(ExternalSource src)
        {
            using (var response = await Net.GetHttpClient().GetAsync(src.Path))
            {
                if (response.IsSuccessStatusCode)
                {
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        // The response is read as HTML, and its first worksheet is renamed to the
                        // first requested sheet name so that CopySource finds it; with no
                        // requested sheets it is named WebRequest and nothing is copied.
                        var file = ExcelFile.Load(stream, new HtmlLoadOptions());
                        file.Worksheets[0].Name = src.SourceSheets.FirstOrDefault() ?? "WebRequest";
                        CopySource(file, src);
                        return;
                    }
                }
            }
        }

        private void LoadFromFileSystem(ExternalSource src)
        {
            var file = LoadFromFile(src.Path);
            CopySource(file, src);
        }

        private static ExcelFile LoadFromFile(string path)
        {
            return ExcelFile.Load(path);
        }

        private void CopySource(ExcelFile file, ExternalSource extsrc)
        {
            // Requested sheet names missing from the loaded file are passed over silently.
            foreach (var sh in extsrc.SourceSheets)
            {
                if (file.Worksheets.Contains(sh))
                {
                    var source_sheet = file.Worksheets[sh];

                    // The existence check ignores case, so a source sheet named Data reuses an
                    // existing sheet named DATA instead of adding a second one.
                    if (!_book.Worksheets.Any(s => s.Name.ToLower() == sh.ToLower())) _book.Worksheets.Add(sh);
                    var target_sheet = _book.Worksheets[sh];

                    var copy_range = source_sheet.GetUsedCellRange(false);

                    // The target block sits at the same row and column indexes as the source's
                    // used range, so each value keeps its cell address.
                    Model.Range target = target_sheet.Cells[copy_range.FirstRowIndex, copy_range.FirstColumnIndex, copy_range.LastRowIndex, copy_range.LastColumnIndex];
                    // The array is sized to the used range; for example, rows 2 to 5 and columns 1
                    // to 3 give a 4 by 3 array.
                    var data = new object[copy_range.LastRowIndex - copy_range.FirstRowIndex + 1, copy_range.LastColumnIndex - copy_range.FirstColumnIndex + 1];
                    // copies the used range with data, but without things like formats, etc.
                    for (int r = data.GetLowerBound(0); r <= data.GetUpperBound(0); r++)
                    {
                        for (int c = data.GetLowerBound(1); c <= data.GetUpperBound(1); c++)
                        {

                            // The zero-based array indexes are shifted back by the range's first
                            // row and column to address the source cell.
                            var cell = source_sheet.Cells[r + copy_range.FirstRowIndex, c + copy_range.FirstColumnIndex];
                            data.SetValue(cell.Value,r,c);
                        }
                    }
                    target.Value = data;

                    foreach(var wbname in file.DefinedNames)
                    {
                        // A defined name is copied when the source sheet has a named range with
                        // that name or when the name is scoped to this sheet by its local sheet
                        // index.
                        if (source_sheet.NamedRanges.Any(n => n.Name == wbname.Name) || wbname.LocalSheetIndex == source_sheet.Index)
                        {
                            // The name's value is prefixed with an equals sign so it is added to
                            // the target sheet as a formula.
                            _book.Worksheets[sh].Names.Add(wbname.Name, "=" + wbname.Value);

                        }
                    }
                }

            }
        }
        /// <summary>
        /// Returns the sheet names of a source. WebRequest and unrecognised types give an empty
        /// list. For SharePoint, parm1 is the tenant and parm2 the site URL.
        /// </summary>
        public static async Task<List<string>> GetWorksheets(ExternalSourceTypes type, string path, string parm1, string parm2)
        {
            // parm1 and parm2 are type specific. i.e. for blob, parm1 = connection string, parm2= container


            List<string> result = new List<string>();
            ExcelFile file = null;
            switch (type)
            {
                case ExternalSourceTypes.FileSystem:
                    file = LoadFromFile(path);
                    break;
                case ExternalSourceTypes.AzureBlob:
                    file = LoadFromBlob(path, parm1, parm2);
                    break;
                case ExternalSourceTypes.Sharepoint:
                    // No authentication object is passed here, so the service provider's
                    // ActiveDirectoryAuthentication is used.
                    file = await LoadFromSharepoint(parm1, parm2, path);
                    break;
                default:
                    break;
            }

            if (file != null)
            {
                result.AddRange(file.Worksheets.Select(w => w.Name));
            }
            return result;
        }
        public static (string Authority, string Scope) GetSharepointInfo(ExternalSource src) => GetSharepointInfo(src.Tenant, src.SiteUrl);
        /// <summary>
        /// The authority is built from the tenant as given. Setting the URI path to .default drops
        /// the site path, so a site under /sites/team gets a scope of the host root followed by
        /// /.default.
        /// </summary>
        static (string Authority, string Scope) GetSharepointInfo(string tenant, string siteUrl)
        {
            string authority = $"https://login.microsoftonline.com/{tenant}/";
            var uri = new UriBuilder(siteUrl) { Path = ".default" };
            string scope = uri.Uri.ToString();
            return (authority, scope);
        }

        private static async Task<ExcelFile> LoadFromSharepoint(string tenant, string siteUrl, string path, ActiveDirectoryAuthentication adAuth=null)
        {
            // The site's path and the file path are joined with no separator, so the path must
            // start with a slash; for example, /sites/team plus /Docs/a.xlsx gives
            // /sites/team/Docs/a.xlsx.
            Uri siteUri = new Uri(siteUrl);
            // Inside of this method we assume the path doesn't contain the site name, which has been stripped off by the constructor
            string fullPath = siteUri.AbsolutePath + path;
            // This defaults to the tenant name as given and is replaced by the issuer's path only
            // if the discovery request succeeds.
            string tenantid = tenant;

            try
            {
                // The tenant's openid-configuration has an issuer that contains the tenant id (a guid)
                var r = await Net.GetHttpClient().GetAsync($"https://login.microsoftonline.com/{tenant}/.well-known/openid-configuration");
                if (r.IsSuccessStatusCode)
                {
                    dynamic d = JsonConvert.DeserializeObject(await r.Content.ReadAsStringAsync());
                    Uri issuer = new Uri((string)d.issuer);
                    tenantid=issuer.AbsolutePath.Trim('/');
                }
            }
            catch {
                // if it didn't work, carry on.
            }

            // An explicitly passed authentication object takes precedence over the service
            // provider's instance.
            ActiveDirectoryAuthentication auth = adAuth ?? ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>();
            (string authority, string scope) = GetSharepointInfo(tenant, siteUrl);

            string access_token;
            try
            {
                // Try to get the token silently, but if that fails, go for an interactive version
                try
                {
                    // The silent request uses the resolved tenant id, while the interactive
                    // fallback uses the authority built from the tenant name.
                    access_token = auth.GetAccessTokenSilent(null, new[] { scope }, tenantid);
                    if (access_token == null)
                    {
                        throw new Exception("GetAccessTokenSilent did not return a token");
                    }
                }
                catch
                {
                    // This is reached on any silent failure, including a null token, which is
                    // turned into an exception just above.
                    access_token = auth.GetAccessTokenInteractive(authority, new[] { scope });
                    if (access_token == null)
                    {
                        throw new Exception("GetAccessTokenInteractive did not return a token");
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceProvider.Current.GetInstance<TalmeVioLogger>().Error(ex, "LoadFromSharepoint authentication failed.");
                // Any failure of both attempts is logged and wrapped in an
                // AuthenticationException; its inner exception comes from the interactive step.
                throw new AuthenticationException("Authentication failed", ex);
            }


            // To read the file, we need to do a HTTP request with a Bearer access token.
            var httpClient = Net.GetHttpClient();

            // Construct the address to read a file.
            var requestAddress = $"{siteUrl}/_api/web/GetFileByServerRelativeUrl('{fullPath}')/$value";


            // The $value segment on the SharePoint REST file endpoint returns the file's raw bytes
            // rather than its metadata.
            using (var request = new HttpRequestMessage(HttpMethod.Get, requestAddress))
            {
                // Prepare headers.
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access_token);
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                // And actually make the HTTP connection.
                var startTime = DateTimeOffset.UtcNow;
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                // into ExcelFile.Load instead of being buffered first.
                using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    Net.CheckResponse(request, response, startTime);
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        return ExcelFile.Load(stream);
                    }
                }
            }
        }

        private static ExcelFile LoadFromBlob(string path, string connectionString, string container)
        {
            BlobContainerClient contClient = new BlobContainerClient(connectionString, container);
            BlobClient blobClient = contClient.GetBlobClient(path);
            // DownloadContent reads the whole blob into memory synchronously before it is parsed.
            BlobDownloadResult contents = blobClient.DownloadContent();
            using (var stream = contents.Content.ToStream())
            {
                ExcelFile file = ExcelFile.Load(stream);
                return file;
            }
        }

        public static IEnumerable<string> GetPathOptions(string connectionString, string container)
        {
            BlobContainerClient contClient = new BlobContainerClient(connectionString, container);
            // The Select is deferred, so the container is listed only when the caller enumerates
            // the result, and again on every enumeration.
            return contClient.GetBlobs().Select(b => b.Name);
        }

    }
}
