/*
 * Wraps a tenant-aware REST file-system and cube-comment service behind synchronous calls. Each
 * public method splits an incoming path or server address into a tenant and a remainder, builds an
 * HttpRequestMessage through CreateRequest, and sends it through SendAndReturnFromJson on one
 * static HttpClient shared by every instance. CreateRequest resolves the tenant's base URL, adds
 * language, tenant and authorization headers and serializes any body. BaseUrl must be set before
 * the first call, because tenant lookups and untenanted requests go to it; AccessToken is needed
 * too unless an impersonation service configures the request. Tenant base URLs are cached per
 * instance, and comment results get user names replaced by full names before being returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Serilog;
using TalmeVio.Controller;
using TalmeVio.Identity;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.PublishedFiles;

namespace TalmeVio.Repository
{
  public class LordanorRepository
  {
    /// <summary>
    /// Created once by the static constructor and shared by all instances, so connections are
    /// reused across repositories.
    /// </summary>
    private static HttpClient _httpClient;

    /// <summary>
    /// Object type value the server uses for folders; CreateFolder and DeleteItem use the same
    /// literal 0.
    /// </summary>
    public const int FolderObjectType = 0;
    /// <summary>
    /// Object type value under which PutReport stores reports; GetFavourites lists items of only
    /// this type and folders.
    /// </summary>
    public const int TalmeVioObjectType = 10;

    /// <summary>
    /// Exposes the shared client to derived classes without letting them replace it.
    /// </summary>
    protected HttpClient HttpClient => _httpClient;

    static LordanorRepository()
    {
      CreateHttpClient();
    }

    /// <summary>
    /// Splits a path into tenant and remainder, accepting backslashes and an optional leading
    /// slash. For "tenantA/Reports/Sales" the tenant is "tenantA" and the remainder is
    /// "Reports/Sales"; for "/tenantA/Reports/Sales" the remainder keeps its leading slash
    /// ("/Reports/Sales"), because Substring skips only the tenant's length plus one. A bare
    /// "tenantA" gives a null remainder. An empty string throws, since folderParts[1] does not
    /// exist.
    /// </summary>
    public static void GetTenant(string folder, out string tenant, out string remaining)
    {
      folder = folder.Replace('\\', '/');
      var folderParts = folder.Split('/');
      // A leading slash makes the first split part empty, so the tenant is the second part.
      if (folderParts[0] == "")
      {
        tenant = folderParts[1];
      }
      else
      {
        tenant = folderParts[0];
      }
      if (folderParts.Length > 1)
      {
        // Only valid because the tenant was taken from the start of the normalized path.
        remaining = folder.Substring(tenant.Length + 1);
      }
      else
      {
        remaining = null;
      }
      // A trailing workbook-zip extension is stripped case-insensitively, so a path to the zipped
      // file addresses the stored item itself.
      var ext = "." + FileFormat.GetFileExtension(FileFormats.LordanorWorkbookZip);
      if (remaining?.EndsWith(ext, StringComparison.InvariantCultureIgnoreCase) == true)
      {
        remaining = remaining.Substring(0, remaining.Length - ext.Length);
      }
    }


    /// <summary>
    /// Instance convenience wrapper that discards the remainder.
    /// </summary>
    public string GetTenant(string folder)
    {
      GetTenant(folder, out var tenant, out var remaining);
      return tenant;
    }

    /// <summary>
    /// Per-instance cache of tenant name to base URL without trailing slash, filled by
    /// GetBaseUrlForTenant; only successful lookups are stored.
    /// </summary>
    private readonly Dictionary<string, string> _tenantUrls = new Dictionary<string, string>();
    private static void CreateHttpClient()
    {
      _httpClient = Net.GetHttpClient(true, false);
    }

    private readonly System.Globalization.CultureInfo _currentCulture;
    private readonly ITalmeVioLogger _logger;

    public LordanorRepository(System.Globalization.CultureInfo currentCulture, ITalmeVioLogger logger = null)
    {
      this._currentCulture = currentCulture;
      // Without an explicit logger the one registered with the service provider is used, so that
      // provider must be able to supply one.
      this._logger = logger ?? ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
    }

    /// <summary>
    /// With a null tenant the request goes to BaseUrl and carries no Tenant header.
    /// </summary>
    public string GetDefaultXL3Server(string tenant = null)
    {
      using (var request = CreateRequest("/FileSystem/DefaultXl3Server", tenant))
      {
        return this.SendAndReturnFromJson<string>(request);
      }
    }

    /// <summary>
    /// Single exit point for every request: passes the shared client, the optional cancellation
    /// token and the logger to the Net helper, which sends the request and deserializes the JSON
    /// reply as T.
    /// </summary>
    private T SendAndReturnFromJson<T>(HttpRequestMessage request, CancellationToken cancellationToken = default)
    {

      var sendOptions = new Net.SendRequestOptions
      {
        CancellationToken = cancellationToken
      };

      return Net.SendAndReturnFromJson<T>(_httpClient, request, sendOptions, _logger);
    }

    /// <summary>
    /// The request goes to the default base URL; the tenant travels only as a header, together with
    /// the log ID.
    /// </summary>
    public string GetServerLogging(string tenant, string logID)
    {
      using (var request = CreateRequest("/ServerDebug/ServerDebugLogs", null))
      {
        request.Headers.Add("LogId", logID);
        request.Headers.Add("Tenant", tenant);
        return this.SendAndReturnFromJson<string>(request);
      }
    }

    /// <summary>
    /// One entry of the UserTenants reply: its name, webApiUrl and environment fields.
    /// </summary>
    public class LordanorTenant
    {
      public string Name { get; set; }
      public string ApiUrl { get; set; }
      public string Environment { get; set; }
    }

    /// <summary>
    /// With matchEnviornment set, only tenants whose ApiUrl equals BaseUrl are kept, compared
    /// case-insensitively and ignoring trailing slashes, so "B/" matches "b".
    /// </summary>
    public List<LordanorTenant> GetUserTenants(bool matchEnviornment)
    {
      var list = new List<LordanorTenant>();
      using (var request = CreateRequest("/Security/UserTenants"))
      {
        // The reply is read dynamically as a JSON array of tenant objects.
        var response = this.SendAndReturnFromJson<dynamic>(request);
        foreach (var element in response)
        {
          var ienum = new LordanorTenant();
          ienum.Name = (string)element.name;
          ienum.ApiUrl = (string)element.webApiUrl;
          ienum.Environment = (string)element.environment;

          if (matchEnviornment == false || ienum.ApiUrl.TrimEnd('/').Equals(BaseUrl.TrimEnd('/'), StringComparison.InvariantCultureIgnoreCase))
            list.Add(ienum);

        }
      }
      return list;
    }

    /// <summary>
    /// Creates newfolder under an existing folder (createPath=false does not build missing parents)
    /// and returns the new folder's path without the tenant, e.g. "tenantA/Reports" plus "Q1"
    /// returns "Reports/Q1".
    /// </summary>
    public string CreateFolder(string incomingpath, string newfolder)
    {
      GetTenant(incomingpath, out var tenant, out var path);

      var server = path + "/" + newfolder;
      using (var request = CreateRequest($"/FileSystem/{server}?createPath=false", tenant, new { objectType = 0 }))
      {
        request.Method = HttpMethod.Post;
        this.SendAndReturnFromJson<dynamic>(request);
      }

      return server;
    }

    /// <summary>
    /// Deletes a folder or item. A folder is first read without descendants and refused with an
    /// exception if it has any content; other object types are deleted without that check.
    /// </summary>
    public void DeleteItem(string incomingpath, int objectType)
    {
      GetTenant(incomingpath, out var tenant, out var server);

      if (objectType == 0) //Folder
      {
        var folder = GetFileSystem(incomingpath);
        if (folder.folderContent?.Length > 0)
        {
          throw new Exception("Folder not empty");
        }
      }


      using (var request = CreateRequest($"/FileSystem/{server}", tenant))
      {
        request.Method = HttpMethod.Delete;
        this.SendAndReturnFromJson<dynamic>(request);
      }
    }


    /// <summary>
    /// Downloads an item as base64, unzips it into a name-to-bytes map through SharepointController
    /// (which uses tempPath), then overlays per-user files from SQL. Must run inside an ASP.NET
    /// request, since HttpContext.Current is dereferenced.
    /// </summary>
    public Dictionary<string, byte[]> GetFileContent(string incomingpath, string tempPath, string sqlConnString)
    {
      GetTenant(incomingpath, out var tenant, out var path);
      byte[] filedata;
      using (var request = CreateRequest($"/FileSystem/{path}?content=binary&descendants=false", tenant))
      {

        var response = this.SendAndReturnFromJson<FileSystemResult>(request);

        // binaryContent is only filled because the request asks for content=binary.
        filedata = Convert.FromBase64String(response.binaryContent);
      }
      var folderController = new SharepointController(tempPath);

      var files = folderController.UnZipFile(filedata);


      // The SQL overlay runs only when the session holds a RepositoryIdentity with a user ID and a
      // connection string is given.
      if (HttpContext.Current.Session?["SQLIdentity"] != null)
      {
        RepositoryIdentity repIdentity = HttpContext.Current.Session["SQLIdentity"] as RepositoryIdentity;
        if (repIdentity.HasUserID && !string.IsNullOrEmpty(sqlConnString))
        {
          var table = QueryTable.ExecuteProcedure(sqlConnString, "ap_XL3_GetUserDirectReportFile", new object[,] { { "nWhoAmI", repIdentity.UserID }, { "path", incomingpath } });
          foreach (DataRow row in table.Rows)
          {
            // Rows replace entries of the same name from the zip, or add new ones.
            files[(string)row["cName"]] = (byte[])row["oData"];
          }
        }
      }

      return files;
    }

    /// <summary>
    /// Only the tenant of incomingpath is used; the favourites request ignores the rest of the
    /// path.
    /// </summary>
    public List<LordanorFavourite> GetFavourites(string incomingpath)
    {
      var list = new List<LordanorFavourite>();
      GetTenant(incomingpath, out var tenant, out var path);
      using (var request = CreateRequest("/FileSystem/MyFavorites", tenant))
      {

        // Each favourite is looked up individually to learn its type, so N favourites cost N+1
        // requests.
        foreach (var favpath in this.SendAndReturnFromJson<string[]>(request))
        {
          try
          {
            // Any failure for one favourite, such as a deleted item, goes to the empty catch and
            // that favourite is left out without stopping the loop.
            var folder = GetFileSystem(tenant + "/" + favpath);

            LordanorFavourite fav = new LordanorFavourite
            {
              Path = favpath,
              Name = System.IO.Path.GetFileName(favpath)
            };

            // Object types other than folder and TalmeVioObjectType are not added to the list.
            switch (folder.objectType)
            {
              case FolderObjectType:
                {
                  fav.IsFolder = true;
                  list.Add(fav);
                  break;
                }
              case TalmeVioObjectType:
                {
                  list.Add(fav);
                  fav.IsFolder = false;
                  break;
                }
            }
          }
          catch
          {
          }
        }
      }
      return list;
    }

    /// <summary>
    /// Mirrors the server's file-system JSON; fullPath is rewritten client-side by GetFileSystem to
    /// include the tenant, and binaryContent holds base64 only when binary content was requested.
    /// </summary>
    public class FileSystemResult
    {
      public int objectType { get; set; }
      public string textContent { get; set; }
      public string binaryContent { get; set; }
      public int id { get; set; }
      public bool isGlobal { get; set; }
      public string name { get; set; }
      public string path { get; set; }
      public bool isRoot { get; set; }
      public int parentId { get; set; }
      public int objectRights { get; set; }
      public int folderRights { get; set; }
      public string fullPath { get; set; }
      public int textContentSize { get; set; }
      public int binaryContentSize { get; set; }
      public FileSystemResult[] folderContent { get; set; }
    }

    public class LordanorFavourite
    {
      public string Path { get; set; }
      public string Name { get; set; }
      public bool IsFolder { get; set; }
    }

    /// <summary>
    /// Reads one item, or a folder with its whole tree when getDescendants is true; the bool is
    /// lower-cased because the query expects "true"/"false".
    /// </summary>
    public FileSystemResult GetFileSystem(string incomingpath, bool getDescendants = false)
    {
      GetTenant(incomingpath, out var tenant, out var path);
      using (var request = CreateRequest($"/FileSystem/{path}?descendants={getDescendants.ToString().ToLowerInvariant()}", tenant))
      {
        var ret = this.SendAndReturnFromJson<FileSystemResult>(request);
        // Server paths lack the tenant, so "/tenantA" is prefixed; a server fullPath "/Reports/A"
        // becomes "/tenantA/Reports/A", which GetTenant can split again.
        ret.fullPath = "/" + tenant + ret.fullPath;
        SetFullPath(tenant, ret);

        return ret;
      }
    }

    /// <summary>
    /// Recursively prefixes the tenant on every descendant; the root is handled by the caller, so
    /// calling this on an already prefixed tree would prefix the children twice.
    /// </summary>
    private static void SetFullPath(string tenant, FileSystemResult res)
    {
      if (res.folderContent != null)
      {
        foreach (var item in res.folderContent)
        {
          item.fullPath = "/" + tenant + item.fullPath;
          SetFullPath(tenant, item);
        }
      }
    }
    /// <summary>
    /// Base URL of the default tenant; also the endpoint used to look up other tenants' URLs.
    /// </summary>
    public string BaseUrl { get; set; }

    /// <summary>
    /// Sent as a Bearer token whenever CreateRequest finds no active impersonation or API token
    /// access.
    /// </summary>
    public string AccessToken { get; set; }

    /// <summary>
    /// On a cache miss the tenant list is fetched from BaseUrl and the matching name's URL is
    /// stored without a trailing slash. An unknown tenant is not cached, so each call for it
    /// repeats the request before throwing.
    /// </summary>
    private string GetBaseUrlForTenant(string tenant)
    {
      if (!_tenantUrls.TryGetValue(tenant, out var baseUrl))
      {
        using (var request = CreateRequest("/Security/UserTenants"))
        {
          var response = this.SendAndReturnFromJson<dynamic>(request);
          foreach (var element in response)
          {

            if ((string)element.name == tenant)
            {
              baseUrl = (string)element.webApiUrl;
              baseUrl = baseUrl.TrimEnd('/');
              _tenantUrls[tenant] = baseUrl;
              break;
            }
          }
        }
      }
      if (baseUrl == null)
      {
        throw new Exception("Could not find tenant " + tenant);
      }
      return baseUrl;
    }

    /// <param name="tenant">The tenant name with no trailing slashes. Leave null for the default tenant.</param>
    private HttpRequestMessage CreateRequest(string path, string tenant = null, object data = null)
    {
      string url;
      if (tenant == null)
      {
        url = BaseUrl;
      }
      else
      {
        url = GetBaseUrlForTenant(tenant);
      }

      // Trimming both sides avoids double or missing slashes: base "B/" and path "/P" give "B/P",
      // as do "B" and "P".
      var uri = new Uri(string.Concat(url.TrimEnd('/'), "/", path.TrimStart('/')));

      var request = new HttpRequestMessage(HttpMethod.Get, Net.SanitizeUri(uri));

      var jsonHeader = "application/json";
      request.Headers.Add("Accept", jsonHeader);
      // The shared client is expected to decompress gzip or deflate replies.
      request.Headers.Add("Accept-Encoding", "gzip, deflate");
      // The culture name is sent both as a custom Language header and as the standard
      // Accept-Language.
      request.Headers.Add("Language", _currentCulture.Name);
      request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(_currentCulture.Name));
      // Only tenant-specific requests carry the Tenant header; null or empty tenants rely on
      // BaseUrl alone.
      if (!string.IsNullOrEmpty(tenant))
      {
        request.Headers.Add("Tenant", tenant);
      }

      // An impersonation service that is impersonating or using API token access sets up
      // authorization itself, replacing the Bearer token.
      if (ServiceProvider.Current.TryGetInstance<TalmeVio.Identity.LordanorImpersonation>(out var impersonation)
        && (impersonation.IsImpersonating || impersonation.IsAPITokenAccess))
      {
        _logger.Verbose("ConfigureRequest to Impersonate");
        impersonation.ConfigureRequest(request);
      }
      else
      {
        // Set standard OAuth 2.0 access token
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
      }
      if (data != null)
      {
        // Key/value pairs become a form-encoded body; anything else, including a plain string, is
        // serialized to JSON, so a string body is sent as a quoted JSON string.
        if (data is IEnumerable<KeyValuePair<string, string>> formvalues)
        {
          request.Content = new FormUrlEncodedContent(formvalues);
        }
        else
        {
          var json = JsonConvert.SerializeObject(data);
          request.Content = new StringContent(json);
          // StringContent defaults to text/plain with a charset, so the header is replaced by
          // plain application/json.
          request.Content.Headers.Remove("Content-Type");
          request.Content.Headers.Add("Content-Type", jsonHeader);

        }
      }
      return request;
    }

    /// <summary>
    /// Stores a report as base64 under folder/fileName. If the item exists its content is replaced
    /// with PUT; if any call in the try block returns NotFound the item is created with POST, and
    /// other errors are rethrown.
    /// </summary>
    public void PutReport(string incomingpath, string fileName, byte[] file)
    {
      GetTenant(incomingpath, out var tenant, out var folder);
      var incomingserver = $@"{folder}/{fileName}";

      var data = new { objectType = TalmeVioObjectType, textContent = "", binaryContent = Convert.ToBase64String(file) };
      try
      {
        // I think this is abuse of what Get/FileSystem is supposed to return. It's essentially being
        // used to test whether the file exists.
        GetFileSystem(tenant + "/" + incomingserver);

        using (var request = CreateRequest($"/FileSystem/Content/{incomingserver}", tenant, data))
        {
          request.Method = HttpMethod.Put;
          this.SendAndReturnFromJson<dynamic>(request);
        }
      }
      catch (HttpRequestExceptionWithDetails webException)
      {
        /* If NotFound then it didn't already exist, so just createpath with the file */
        if (webException.StatusCode == HttpStatusCode.NotFound)
        {
          //If it does not exist create with objecttype parameter. 
          fileName = $@"{folder}/{fileName}";
          using (var request = CreateRequest($"/FileSystem/{fileName}?createPath=false", tenant, data))
          {
            request.Method = HttpMethod.Post;
            this.SendAndReturnFromJson<dynamic>(request);
          }
        }
        else
        {
          throw;
        }
      }
    }

    /// <summary>
    /// Moves an item to another folder keeping its file name; the body is the destination path as a
    /// JSON string. The tenant comes from the new path, so "tenantA/A/r" moved to "tenantA/B" sends
    /// Move/A/r with body "B/r".
    /// </summary>
    public void MoveItem(string incomingpath, string incomingnewpath)
    {
      GetTenant(incomingpath, out var tenant, out var folder);
      GetTenant(incomingnewpath, out tenant, out var movefolder);
      var filename = System.IO.Path.GetFileName(folder);
      using (var request = CreateRequest("/FileSystem/Move/" + folder, tenant, movefolder + "/" + filename))
      {
        request.Method = HttpMethod.Put;
        this.SendAndReturnFromJson<dynamic>(request);
      }
    }

    /// <summary>
    /// Renames by moving within the same parent folder; GetDirectoryName may return backslashes,
    /// which are turned back into slashes, so "A/r" renamed to "n" targets "A/n". Returns the
    /// server's new path prefixed with "/" and the tenant.
    /// </summary>
    public string RenameItem(string incomingpath, string newname)
    {


      GetTenant(incomingpath, out var tenant, out var folder);

      using (var request = CreateRequest("/FileSystem/Move/" + folder, tenant, System.IO.Path.GetDirectoryName(folder).Replace("\\", "/") + "/" + newname))
      {
        request.Method = HttpMethod.Put;

        var response = this.SendAndReturnFromJson<dynamic>(request);

        return "/" + tenant + (string)response[0].path;
      }
    }
    /// <summary>
    /// The tenant of a comment server is the last segment of the address's path, unescaped, so a
    /// path "/svc/tenant%20A/" yields "tenant A"; a trailing slash is ignored.
    /// </summary>
    private string GetTenantFromCommentServer(string server)
    {
      var uri = new Uri(server);
      var last = Uri.UnescapeDataString(uri.AbsolutePath).Trim('/').Split('/').Last();
      return last;
    }

    #region Comments
    public void DeleteCubeComment(string serverAddress, int commentID)
    {
      var tenant = GetTenantFromCommentServer(serverAddress);
      using (var request = CreateRequest("/XL3Comments/CubeComment?nCommentID=" + commentID.ToString("0"), tenant))
      {
        request.Method = HttpMethod.Delete;
        this.SendAndReturnFromJson<dynamic>(request);
      }
    }

    public void DeleteCubeCommentAttachment(string server, int commentID, int attachmentID)
    {
      var tenant = GetTenantFromCommentServer(server);
      using (var request = CreateRequest("/XL3Comments/CubeCommentAttachment?commentID=" + commentID.ToString() + "&attachmentID=" + attachmentID.ToString(), tenant))
      {
        request.Method = HttpMethod.Delete;
        this.SendAndReturnFromJson<dynamic>(request);
      }
    }

    /// <summary>
    /// An iterator: the request is sent only when enumeration starts and disposed when it ends.
    /// Yields user ID, full name and email.
    /// </summary>
    internal IEnumerable<Tuple<int, string, string>> GetUsers(string tenant)
    {
      using (var request = CreateRequest("/User", tenant))
      {
        request.Method = HttpMethod.Get;
        var response = this.SendAndReturnFromJson<dynamic>(request);
        foreach (var u in response)
        {
          int userid = (int)u.userID;
          string username = u.fullName;
          string email = u.email;
          yield return new Tuple<int, string, string>(userid, username, email);
        }
      }
    }

    /// <summary>
    /// Also deferred until enumerated. With expandMembers the details endpoint is used and each
    /// member name is resolved to an ID by a separate GetUserID request.
    /// </summary>
    internal IEnumerable<Tuple<int, string, List<int>>> GetRoles(string tenant, bool expandMembers = false)
    {
      using (var request = CreateRequest("/Role" + ((expandMembers) ? ("/details") : ""), tenant))
      {
        request.Method = HttpMethod.Get;
        var response = this.SendAndReturnFromJson<dynamic>(request);
        foreach (var u in response)
        {
          var members = new List<int>();

          if (expandMembers)
            foreach (var mem in u.users)
              members.Add(GetUserID(tenant, (string)mem));

          int roleid = (int)u.roleid;
          string rolename = u.roleName;
          yield return new Tuple<int, string, List<int>>(roleid, rolename, members);
        }
      }
    }

    /// <summary>
    /// Lower-case literals are used because bool.ToString gives "True"/"False".
    /// </summary>
    private string BoolToString(bool value)
    {
      return value ? "true" : "false";
    }

    /// <summary>
    /// The flags go in the query string, while the keys and default members go in the JSON body;
    /// the reply is comment XML with user names then replaced by full names.
    /// </summary>
    public string GetCubeCommentsWithDescByKey(string strServer, List<string> commentKeys, bool mergeComments, bool exactMatch, List<string> defaultMembers, CancellationToken cancellationToken = default)
    {
      var tenant = GetTenantFromCommentServer(strServer);
      using (var request = CreateRequest("/XL3Comments/CubeCommentsWithDescByKey" + "?" + "mergeComments=" + BoolToString(mergeComments) + "&" + "exactMatch=" + BoolToString(exactMatch), tenant, new { key = commentKeys, defaults = defaultMembers }))
      {
        request.Method = HttpMethod.Post;
        dynamic r = this.SendAndReturnFromJson<dynamic>(request, cancellationToken);
        return ParseCubeCommentUsers(strServer, ((string)r).ToString());
      }
    }

    /// <summary>
    /// The attachment is sent as a base64 JSON string; the name is escaped because it goes into the
    /// query string.
    /// </summary>
    public void AddCubeCommentAttachment(string serverAddress, string name, int commentID, byte[] data)
    {
      var tenant = GetTenantFromCommentServer(serverAddress);

      using (var request = CreateRequest($"/XL3Comments/CubeCommentAttachment?name={Uri.EscapeDataString(name)}&commentID={commentID.ToString()}", tenant, System.Convert.ToBase64String(data)))
      {
        request.Method = HttpMethod.Post;
        this.SendAndReturnFromJson<dynamic>(request);
      }
    }

    /// <summary>
    /// Takes the ID of the first user the lookup returns.
    /// </summary>
    private int GetUserID(string tenant, string username)
    {
      using (var request = CreateRequest("/User/" + username, tenant))
      {
        request.Method = HttpMethod.Get;
        var response = this.SendAndReturnFromJson<dynamic>(request);
        return (int)response[0].userID;
      }
    }

    /// <summary>
    /// Returns null for null or empty XML. Otherwise the CreatedBy and EditedBy user names in each
    /// comment are replaced with full names from the UsersShort list; names with no match are left
    /// as they are.
    /// </summary>
    private string ParseCubeCommentUsers(string server, string xml)
    {
      if (string.IsNullOrEmpty(xml)) { return null; }

      CubeCommentCollection comments = new CubeCommentCollection();
      comments.Xml = xml;

      try
      {
        var tenant = GetTenantFromCommentServer(server);
        List<UserDetailsShort> users;
        using (var request = CreateRequest("/User/UsersShort", tenant))
        {
          users = this.SendAndReturnFromJson<List<UserDetailsShort>>(request);
        }

        // Duplicate user names in the reply make ToDictionary throw, which the
        // HttpRequestException handler does not catch.
        var usersByKey = users.ToDictionary(x => x.UserName, x => x.FullName);

        foreach (CubeComment comment in comments)
        {
          if (comment.CreatedBy != null && usersByKey.TryGetValue(comment.CreatedBy, out var createdByUser))
          {
            comment.CreatedBy = createdByUser;
          }
          if (comment.EditedBy != null && usersByKey.TryGetValue(comment.EditedBy, out var editedByUser))
          {
            comment.EditedBy = editedByUser;
          }
        }
      }
      catch (HttpRequestException ex)
      {
        // A failed user lookup is only logged, and the comments come back without name
        // substitution.
        _logger.Error(ex, "Error looking up user names.");
      }

      return comments.Xml;
    }

    /// <summary>
    /// Same as GetCubeCommentsWithDescByKey but without descriptions, with the merge and
    /// exact-match flags in the body instead of the query.
    /// </summary>
    public string GetCubeCommentsByKey(string strServer, List<string> commentKeys, bool mergeComments, bool exactMatch, CancellationToken cancellationToken = default)
    {
      var tenant = GetTenantFromCommentServer(strServer);
      using (var request = CreateRequest("/XL3Comments/CubeCommentByKey", tenant, new { key = commentKeys, merge = mergeComments, exactmatch = exactMatch }))
      {
        request.Method = HttpMethod.Post;
        dynamic r = this.SendAndReturnFromJson<dynamic>(request, cancellationToken);
        return ParseCubeCommentUsers(strServer, ((string)r).ToString());
      }
    }

    /// <summary>
    /// The comments on the cells of a grid: its members (CubeCommentMemberCollection XML) under the connection key,
    /// with the comments below them when includeDescs is set.
    /// </summary>
    public string GetCubeComments(string strServer, string connectionKey, string gridMembersXml, bool includeDescs, bool mergeComments, CancellationToken cancellationToken = default)
    {
      var tenant = GetTenantFromCommentServer(strServer);
      // The grid members XML is sent as-is inside the JSON body, under the connection key.
      using (var request = CreateRequest("/XL3Comments/CubeComments", tenant, new { key = connectionKey, members = gridMembersXml, includeDescs, merge = mergeComments }))
      {
        request.Method = HttpMethod.Post;
        dynamic r = this.SendAndReturnFromJson<dynamic>(request, cancellationToken);
        return ParseCubeCommentUsers(strServer, ((string)r).ToString());
      }
    }

    /// <summary>
    /// The history XML is returned as the server sends it, with no user name substitution.
    /// </summary>
    public string GetCubeCommentHistory(string server, int commentID)
    {
      var tenant = GetTenantFromCommentServer(server);
      using (var request = CreateRequest($"/XL3Comments/CubeCommentHistory?nCommentID={commentID.ToString() }" , tenant))
      {
        request.Method = HttpMethod.Get;
        dynamic r = this.SendAndReturnFromJson<dynamic>(request);
        return ((string)r).ToString();
      }
    }

    /// <summary>
    /// The comment XML is sent as a JSON string body with PUT.
    /// </summary>
    public void UpdateCubeComment(string serverAddress, string commentXml)
    {
      var tenant = GetTenantFromCommentServer(serverAddress);
      using (var request = CreateRequest("/XL3Comments/CubeComment", tenant, commentXml))
      {
        request.Method = HttpMethod.Put;
        this.SendAndReturnFromJson<dynamic>(request);
      }
    }

    /// <summary>
    /// Returns the comment XML as received, without user name substitution.
    /// </summary>
    public string GetCubeComment(string server, int commentID)
    {
      var tenant = GetTenantFromCommentServer(server);
      using (var request = CreateRequest("/XL3Comments/CubeCommentByID?commentID=" + commentID.ToString(), tenant))
      {
        request.Method = HttpMethod.Get;
        dynamic r = this.SendAndReturnFromJson<dynamic>(request);
        return (string)r;
      }
    }

    /// <summary>
    /// The attachment arrives as a base64 string and is decoded to bytes.
    /// </summary>
    public byte[] GetCubeCommentAttachment(string server, int commentID, int attachmentID)
    {
      var tenant = GetTenantFromCommentServer(server);
      using (var request = CreateRequest("/XL3Comments/CubeCommentAttachment?commentID=" + commentID.ToString() + "&attachmentID=" + attachmentID.ToString(), tenant))
      {
        request.Method = HttpMethod.Get;
        dynamic r = this.SendAndReturnFromJson<dynamic>(request);
        return Convert.FromBase64String((string)r);
      }
    }

    /// <summary>
    /// Returns tag key to display name. A NotFound reply gives an empty map; other errors are
    /// rethrown, and a duplicate key throws from Add.
    /// </summary>
    public Dictionary<string, string> GetAvailableCommentTags(string server)
    {
      try
      {
        var tags = new Dictionary<string, string>();
        var tenant = GetTenantFromCommentServer(server);
        // No leading slash is needed, since CreateRequest inserts one between base URL and path.
        using (var request = CreateRequest("XL3Comments/Tags", tenant))
        {
          request.Method = HttpMethod.Get;
          dynamic r = this.SendAndReturnFromJson<List<dynamic>>(request);
          foreach (var x in r)
          {
            var key = (string)x.key;
            var name = (string)x.name;
            tags.Add(key, name);
          }
        }
        return tags;
      }
      catch (HttpRequestExceptionWithDetails ex)
      {
        if (ex.StatusCode == HttpStatusCode.NotFound)
        {
          return new Dictionary<string, string>();
        }
        else
        {
          throw;
        }
      }
    }

    /// <summary>
    /// Posts the comment with its connection key and parent member tuples, and returns the new
    /// comment ID from the reply.
    /// </summary>
    public int AddCubeComment(string serverAddress, string connectionKey, string commentXml, List<Tuple<string, string, int>> parentMembers)
    {
      var tenant = GetTenantFromCommentServer(serverAddress);
      using (var request = CreateRequest("XL3Comments/CubeComment", tenant, new { connKey = connectionKey, xml = commentXml, parentmemberkeys = parentMembers }))
      {
        request.Method = HttpMethod.Post;
        dynamic r = this.SendAndReturnFromJson<dynamic>(request);
        return (int)r;
      }
    }

    /**
    * Not currently supported in the API which uses proper users and roles with proper granular permissions
    * rather than the simple user/admin/underlyingoff comment permissions on the old webservice API. The returned
    * permissions code from this is used to check whether to allow you to manage comments on report design load. 
    * If you suppliet 'Y' you cant delete or manage comments cubes in the comment user management windows which 
    * are all controlled by server side methods. 
    */
    public string GetCubeCommentPermission(string serverAddress)
    {
      return "Y";
    }

    /// <summary>
    /// Short user record from /User/UsersShort; ParseCubeCommentUsers maps UserName to FullName.
    /// </summary>
    public class UserDetailsShort
    {
      public string UserName { get; set; }
      public string FullName { get; set; }
      public string Email { get; set; }
    }

    #endregion
  }
}
