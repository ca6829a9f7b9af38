/*
 * Declares two WCF service contracts. The larger one exchanges paths, XML strings, byte arrays,
 * ADO.NET DataSet and DataTable objects and repository Folder and File objects; the smaller one
 * has a single operation that takes a pattern string. Only the shape of the wire contract is fixed
 * here. A service class implements these interfaces and clients build proxies from them, so
 * changing any operation name, parameter list, type or attribute means both sides must change
 * together. Neither contract declares a session mode or any order between operations, so nothing
 * here makes one call depend on an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ServiceModel;
using System.ServiceModel.Web;
using TalmeVio.Data;
using TalmeVio.Data.XmlaDataAccessors;
using TalmeVio.Model;
using TalmeVio.Model.WorkbookComments;
using TalmeVio.SpreadsheetFunctions.Client;
using TalmeVio.ViewModel;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Repository;

namespace SolreNix.WebServices
{
    /// <summary>
    /// The Namespace value becomes the XML namespace of this contract's messages and metadata.
    /// Editing it breaks clients generated against the current value, even if every operation stays
    /// the same.
    /// </summary>
    [ServiceContract(Namespace = "http://talmevio.com/")]
    public interface IRepositoryServer
    {
        //------------------------------------------------------------------------------------------------
        //Repository fetching.
        [OperationContract]
        TalmeVio.Web.Repository.Folder GetRepository(string[] FileTypes, string UserID, string Directory, bool Recursive);
        [OperationContract]
        TalmeVio.Web.Repository.Folder GetPublishedGrids();
        [OperationContract]
        TalmeVio.Web.Repository.Folder GetPublishedConnections();
        [OperationContract]
        TalmeVio.Web.Repository.Folder GetPublishedSqlQueries();
        [OperationContract]
        TalmeVio.Web.Repository.Folder GetPublishedTemplateWorkbooks(string path);
        [OperationContract]
        bool FileExists(string Folder, string Name, string Extension);

        //Publish methods
        [OperationContract]
        void PublishImage(string ImageName, byte[] Image);
        /// <summary>
        /// Byte array parameters such as this one travel inline in the message body. The size of an
        /// upload is therefore capped by the binding's message size quotas, which are configured
        /// outside this contract.
        /// </summary>
        [OperationContract]
        void PublishDatabases(string Folder, string Name, byte[] ZippedDatabases);
        [OperationContract]
        void PublishPatterns(int[] patternTypes, string[] colours);
        /// <summary>
        /// All three byte arrays and the IsXlsx flag arrive in one request. The three files count
        /// together against a single message size limit.
        /// </summary>
        [OperationContract]
        string PublishWorkbook(String Folder, String Name, bool IsXlsx, Byte[] ExcelFile, Byte[] XmlFile, Byte[] CssFile);
        /// <summary>
        /// No operation in either contract sets IsOneWay, so void operations like this one still
        /// wait for a reply. Any exception on the service side reaches the caller as a fault rather
        /// than being lost.
        /// </summary>
        [OperationContract]
        void PublishWorkbookBackup(String path, Byte[] backupFile);

        [OperationContract]
        string PublishConnection(string Folder, string Name, byte[] XmlFile);

        [OperationContract]
        string PublishGrid(string Folder, string Name, byte[] XmlFile);

        [OperationContract]
        string PublishSqlQuery(string Folder, string Name, byte[] XmlFile);

        [OperationContract]
        string PublishPowerPivotConnection(string Folder, string Name, byte[] XmlFile);

        // Web server version
        [OperationContract]
        string GetAppDir();
        [OperationContract]
        string GetVersion();
        [OperationContract]
        string GetFileXml(string Path);

        [OperationContract]
        string RenameDirectory(string Path, string Name);
        [OperationContract]
        void DeleteDirectory(string Path);
        [OperationContract]
        string AddSubDirectory(string Path, string Name);
        [OperationContract]
        string RenameFile(int Type, string Path, string Name);
        [OperationContract]
        void DeleteFile(int Type, string Path);


        [OperationContract]
        string[] GetParameterNames(string Path);

        [OperationContract]
        bool IsAllowedOnWorkbook(string path, string permissionName, bool allowedByDefault);

        [OperationContract]
        bool IsAllowed(string permissionName);

        [OperationContract]
        void TidyRepository(int maximumPreviewAge);

        /// <summary>
        /// DataSet results are serialized together with their schema. Clients therefore need
        /// ADO.NET types to read them, rather than plain data contracts.
        /// </summary>
        [OperationContract]
        DataSet GetRepositoryItemInformation(string path);

        [OperationContract]
        DataSet GetRepositoryUsersGroups();

        [OperationContract]
        DataSet GetRepositoryPermissionTypes();

        [OperationContract]
        void AddItemPermission(string path, string memberType, int memberID, string accessRight);

        [OperationContract]
        void RemoveItemPermission(string path, int permissionID);

        [OperationContract]
        void UpdateItemPermission(string path, int permissionID, string memberType, int memberID, string accessRight);

        [OperationContract]
        DataSet GetPermissionDetails(string path, int permissionID);

        [OperationContract]
        void UpdateItemPermissionOverideSetting(string path, bool blnOverride);

        [OperationContract]
        void UpdateItemComment(string path, int version, string comment);

        [OperationContract]
        void UpdateItemLiveVersion(string path, int liveversion);

        [OperationContract]
        void UpdateItemVersionLocked(string path, bool isLocked);

        [OperationContract]
        List<WorkbookComment> GetWorkbookComments(string path);

        /// <summary>
        /// The object half of each tuple is resolved at run time. The serializer only accepts value
        /// types it knows about, so a parameter value of an unregistered type fails when the
        /// message is built, not inside the service.
        /// </summary>
        [OperationContract]
        void AddWorkbookComment(string path, string sheetName, Tuple<string, object>[] Parameters, string text);

        [OperationContract]
        WorkbookComment GetWorkbookComment(int commentID);

        /// <summary>
        /// The client's sequence is enumerated in full when the request message is built. The
        /// service receives a complete collection, not a lazy sequence.
        /// </summary>
        [OperationContract]
        void WorkbookCommentsRead(IEnumerable<WorkbookComment> comments);

        [OperationContract]
        bool CanScheduleFromExcel();

        [OperationContract]
        bool CanAdminScheduleFromExcel();

        [OperationContract]
        string GetSchedules(int nParentFolder);

        [OperationContract]
        bool UpdateReportSchedule(string scheduleXML);

        [OperationContract]
        string GetDistributionLists();

        [OperationContract]
        string GetDistributionGroups();
        [OperationContract]
        string GetSmtpServers();

        [OperationContract]
        TalmeVio.Web.Repository.Folder GetScheduleFolders(string folder);

        /// <summary>
        /// A DataTable returned through WCF must have its TableName set before it is serialized. An
        /// unnamed table makes the reply fail instead of reaching the client empty.
        /// </summary>
        [OperationContract]
        DataTable GetScheduleRunHistory(System.Guid uniqueid);

        [OperationContract]
        DataTable GetScheduleRunMessages(System.Guid uniqueid, int nRunID);

        [OperationContract]
        bool DeleteDistributionList(Guid id);

        [OperationContract]
        bool UpdateDistributionList(string xml);

        [OperationContract]
        bool AddDistributionList(string xml);

        [OperationContract]
        bool DeleteDistributionGroup(Guid id);

        [OperationContract]
        bool UpdateDistributionGroup(string xml);

        [OperationContract]
        bool AddDistributionGroup(string xml);

        [OperationContract]
        void SetFolderPermission(string folderid, string sid, string permission);

        [OperationContract]
        string ExpandMembers(string memberXml);

        [OperationContract]
        string ExpandMembersForSchedule(string memberXml, System.Guid scheduleGuid);

        [OperationContract]
        List<string> GetRepositoryUserFields();

        [OperationContract]
        string[] GetReportSheetNames(string Path);


        [OperationContract]
        bool DeleteReportSchedule(string scheduleXML);

        [OperationContract]
        string GetReportSchedules(string path);

        [OperationContract]
        void MoveReport(string reportPath, string destPath);


        [OperationContract]
        void CopyReport(string reportPath, string destPath);

        /// <summary>
        /// The flag and the image bytes are returned together as Item1 and Item2 of one tuple. The
        /// caller has to read both members, and swapping the type arguments would change what each
        /// position means for every client.
        /// </summary>
        [OperationContract]
        Tuple<bool, byte[]> GetPreviewImage(string path);

        [OperationContract]
        void UpdatePreviewImage(string path, byte[] image);



        [OperationContract]
        bool CanImportExportRepository();

        /// <summary>
        /// The result is keyed by string, and a dictionary cannot hold duplicate keys. For example,
        /// two entries with the same key cannot both be returned; the second would have to replace
        /// the first on the service side. On the wire the dictionary becomes a list of key and
        /// value pairs.
        /// </summary>
        [OperationContract]
        Dictionary<string, byte[]> ExportWorkbook(string path);

        [OperationContract]
        bool ImportReportFiles(string path, string reportName, Dictionary<string, byte[]> files);

        [OperationContract]
        bool ImportReportLink(string path, string reportName, byte[] file);

        /// <summary>
        /// The out parameter is sent back in the same reply as the returned list. Callers receive
        /// both values from one round trip.
        /// </summary>
        [OperationContract]
        List<TalmeVio.Web.Repository.File> GetHomeItems(string activeView, out string defaultView);

        [OperationContract]
        string GetCubeComments(string connectionKey, string gridMemberXml, bool includeDescs, bool mergeComments);

        /// <summary>
        /// The list of string, string and int triples is serialized as a sequence of tuples. The
        /// order of the type arguments in Tuple is part of the contract.
        /// </summary>
        [OperationContract]
        void AddCubeComment(string connectionKey, string commentXml, List<Tuple<string, string, int>> parentMembers);

        [OperationContract]
        void UpdateCubeComment(string commentXml);

        [OperationContract]
        byte[] GetUserImage(int nUserID);

        /// <summary>
        /// Four separate DateTime values carry the created and updated ranges. Each value's Kind is
        /// serialized with it, so Local and Utc values are not interchangeable across the call.
        /// </summary>
        [OperationContract]
        string SearchCubeComments(string additionalKey, List<Tuple<string, string, string>> searchTerms, DateTime dtCreatedFrom, DateTime dtCreatedTo, DateTime dtUpdatedFrom, DateTime dtUpdatedTo);

        [OperationContract]
        void DeleteCubeComment(int nCommentID);

        [OperationContract]
        void AddBookmark(string path);

        [OperationContract]
        void DeleteBookmark(string path);

        [OperationContract]
        string GetCubeCommentPermission();

        [OperationContract]
        string GetUserStartupReport();

        [OperationContract]
        string GetCubeCommentsByKey(List<string> commentKeys, bool mergeComments, bool exactMatch);

        [OperationContract]
        string GetCubeCommentsWithDescByKey(List<string> commentKeys, bool mergeComments, bool exactMatch, List<string> defaultMembers);

        [OperationContract]
        string GetCubeCommentHistory(int nCommentID);

        [OperationContract]
        byte[] GetCubeCommentAttachment(int commentID, int attachmentID);

        [OperationContract]
        void AddCubeCommentAttachment(string name, int commentID, byte[] data);

        [OperationContract]
        void DeleteCubeCommentAttachment(int commentID, int attachmentID);

        [OperationContract]
        TalmeVio.Web.Repository.Folder GetPublishedPowerpointTemplates();

        [OperationContract]
        string GetAuthPackage(string id);

        [OperationContract]
        string GetWidgets();

        [OperationContract]
        string GetWidget(Guid typeGuid);

        [OperationContract]
        string GetPublicationOptions(string path);

        /// <summary>
        /// The result is a flat list of string triples. The meaning of each position is fixed only
        /// by the implementing service and the client that reads it, not by any named field.
        /// </summary>
        [OperationContract]
        List<Tuple<string, string, string>> ExpandRoleMembers(Guid listGuid, Guid scheduleGuid);

        [OperationContract]
        string GetAlertSubscriptions();

        [OperationContract]
        void UpdateAlertSubscriptions(string xml);

        /// <summary>
        /// Two int bounds are passed as separate values. Their meaning and inclusiveness are left
        /// to the implementation, and the contract itself does not check that the first value is
        /// below the second.
        /// </summary>
        [OperationContract]
        string GetCommentAlertResults(int nLastMaxCommentID, int nCurMaxCommentID);

        [OperationContract]
        string GetRepositoryAlertResults(int nLastMaxChangeID, int nCurMaxChangeID);

        [OperationContract]
        string GetSchedule(Guid id);

        [OperationContract]
        bool DeleteSchedule(string path);

        [OperationContract]
        Dictionary<string, string> GetAvailableCommentTags();

        [OperationContract]
        bool CanSubscribeToAlerts();

        [OperationContract]
        string GetServerMessage();

        [OperationContract]
        TalmeVio.Web.Repository.Folder GetPublishedMessages(string folder);

        [OperationContract]
        string PublishMessage(string path, string targetType, string Name, byte[] XmlFile);
        [OperationContract]
        byte[] GetPublishedMessage(string path);
        [OperationContract]
        string GetDistributionListsBySchedule(Guid scheduleID);
        [OperationContract]
        void MoveFolder(string folderPath, string destPath);
        [OperationContract]
        void CopyFolder(string folderPath, string destPath);
        [OperationContract]
        void ApproveItem(string path);

        /// <summary>
        /// A string-to-string dictionary is returned as a list of key and value pairs. Keys are
        /// unique within one reply.
        /// </summary>
        [OperationContract]
        Dictionary<string, string> GetLicenseInfo();
    }

    /// <summary>
    /// No Namespace is given here, so this contract uses WCF's default namespace, unlike
    /// IRepositoryServer. The two contracts are separate interfaces and can be exposed on different
    /// endpoints.
    /// </summary>
    [ServiceContract]
    public interface ISchedulingServer
    {
      /// <summary>
      /// The single operation takes one pattern string and returns nothing. Because it is not
      /// one-way, the caller still blocks until the service replies or faults.
      /// </summary>
      [OperationContract]
      void RunSchedule(string ScheduleNameSearchPattern);

    }
}
