namespace TalmeVio.WebServiceClient.Repository {
    using System;
    

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://talmevio.com/", ConfigurationName="Repository.IRepositoryServer")]
    public interface IRepositoryServer {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetRepository", ReplyAction="http://talmevio.com/IRepositoryServer/GetRepositoryResponse")]
        Folder GetRepository(System.Collections.Generic.List<string> FileTypes, string UserID, string Directory, bool Recursive);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetRepository", ReplyAction="http://talmevio.com/IRepositoryServer/GetRepositoryResponse")]
        System.Threading.Tasks.Task<Folder> GetRepositoryAsync(System.Collections.Generic.List<string> FileTypes, string UserID, string Directory, bool Recursive);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetPublishedGrids", ReplyAction="http://talmevio.com/IRepositoryServer/GetPublishedGridsResponse")]
        Folder GetPublishedGrids();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetPublishedGrids", ReplyAction="http://talmevio.com/IRepositoryServer/GetPublishedGridsResponse")]
        System.Threading.Tasks.Task<Folder> GetPublishedGridsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetPublishedConnections", ReplyAction="http://talmevio.com/IRepositoryServer/GetPublishedConnectionsResponse")]
        Folder GetPublishedConnections();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetPublishedConnections", ReplyAction="http://talmevio.com/IRepositoryServer/GetPublishedConnectionsResponse")]
        System.Threading.Tasks.Task<Folder> GetPublishedConnectionsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetPublishedSqlQueries", ReplyAction="http://talmevio.com/IRepositoryServer/GetPublishedSqlQueriesResponse")]
        Folder GetPublishedSqlQueries();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetPublishedSqlQueries", ReplyAction="http://talmevio.com/IRepositoryServer/GetPublishedSqlQueriesResponse")]
        System.Threading.Tasks.Task<Folder> GetPublishedSqlQueriesAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetPublishedTemplateWorkbooks", ReplyAction="http://talmevio.com/IRepositoryServer/GetPublishedTemplateWorkbooksResponse")]
        Folder GetPublishedTemplateWorkbooks(string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetPublishedTemplateWorkbooks", ReplyAction="http://talmevio.com/IRepositoryServer/GetPublishedTemplateWorkbooksResponse")]
        System.Threading.Tasks.Task<Folder> GetPublishedTemplateWorkbooksAsync(string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/FileExists", ReplyAction="http://talmevio.com/IRepositoryServer/FileExistsResponse")]
        bool FileExists(string Folder, string Name, string Extension);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/FileExists", ReplyAction="http://talmevio.com/IRepositoryServer/FileExistsResponse")]
        System.Threading.Tasks.Task<bool> FileExistsAsync(string Folder, string Name, string Extension);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishImage", ReplyAction="http://talmevio.com/IRepositoryServer/PublishImageResponse")]
        void PublishImage(string ImageName, byte[] Image);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishImage", ReplyAction="http://talmevio.com/IRepositoryServer/PublishImageResponse")]
        System.Threading.Tasks.Task PublishImageAsync(string ImageName, byte[] Image);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishDatabases", ReplyAction="http://talmevio.com/IRepositoryServer/PublishDatabasesResponse")]
        void PublishDatabases(string Folder, string Name, byte[] ZippedDatabases);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishDatabases", ReplyAction="http://talmevio.com/IRepositoryServer/PublishDatabasesResponse")]
        System.Threading.Tasks.Task PublishDatabasesAsync(string Folder, string Name, byte[] ZippedDatabases);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishPatterns", ReplyAction="http://talmevio.com/IRepositoryServer/PublishPatternsResponse")]
        void PublishPatterns(System.Collections.Generic.List<int> patternTypes, System.Collections.Generic.List<string> colours);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishPatterns", ReplyAction="http://talmevio.com/IRepositoryServer/PublishPatternsResponse")]
        System.Threading.Tasks.Task PublishPatternsAsync(System.Collections.Generic.List<int> patternTypes, System.Collections.Generic.List<string> colours);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishWorkbook", ReplyAction="http://talmevio.com/IRepositoryServer/PublishWorkbookResponse")]
        string PublishWorkbook(string Folder, string Name, bool IsXlsx, byte[] ExcelFile, byte[] XmlFile, byte[] CssFile);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishWorkbook", ReplyAction="http://talmevio.com/IRepositoryServer/PublishWorkbookResponse")]
        System.Threading.Tasks.Task<string> PublishWorkbookAsync(string Folder, string Name, bool IsXlsx, byte[] ExcelFile, byte[] XmlFile, byte[] CssFile);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishWorkbookBackup", ReplyAction="http://talmevio.com/IRepositoryServer/PublishWorkbookBackupResponse")]
        void PublishWorkbookBackup(string path, byte[] backupFile);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishWorkbookBackup", ReplyAction="http://talmevio.com/IRepositoryServer/PublishWorkbookBackupResponse")]
        System.Threading.Tasks.Task PublishWorkbookBackupAsync(string path, byte[] backupFile);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishConnection", ReplyAction="http://talmevio.com/IRepositoryServer/PublishConnectionResponse")]
        string PublishConnection(string Folder, string Name, byte[] XmlFile);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishConnection", ReplyAction="http://talmevio.com/IRepositoryServer/PublishConnectionResponse")]
        System.Threading.Tasks.Task<string> PublishConnectionAsync(string Folder, string Name, byte[] XmlFile);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishGrid", ReplyAction="http://talmevio.com/IRepositoryServer/PublishGridResponse")]
        string PublishGrid(string Folder, string Name, byte[] XmlFile);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishGrid", ReplyAction="http://talmevio.com/IRepositoryServer/PublishGridResponse")]
        System.Threading.Tasks.Task<string> PublishGridAsync(string Folder, string Name, byte[] XmlFile);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishSqlQuery", ReplyAction="http://talmevio.com/IRepositoryServer/PublishSqlQueryResponse")]
        string PublishSqlQuery(string Folder, string Name, byte[] XmlFile);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishSqlQuery", ReplyAction="http://talmevio.com/IRepositoryServer/PublishSqlQueryResponse")]
        System.Threading.Tasks.Task<string> PublishSqlQueryAsync(string Folder, string Name, byte[] XmlFile);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishPowerPivotConnection", ReplyAction="http://talmevio.com/IRepositoryServer/PublishPowerPivotConnectionResponse")]
        string PublishPowerPivotConnection(string Folder, string Name, byte[] XmlFile);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/PublishPowerPivotConnection", ReplyAction="http://talmevio.com/IRepositoryServer/PublishPowerPivotConnectionResponse")]
        System.Threading.Tasks.Task<string> PublishPowerPivotConnectionAsync(string Folder, string Name, byte[] XmlFile);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetAppDir", ReplyAction = "http://talmevio.com/IRepositoryServer/GetAppDirResponse")]
        string GetAppDir();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetAppDir", ReplyAction = "http://talmevio.com/IRepositoryServer/GetAppDirResponse")]
        System.Threading.Tasks.Task<string> GetAppDirAsync();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetVersion", ReplyAction = "http://talmevio.com/IRepositoryServer/GetVersionResponse")]
        string GetVersion();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetVersion", ReplyAction = "http://talmevio.com/IRepositoryServer/GetVersionResponse")]
        System.Threading.Tasks.Task<string> GetVersionAsync();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetFileXml", ReplyAction = "http://talmevio.com/IRepositoryServer/GetFileXmlResponse")]
        string GetFileXml(string Path);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetFileXml", ReplyAction = "http://talmevio.com/IRepositoryServer/GetFileXmlResponse")]
        System.Threading.Tasks.Task<string> GetFileXmlAsync(string Path);

        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/RenameDirectory", ReplyAction="http://talmevio.com/IRepositoryServer/RenameDirectoryResponse")]
        string RenameDirectory(string Path, string Name);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/RenameDirectory", ReplyAction="http://talmevio.com/IRepositoryServer/RenameDirectoryResponse")]
        System.Threading.Tasks.Task<string> RenameDirectoryAsync(string Path, string Name);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/DeleteDirectory", ReplyAction="http://talmevio.com/IRepositoryServer/DeleteDirectoryResponse")]
        void DeleteDirectory(string Path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/DeleteDirectory", ReplyAction="http://talmevio.com/IRepositoryServer/DeleteDirectoryResponse")]
        System.Threading.Tasks.Task DeleteDirectoryAsync(string Path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/AddSubDirectory", ReplyAction="http://talmevio.com/IRepositoryServer/AddSubDirectoryResponse")]
        string AddSubDirectory(string Path, string Name);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/AddSubDirectory", ReplyAction="http://talmevio.com/IRepositoryServer/AddSubDirectoryResponse")]
        System.Threading.Tasks.Task<string> AddSubDirectoryAsync(string Path, string Name);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/RenameFile", ReplyAction="http://talmevio.com/IRepositoryServer/RenameFileResponse")]
        string RenameFile(int Type, string Path, string Name);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/RenameFile", ReplyAction="http://talmevio.com/IRepositoryServer/RenameFileResponse")]
        System.Threading.Tasks.Task<string> RenameFileAsync(int Type, string Path, string Name);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/DeleteFile", ReplyAction="http://talmevio.com/IRepositoryServer/DeleteFileResponse")]
        void DeleteFile(int Type, string Path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/DeleteFile", ReplyAction="http://talmevio.com/IRepositoryServer/DeleteFileResponse")]
        System.Threading.Tasks.Task DeleteFileAsync(int Type, string Path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetParameterNames", ReplyAction="http://talmevio.com/IRepositoryServer/GetParameterNamesResponse")]
        System.Collections.Generic.List<string> GetParameterNames(string Path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetParameterNames", ReplyAction="http://talmevio.com/IRepositoryServer/GetParameterNamesResponse")]
        System.Threading.Tasks.Task<System.Collections.Generic.List<string>> GetParameterNamesAsync(string Path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/IsAllowedOnWorkbook", ReplyAction="http://talmevio.com/IRepositoryServer/IsAllowedOnWorkbookResponse")]
        bool IsAllowedOnWorkbook(string path, string permissionName, bool allowedByDefault);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/IsAllowedOnWorkbook", ReplyAction="http://talmevio.com/IRepositoryServer/IsAllowedOnWorkbookResponse")]
        System.Threading.Tasks.Task<bool> IsAllowedOnWorkbookAsync(string path, string permissionName, bool allowedByDefault);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/IsAllowed", ReplyAction="http://talmevio.com/IRepositoryServer/IsAllowedResponse")]
        bool IsAllowed(string permissionName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/IsAllowed", ReplyAction="http://talmevio.com/IRepositoryServer/IsAllowedResponse")]
        System.Threading.Tasks.Task<bool> IsAllowedAsync(string permissionName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/TidyRepository", ReplyAction="http://talmevio.com/IRepositoryServer/TidyRepositoryResponse")]
        void TidyRepository(int maximumPreviewAge);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/TidyRepository", ReplyAction="http://talmevio.com/IRepositoryServer/TidyRepositoryResponse")]
        System.Threading.Tasks.Task TidyRepositoryAsync(int maximumPreviewAge);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetRepositoryItemInformation", ReplyAction="http://talmevio.com/IRepositoryServer/GetRepositoryItemInformationResponse")]
        System.Data.DataSet GetRepositoryItemInformation(string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetRepositoryItemInformation", ReplyAction="http://talmevio.com/IRepositoryServer/GetRepositoryItemInformationResponse")]
        System.Threading.Tasks.Task<System.Data.DataSet> GetRepositoryItemInformationAsync(string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetRepositoryUsersGroups", ReplyAction="http://talmevio.com/IRepositoryServer/GetRepositoryUsersGroupsResponse")]
        System.Data.DataSet GetRepositoryUsersGroups();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetRepositoryUsersGroups", ReplyAction="http://talmevio.com/IRepositoryServer/GetRepositoryUsersGroupsResponse")]
        System.Threading.Tasks.Task<System.Data.DataSet> GetRepositoryUsersGroupsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetRepositoryPermissionTypes", ReplyAction="http://talmevio.com/IRepositoryServer/GetRepositoryPermissionTypesResponse")]
        System.Data.DataSet GetRepositoryPermissionTypes();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetRepositoryPermissionTypes", ReplyAction="http://talmevio.com/IRepositoryServer/GetRepositoryPermissionTypesResponse")]
        System.Threading.Tasks.Task<System.Data.DataSet> GetRepositoryPermissionTypesAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/AddItemPermission", ReplyAction="http://talmevio.com/IRepositoryServer/AddItemPermissionResponse")]
        void AddItemPermission(string path, string memberType, int memberID, string accessRight);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/AddItemPermission", ReplyAction="http://talmevio.com/IRepositoryServer/AddItemPermissionResponse")]
        System.Threading.Tasks.Task AddItemPermissionAsync(string path, string memberType, int memberID, string accessRight);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/RemoveItemPermission", ReplyAction="http://talmevio.com/IRepositoryServer/RemoveItemPermissionResponse")]
        void RemoveItemPermission(string path, int permissionID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/RemoveItemPermission", ReplyAction="http://talmevio.com/IRepositoryServer/RemoveItemPermissionResponse")]
        System.Threading.Tasks.Task RemoveItemPermissionAsync(string path, int permissionID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdateItemPermission", ReplyAction="http://talmevio.com/IRepositoryServer/UpdateItemPermissionResponse")]
        void UpdateItemPermission(string path, int permissionID, string memberType, int memberID, string accessRight);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdateItemPermission", ReplyAction="http://talmevio.com/IRepositoryServer/UpdateItemPermissionResponse")]
        System.Threading.Tasks.Task UpdateItemPermissionAsync(string path, int permissionID, string memberType, int memberID, string accessRight);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetPermissionDetails", ReplyAction="http://talmevio.com/IRepositoryServer/GetPermissionDetailsResponse")]
        System.Data.DataSet GetPermissionDetails(string path, int permissionID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetPermissionDetails", ReplyAction="http://talmevio.com/IRepositoryServer/GetPermissionDetailsResponse")]
        System.Threading.Tasks.Task<System.Data.DataSet> GetPermissionDetailsAsync(string path, int permissionID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdateItemPermissionOverideSetting", ReplyAction="http://talmevio.com/IRepositoryServer/UpdateItemPermissionOverideSettingResponse")]
        void UpdateItemPermissionOverideSetting(string path, bool blnOverride);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdateItemPermissionOverideSetting", ReplyAction="http://talmevio.com/IRepositoryServer/UpdateItemPermissionOverideSettingResponse")]
        System.Threading.Tasks.Task UpdateItemPermissionOverideSettingAsync(string path, bool blnOverride);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdateItemComment", ReplyAction="http://talmevio.com/IRepositoryServer/UpdateItemCommentResponse")]
        void UpdateItemComment(string path, int version, string comment);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdateItemComment", ReplyAction="http://talmevio.com/IRepositoryServer/UpdateItemCommentResponse")]
        System.Threading.Tasks.Task UpdateItemCommentAsync(string path, int version, string comment);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdateItemLiveVersion", ReplyAction="http://talmevio.com/IRepositoryServer/UpdateItemLiveVersionResponse")]
        void UpdateItemLiveVersion(string path, int liveversion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdateItemLiveVersion", ReplyAction="http://talmevio.com/IRepositoryServer/UpdateItemLiveVersionResponse")]
        System.Threading.Tasks.Task UpdateItemLiveVersionAsync(string path, int liveversion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdateItemVersionLocked", ReplyAction="http://talmevio.com/IRepositoryServer/UpdateItemVersionLockedResponse")]
        void UpdateItemVersionLocked(string path, bool isLocked);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdateItemVersionLocked", ReplyAction="http://talmevio.com/IRepositoryServer/UpdateItemVersionLockedResponse")]
        System.Threading.Tasks.Task UpdateItemVersionLockedAsync(string path, bool isLocked);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetWorkbookComments", ReplyAction="http://talmevio.com/IRepositoryServer/GetWorkbookCommentsResponse")]
        System.Collections.Generic.List<WorkbookComment> GetWorkbookComments(string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetWorkbookComments", ReplyAction="http://talmevio.com/IRepositoryServer/GetWorkbookCommentsResponse")]
        System.Threading.Tasks.Task<System.Collections.Generic.List<WorkbookComment>> GetWorkbookCommentsAsync(string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/AddWorkbookComment", ReplyAction="http://talmevio.com/IRepositoryServer/AddWorkbookCommentResponse")]
        void AddWorkbookComment(string path, string sheetName, System.Collections.Generic.List<System.Tuple<string, object>> Parameters, string text);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/AddWorkbookComment", ReplyAction="http://talmevio.com/IRepositoryServer/AddWorkbookCommentResponse")]
        System.Threading.Tasks.Task AddWorkbookCommentAsync(string path, string sheetName, System.Collections.Generic.List<System.Tuple<string, object>> Parameters, string text);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetWorkbookComment", ReplyAction="http://talmevio.com/IRepositoryServer/GetWorkbookCommentResponse")]
        WorkbookComment GetWorkbookComment(int commentID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetWorkbookComment", ReplyAction="http://talmevio.com/IRepositoryServer/GetWorkbookCommentResponse")]
        System.Threading.Tasks.Task<WorkbookComment> GetWorkbookCommentAsync(int commentID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/WorkbookCommentsRead", ReplyAction="http://talmevio.com/IRepositoryServer/WorkbookCommentsReadResponse")]
        void WorkbookCommentsRead(System.Collections.Generic.List<WorkbookComment> comments);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/WorkbookCommentsRead", ReplyAction="http://talmevio.com/IRepositoryServer/WorkbookCommentsReadResponse")]
        System.Threading.Tasks.Task WorkbookCommentsReadAsync(System.Collections.Generic.List<WorkbookComment> comments);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/CanScheduleFromExcel", ReplyAction="http://talmevio.com/IRepositoryServer/CanScheduleFromExcelResponse")]
        bool CanScheduleFromExcel();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/CanScheduleFromExcel", ReplyAction="http://talmevio.com/IRepositoryServer/CanScheduleFromExcelResponse")]
        System.Threading.Tasks.Task<bool> CanScheduleFromExcelAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/CanAdminScheduleFromExcel", ReplyAction="http://talmevio.com/IRepositoryServer/CanAdminScheduleFromExcelResponse")]
        bool CanAdminScheduleFromExcel();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/CanAdminScheduleFromExcel", ReplyAction="http://talmevio.com/IRepositoryServer/CanAdminScheduleFromExcelResponse")]
        System.Threading.Tasks.Task<bool> CanAdminScheduleFromExcelAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetSchedules", ReplyAction="http://talmevio.com/IRepositoryServer/GetSchedulesResponse")]
        string GetSchedules(int nParentFolder);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetSchedules", ReplyAction="http://talmevio.com/IRepositoryServer/GetSchedulesResponse")]
        System.Threading.Tasks.Task<string> GetSchedulesAsync(int nParentFolder);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdateReportSchedule", ReplyAction="http://talmevio.com/IRepositoryServer/UpdateReportScheduleResponse")]
        bool UpdateReportSchedule(string scheduleXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdateReportSchedule", ReplyAction="http://talmevio.com/IRepositoryServer/UpdateReportScheduleResponse")]
        System.Threading.Tasks.Task<bool> UpdateReportScheduleAsync(string scheduleXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetDistributionLists", ReplyAction="http://talmevio.com/IRepositoryServer/GetDistributionListsResponse")]
        string GetDistributionLists();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetDistributionLists", ReplyAction="http://talmevio.com/IRepositoryServer/GetDistributionListsResponse")]
        System.Threading.Tasks.Task<string> GetDistributionListsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetDistributionGroups", ReplyAction="http://talmevio.com/IRepositoryServer/GetDistributionGroupsResponse")]
        string GetDistributionGroups();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetDistributionGroups", ReplyAction="http://talmevio.com/IRepositoryServer/GetDistributionGroupsResponse")]
        System.Threading.Tasks.Task<string> GetDistributionGroupsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetSmtpServers", ReplyAction="http://talmevio.com/IRepositoryServer/GetSmtpServersResponse")]
        string GetSmtpServers();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetSmtpServers", ReplyAction="http://talmevio.com/IRepositoryServer/GetSmtpServersResponse")]
        System.Threading.Tasks.Task<string> GetSmtpServersAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetScheduleFolders", ReplyAction="http://talmevio.com/IRepositoryServer/GetScheduleFoldersResponse")]
        Folder GetScheduleFolders(string folder);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetScheduleFolders", ReplyAction="http://talmevio.com/IRepositoryServer/GetScheduleFoldersResponse")]
        System.Threading.Tasks.Task<Folder> GetScheduleFoldersAsync(string folder);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetScheduleRunHistory", ReplyAction="http://talmevio.com/IRepositoryServer/GetScheduleRunHistoryResponse")]
        System.Data.DataTable GetScheduleRunHistory(System.Guid uniqueid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetScheduleRunHistory", ReplyAction="http://talmevio.com/IRepositoryServer/GetScheduleRunHistoryResponse")]
        System.Threading.Tasks.Task<System.Data.DataTable> GetScheduleRunHistoryAsync(System.Guid uniqueid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetScheduleRunMessages", ReplyAction="http://talmevio.com/IRepositoryServer/GetScheduleRunMessagesResponse")]
        System.Data.DataTable GetScheduleRunMessages(System.Guid uniqueid, int nRunID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetScheduleRunMessages", ReplyAction="http://talmevio.com/IRepositoryServer/GetScheduleRunMessagesResponse")]
        System.Threading.Tasks.Task<System.Data.DataTable> GetScheduleRunMessagesAsync(System.Guid uniqueid, int nRunID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/DeleteDistributionList", ReplyAction="http://talmevio.com/IRepositoryServer/DeleteDistributionListResponse")]
        bool DeleteDistributionList(System.Guid id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/DeleteDistributionList", ReplyAction="http://talmevio.com/IRepositoryServer/DeleteDistributionListResponse")]
        System.Threading.Tasks.Task<bool> DeleteDistributionListAsync(System.Guid id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdateDistributionList", ReplyAction="http://talmevio.com/IRepositoryServer/UpdateDistributionListResponse")]
        bool UpdateDistributionList(string xml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdateDistributionList", ReplyAction="http://talmevio.com/IRepositoryServer/UpdateDistributionListResponse")]
        System.Threading.Tasks.Task<bool> UpdateDistributionListAsync(string xml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/AddDistributionList", ReplyAction="http://talmevio.com/IRepositoryServer/AddDistributionListResponse")]
        bool AddDistributionList(string xml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/AddDistributionList", ReplyAction="http://talmevio.com/IRepositoryServer/AddDistributionListResponse")]
        System.Threading.Tasks.Task<bool> AddDistributionListAsync(string xml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/DeleteDistributionGroup", ReplyAction="http://talmevio.com/IRepositoryServer/DeleteDistributionGroupResponse")]
        bool DeleteDistributionGroup(System.Guid id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/DeleteDistributionGroup", ReplyAction="http://talmevio.com/IRepositoryServer/DeleteDistributionGroupResponse")]
        System.Threading.Tasks.Task<bool> DeleteDistributionGroupAsync(System.Guid id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdateDistributionGroup", ReplyAction="http://talmevio.com/IRepositoryServer/UpdateDistributionGroupResponse")]
        bool UpdateDistributionGroup(string xml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdateDistributionGroup", ReplyAction="http://talmevio.com/IRepositoryServer/UpdateDistributionGroupResponse")]
        System.Threading.Tasks.Task<bool> UpdateDistributionGroupAsync(string xml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/AddDistributionGroup", ReplyAction="http://talmevio.com/IRepositoryServer/AddDistributionGroupResponse")]
        bool AddDistributionGroup(string xml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/AddDistributionGroup", ReplyAction="http://talmevio.com/IRepositoryServer/AddDistributionGroupResponse")]
        System.Threading.Tasks.Task<bool> AddDistributionGroupAsync(string xml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/SetFolderPermission", ReplyAction="http://talmevio.com/IRepositoryServer/SetFolderPermissionResponse")]
        void SetFolderPermission(string folderid, string sid, string permission);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/SetFolderPermission", ReplyAction="http://talmevio.com/IRepositoryServer/SetFolderPermissionResponse")]
        System.Threading.Tasks.Task SetFolderPermissionAsync(string folderid, string sid, string permission);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/ExpandMembers", ReplyAction="http://talmevio.com/IRepositoryServer/ExpandMembersResponse")]
        string ExpandMembers(string memberXml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/ExpandMembers", ReplyAction="http://talmevio.com/IRepositoryServer/ExpandMembersResponse")]
        System.Threading.Tasks.Task<string> ExpandMembersAsync(string memberXml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/ExpandMembersForSchedule", ReplyAction="http://talmevio.com/IRepositoryServer/ExpandMembersForScheduleResponse")]
        string ExpandMembersForSchedule(string memberXml, System.Guid scheduleGuid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/ExpandMembersForSchedule", ReplyAction="http://talmevio.com/IRepositoryServer/ExpandMembersForScheduleResponse")]
        System.Threading.Tasks.Task<string> ExpandMembersForScheduleAsync(string memberXml, System.Guid scheduleGuid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetRepositoryUserFields", ReplyAction="http://talmevio.com/IRepositoryServer/GetRepositoryUserFieldsResponse")]
        System.Collections.Generic.List<string> GetRepositoryUserFields();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetRepositoryUserFields", ReplyAction="http://talmevio.com/IRepositoryServer/GetRepositoryUserFieldsResponse")]
        System.Threading.Tasks.Task<System.Collections.Generic.List<string>> GetRepositoryUserFieldsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetReportSheetNames", ReplyAction="http://talmevio.com/IRepositoryServer/GetReportSheetNamesResponse")]
        System.Collections.Generic.List<string> GetReportSheetNames(string Path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetReportSheetNames", ReplyAction="http://talmevio.com/IRepositoryServer/GetReportSheetNamesResponse")]
        System.Threading.Tasks.Task<System.Collections.Generic.List<string>> GetReportSheetNamesAsync(string Path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/DeleteReportSchedule", ReplyAction="http://talmevio.com/IRepositoryServer/DeleteReportScheduleResponse")]
        bool DeleteReportSchedule(string scheduleXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/DeleteReportSchedule", ReplyAction="http://talmevio.com/IRepositoryServer/DeleteReportScheduleResponse")]
        System.Threading.Tasks.Task<bool> DeleteReportScheduleAsync(string scheduleXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetReportSchedules", ReplyAction="http://talmevio.com/IRepositoryServer/GetReportSchedulesResponse")]
        string GetReportSchedules(string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetReportSchedules", ReplyAction="http://talmevio.com/IRepositoryServer/GetReportSchedulesResponse")]
        System.Threading.Tasks.Task<string> GetReportSchedulesAsync(string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/MoveReport", ReplyAction="http://talmevio.com/IRepositoryServer/MoveReportResponse")]
        void MoveReport(string reportPath, string destPath);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/MoveReport", ReplyAction="http://talmevio.com/IRepositoryServer/MoveReportResponse")]
        System.Threading.Tasks.Task MoveReportAsync(string reportPath, string destPath);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/CopyReport", ReplyAction="http://talmevio.com/IRepositoryServer/CopyReportResponse")]
        void CopyReport(string reportPath, string destPath);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/CopyReport", ReplyAction="http://talmevio.com/IRepositoryServer/CopyReportResponse")]
        System.Threading.Tasks.Task CopyReportAsync(string reportPath, string destPath);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetPreviewImage", ReplyAction="http://talmevio.com/IRepositoryServer/GetPreviewImageResponse")]
        System.Tuple<bool, byte[]> GetPreviewImage(string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetPreviewImage", ReplyAction="http://talmevio.com/IRepositoryServer/GetPreviewImageResponse")]
        System.Threading.Tasks.Task<System.Tuple<bool, byte[]>> GetPreviewImageAsync(string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdatePreviewImage", ReplyAction="http://talmevio.com/IRepositoryServer/UpdatePreviewImageResponse")]
        void UpdatePreviewImage(string path, byte[] image);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/UpdatePreviewImage", ReplyAction="http://talmevio.com/IRepositoryServer/UpdatePreviewImageResponse")]
        System.Threading.Tasks.Task UpdatePreviewImageAsync(string path, byte[] image);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/CanImportExportRepository", ReplyAction="http://talmevio.com/IRepositoryServer/CanImportExportRepositoryResponse")]
        bool CanImportExportRepository();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/CanImportExportRepository", ReplyAction="http://talmevio.com/IRepositoryServer/CanImportExportRepositoryResponse")]
        System.Threading.Tasks.Task<bool> CanImportExportRepositoryAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/ExportWorkbook", ReplyAction="http://talmevio.com/IRepositoryServer/ExportWorkbookResponse")]
        System.Collections.Generic.Dictionary<string, byte[]> ExportWorkbook(string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/ExportWorkbook", ReplyAction="http://talmevio.com/IRepositoryServer/ExportWorkbookResponse")]
        System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, byte[]>> ExportWorkbookAsync(string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/ImportReportFiles", ReplyAction="http://talmevio.com/IRepositoryServer/ImportReportFilesResponse")]
        bool ImportReportFiles(string path, string reportName, System.Collections.Generic.Dictionary<string, byte[]> files);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/ImportReportFiles", ReplyAction="http://talmevio.com/IRepositoryServer/ImportReportFilesResponse")]
        System.Threading.Tasks.Task<bool> ImportReportFilesAsync(string path, string reportName, System.Collections.Generic.Dictionary<string, byte[]> files);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/ImportReportLink", ReplyAction="http://talmevio.com/IRepositoryServer/ImportReportLinkResponse")]
        bool ImportReportLink(string path, string reportName, byte[] file);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/ImportReportLink", ReplyAction="http://talmevio.com/IRepositoryServer/ImportReportLinkResponse")]
        System.Threading.Tasks.Task<bool> ImportReportLinkAsync(string path, string reportName, byte[] file);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetHomeItems", ReplyAction="http://talmevio.com/IRepositoryServer/GetHomeItemsResponse")]
        GetHomeItemsResponse GetHomeItems(GetHomeItemsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRepositoryServer/GetHomeItems", ReplyAction="http://talmevio.com/IRepositoryServer/GetHomeItemsResponse")]
        System.Threading.Tasks.Task<GetHomeItemsResponse> GetHomeItemsAsync(GetHomeItemsRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetCubeComments", ReplyAction = "http://talmevio.com/IRepositoryServer/GetCubeCommentsResponse")]
        string GetCubeComments(string connectionKey, string gridMemberXml, bool includeDescs, bool mergeComments);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetCubeComments", ReplyAction = "http://talmevio.com/IRepositoryServer/GetCubeCommentsResponse")]
        System.Threading.Tasks.Task<string> GetCubeCommentsAsync(string connectionKey, string gridMemberXml, bool includeDescs, bool mergeComments);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/AddCubeComment", ReplyAction = "http://talmevio.com/IRepositoryServer/AddCubeCommentResponse")]
        void AddCubeComment(string connectionKey, string commentXml, System.Collections.Generic.List<System.Tuple<string, string, int>> parentMembers);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/AddCubeComment", ReplyAction = "http://talmevio.com/IRepositoryServer/AddCubeCommentResponse")]
        System.Threading.Tasks.Task AddCubeCommentAsync(string connectionKey, string commentXml, System.Collections.Generic.List<System.Tuple<string, string, int>> parentMembers);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/UpdateCubeComment", ReplyAction = "http://talmevio.com/IRepositoryServer/UpdateCubeCommentResponse")]
        void UpdateCubeComment(string commentXml);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/UpdateCubeComment", ReplyAction = "http://talmevio.com/IRepositoryServer/UpdateCubeCommentResponse")]
        System.Threading.Tasks.Task UpdateCubeCommentAsync(string commentXml);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetUserImage", ReplyAction = "http://talmevio.com/IRepositoryServer/GetUserImageResponse")]
        byte[] GetUserImage(int nUserID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetUserImage", ReplyAction = "http://talmevio.com/IRepositoryServer/GetUserImageResponse")]
        System.Threading.Tasks.Task<byte[]> GetUserImageAsync(int nUserID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/SearchCubeComments", ReplyAction = "http://talmevio.com/IRepositoryServer/SearchCubeCommentsResponse")]
        string SearchCubeComments(string additionalKey, System.Collections.Generic.List<System.Tuple<string, string, string>> searchTerms, System.DateTime dtCreatedFrom, System.DateTime dtCreatedTo, System.DateTime dtUpdatedFrom, System.DateTime dtUpdatedTo);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/SearchCubeComments", ReplyAction = "http://talmevio.com/IRepositoryServer/SearchCubeCommentsResponse")]
        System.Threading.Tasks.Task<string> SearchCubeCommentsAsync(string additionalKey, System.Collections.Generic.List<System.Tuple<string, string, string>> searchTerms, System.DateTime dtCreatedFrom, System.DateTime dtCreatedTo, System.DateTime dtUpdatedFrom, System.DateTime dtUpdatedTo);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/DeleteCubeComment", ReplyAction = "http://talmevio.com/IRepositoryServer/DeleteCubeCommentResponse")]
        void DeleteCubeComment(int nCommentID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/DeleteCubeComment", ReplyAction = "http://talmevio.com/IRepositoryServer/DeleteCubeCommentResponse")]
        System.Threading.Tasks.Task DeleteCubeCommentAsync(int nCommentID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/AddBookmark", ReplyAction = "http://talmevio.com/IRepositoryServer/AddBookmarkResponse")]
        void AddBookmark(string path);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/AddBookmark", ReplyAction = "http://talmevio.com/IRepositoryServer/AddBookmarkResponse")]
        System.Threading.Tasks.Task AddBookmarkAsync(string path);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/DeleteBookmark", ReplyAction = "http://talmevio.com/IRepositoryServer/DeleteBookmarkResponse")]
        void DeleteBookmark(string path);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/DeleteBookmark", ReplyAction = "http://talmevio.com/IRepositoryServer/DeleteBookmarkResponse")]
        System.Threading.Tasks.Task DeleteBookmarkAsync(string path);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetCubeCommentPermission", ReplyAction = "http://talmevio.com/IRepositoryServer/GetCubeCommentPermissionResponse")]
        string GetCubeCommentPermission();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetCubeCommentPermission", ReplyAction = "http://talmevio.com/IRepositoryServer/GetCubeCommentPermissionResponse")]
        System.Threading.Tasks.Task<string> GetCubeCommentPermissionAsync();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetUserStartupReport", ReplyAction = "http://talmevio.com/IRepositoryServer/GetUserStartupReportResponse")]
        string GetUserStartupReport();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetUserStartupReport", ReplyAction = "http://talmevio.com/IRepositoryServer/GetUserStartupReportResponse")]
        System.Threading.Tasks.Task<string> GetUserStartupReportAsync();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetCubeCommentsByKey", ReplyAction = "http://talmevio.com/IRepositoryServer/GetCubeCommentsByKeyResponse")]
        string GetCubeCommentsByKey(System.Collections.Generic.List<string> commentKeys, bool mergeComments, bool exactMatch);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetCubeCommentsByKey", ReplyAction = "http://talmevio.com/IRepositoryServer/GetCubeCommentsByKeyResponse")]
        System.Threading.Tasks.Task<string> GetCubeCommentsByKeyAsync(System.Collections.Generic.List<string> commentKeys, bool mergeComments, bool exactMatch);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetCubeCommentsWithDescByKey", ReplyAction = "http://talmevio.com/IRepositoryServer/GetCubeCommentsWithDescByKeyResponse")]
        string GetCubeCommentsWithDescByKey(System.Collections.Generic.List<string> commentKeys, bool mergeComments, bool exactMatch, System.Collections.Generic.List<string> defaultMembers);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetCubeCommentsWithDescByKey", ReplyAction = "http://talmevio.com/IRepositoryServer/GetCubeCommentsWithDescByKeyResponse")]
        System.Threading.Tasks.Task<string> GetCubeCommentsWithDescByKeyAsync(System.Collections.Generic.List<string> commentKeys, bool mergeComments, bool exactMatch, System.Collections.Generic.List<string> defaultMembers);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetCubeCommentHistory", ReplyAction = "http://talmevio.com/IRepositoryServer/GetCubeCommentHistoryResponse")]
        string GetCubeCommentHistory(int nCommentID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetCubeCommentHistory", ReplyAction = "http://talmevio.com/IRepositoryServer/GetCubeCommentHistoryResponse")]
        System.Threading.Tasks.Task<string> GetCubeCommentHistoryAsync(int nCommentID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetCubeCommentAttachment", ReplyAction = "http://talmevio.com/IRepositoryServer/GetCubeCommentAttachmentResponse")]
        byte[] GetCubeCommentAttachment(int commentID, int attachmentID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetCubeCommentAttachment", ReplyAction = "http://talmevio.com/IRepositoryServer/GetCubeCommentAttachmentResponse")]
        System.Threading.Tasks.Task<byte[]> GetCubeCommentAttachmentAsync(int commentID, int attachmentID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/AddCubeCommentAttachment", ReplyAction = "http://talmevio.com/IRepositoryServer/AddCubeCommentAttachmentResponse")]
        void AddCubeCommentAttachment(string name, int commentID, byte[] data);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/AddCubeCommentAttachment", ReplyAction = "http://talmevio.com/IRepositoryServer/AddCubeCommentAttachmentResponse")]
        System.Threading.Tasks.Task AddCubeCommentAttachmentAsync(string name, int commentID, byte[] data);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/DeleteCubeCommentAttachment", ReplyAction = "http://talmevio.com/IRepositoryServer/DeleteCubeCommentAttachmentResponse")]
        void DeleteCubeCommentAttachment(int commentID, int attachmentID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/DeleteCubeCommentAttachment", ReplyAction = "http://talmevio.com/IRepositoryServer/DeleteCubeCommentAttachmentResponse")]
        System.Threading.Tasks.Task DeleteCubeCommentAttachmentAsync(int commentID, int attachmentID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetPublishedPowerpointTemplates", ReplyAction = "http://talmevio.com/IRepositoryServer/GetPublishedPowerpointTemplatesResponse")]
        Folder GetPublishedPowerpointTemplates();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetPublishedPowerpointTemplates", ReplyAction = "http://talmevio.com/IRepositoryServer/GetPublishedPowerpointTemplatesResponse")]
        System.Threading.Tasks.Task<Folder> GetPublishedPowerpointTemplatesAsync();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetAuthPackage", ReplyAction = "http://talmevio.com/IRepositoryServer/GetAuthPackageResponse")]
        string GetAuthPackage(string id);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetAuthPackage", ReplyAction = "http://talmevio.com/IRepositoryServer/GetAuthPackageResponse")]
        System.Threading.Tasks.Task<string> GetAuthPackageAsync(string id);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetWidgets", ReplyAction = "http://talmevio.com/IRepositoryServer/GetWidgetsResponse")]
        string GetWidgets();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetWidgets", ReplyAction = "http://talmevio.com/IRepositoryServer/GetWidgetsResponse")]
        System.Threading.Tasks.Task<string> GetWidgetsAsync();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetWidget", ReplyAction = "http://talmevio.com/IRepositoryServer/GetWidgetResponse")]
        string GetWidget(System.Guid typeGuid);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetWidget", ReplyAction = "http://talmevio.com/IRepositoryServer/GetWidgetResponse")]
        System.Threading.Tasks.Task<string> GetWidgetAsync(System.Guid typeGuid);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetPublicationOptions", ReplyAction = "http://talmevio.com/IRepositoryServer/GetPublicationOptionsResponse")]
        string GetPublicationOptions(string path);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetPublicationOptions", ReplyAction = "http://talmevio.com/IRepositoryServer/GetPublicationOptionsResponse")]
        System.Threading.Tasks.Task<string> GetPublicationOptionsAsync(string path);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/ExpandRoleMembers", ReplyAction = "http://talmevio.com/IRepositoryServer/ExpandRoleMembersResponse")]
        System.Collections.Generic.List<System.Tuple<string, string, string>> ExpandRoleMembers(System.Guid listGuid, System.Guid scheduleGuid);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/ExpandRoleMembers", ReplyAction = "http://talmevio.com/IRepositoryServer/ExpandRoleMembersResponse")]
        System.Threading.Tasks.Task<System.Collections.Generic.List<System.Tuple<string, string, string>>> ExpandRoleMembersAsync(System.Guid listGuid, System.Guid scheduleGuid);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetAlertSubscriptions", ReplyAction = "http://talmevio.com/IRepositoryServer/GetAlertSubscriptionsResponse")]
        string GetAlertSubscriptions();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetAlertSubscriptions", ReplyAction = "http://talmevio.com/IRepositoryServer/GetAlertSubscriptionsResponse")]
        System.Threading.Tasks.Task<string> GetAlertSubscriptionsAsync();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/UpdateAlertSubscriptions", ReplyAction = "http://talmevio.com/IRepositoryServer/UpdateAlertSubscriptionsResponse")]
        void UpdateAlertSubscriptions(string xml);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/UpdateAlertSubscriptions", ReplyAction = "http://talmevio.com/IRepositoryServer/UpdateAlertSubscriptionsResponse")]
        System.Threading.Tasks.Task UpdateAlertSubscriptionsAsync(string xml);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetCommentAlertResults", ReplyAction = "http://talmevio.com/IRepositoryServer/GetCommentAlertResultsResponse")]
        string GetCommentAlertResults(int nLastMaxCommentID, int nCurMaxCommentID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetCommentAlertResults", ReplyAction = "http://talmevio.com/IRepositoryServer/GetCommentAlertResultsResponse")]
        System.Threading.Tasks.Task<string> GetCommentAlertResultsAsync(int nLastMaxCommentID, int nCurMaxCommentID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetRepositoryAlertResults", ReplyAction = "http://talmevio.com/IRepositoryServer/GetRepositoryAlertResultsResponse")]
        string GetRepositoryAlertResults(int nLastMaxChangeID, int nCurMaxChangeID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetRepositoryAlertResults", ReplyAction = "http://talmevio.com/IRepositoryServer/GetRepositoryAlertResultsResponse")]
        System.Threading.Tasks.Task<string> GetRepositoryAlertResultsAsync(int nLastMaxChangeID, int nCurMaxChangeID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetSchedule", ReplyAction = "http://talmevio.com/IRepositoryServer/GetScheduleResponse")]
        string GetSchedule(System.Guid id);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetSchedule", ReplyAction = "http://talmevio.com/IRepositoryServer/GetScheduleResponse")]
        System.Threading.Tasks.Task<string> GetScheduleAsync(System.Guid id);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/DeleteSchedule", ReplyAction = "http://talmevio.com/IRepositoryServer/DeleteScheduleResponse")]
        bool DeleteSchedule(string path);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/DeleteSchedule", ReplyAction = "http://talmevio.com/IRepositoryServer/DeleteScheduleResponse")]
        System.Threading.Tasks.Task<bool> DeleteScheduleAsync(string path);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetAvailableCommentTags", ReplyAction = "http://talmevio.com/IRepositoryServer/GetAvailableCommentTagsResponse")]
        System.Collections.Generic.Dictionary<string, string> GetAvailableCommentTags();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetAvailableCommentTags", ReplyAction = "http://talmevio.com/IRepositoryServer/GetAvailableCommentTagsResponse")]
        System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, string>> GetAvailableCommentTagsAsync();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/CanSubscribeToAlerts", ReplyAction = "http://talmevio.com/IRepositoryServer/CanSubscribeToAlertsResponse")]
        bool CanSubscribeToAlerts();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/CanSubscribeToAlerts", ReplyAction = "http://talmevio.com/IRepositoryServer/CanSubscribeToAlertsResponse")]
        System.Threading.Tasks.Task<bool> CanSubscribeToAlertsAsync();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetServerMessage", ReplyAction = "http://talmevio.com/IRepositoryServer/GetServerMessageResponse")]
        string GetServerMessage();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetServerMessage", ReplyAction = "http://talmevio.com/IRepositoryServer/GetServerMessageResponse")]
        System.Threading.Tasks.Task<string> GetServerMessageAsync();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetPublishedMessages", ReplyAction = "http://talmevio.com/IRepositoryServer/GetPublishedMessagesResponse")]
        Folder GetPublishedMessages(string folder);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetPublishedMessages", ReplyAction = "http://talmevio.com/IRepositoryServer/GetPublishedMessagesResponse")]
        System.Threading.Tasks.Task<Folder> GetPublishedMessagesAsync(string folder);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/PublishMessage", ReplyAction = "http://talmevio.com/IRepositoryServer/PublishMessageResponse")]
        string PublishMessage(string path, string targetType, string Name, byte[] XmlFile);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/PublishMessage", ReplyAction = "http://talmevio.com/IRepositoryServer/PublishMessageResponse")]
        System.Threading.Tasks.Task<string> PublishMessageAsync(string path, string targetType, string Name, byte[] XmlFile);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetPublishedMessage", ReplyAction = "http://talmevio.com/IRepositoryServer/GetPublishedMessageResponse")]
        byte[] GetPublishedMessage(string path);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetPublishedMessage", ReplyAction = "http://talmevio.com/IRepositoryServer/GetPublishedMessageResponse")]
        System.Threading.Tasks.Task<byte[]> GetPublishedMessageAsync(string path);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetDistributionListsBySchedule", ReplyAction = "http://talmevio.com/IRepositoryServer/GetDistributionListsByScheduleResponse")]
        string GetDistributionListsBySchedule(System.Guid scheduleID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetDistributionListsBySchedule", ReplyAction = "http://talmevio.com/IRepositoryServer/GetDistributionListsByScheduleResponse")]
        System.Threading.Tasks.Task<string> GetDistributionListsByScheduleAsync(System.Guid scheduleID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/MoveFolder", ReplyAction = "http://talmevio.com/IRepositoryServer/MoveFolderResponse")]
        void MoveFolder(string folderPath, string destPath);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/MoveFolder", ReplyAction = "http://talmevio.com/IRepositoryServer/MoveFolderResponse")]
        System.Threading.Tasks.Task MoveFolderAsync(string folderPath, string destPath);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/CopyFolder", ReplyAction = "http://talmevio.com/IRepositoryServer/CopyFolderResponse")]
        void CopyFolder(string folderPath, string destPath);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/CopyFolder", ReplyAction = "http://talmevio.com/IRepositoryServer/CopyFolderResponse")]
        System.Threading.Tasks.Task CopyFolderAsync(string folderPath, string destPath);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/ApproveItem", ReplyAction = "http://talmevio.com/IRepositoryServer/ApproveItemResponse")]
        void ApproveItem(string path);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/ApproveItem", ReplyAction = "http://talmevio.com/IRepositoryServer/ApproveItemResponse")]
        System.Threading.Tasks.Task ApproveItemAsync(string path);

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetLicenseInfo", ReplyAction = "http://talmevio.com/IRepositoryServer/GetLicenseInfoResponse")]
        System.Collections.Generic.Dictionary<string, string> GetLicenseInfo();

        [System.ServiceModel.OperationContractAttribute(Action = "http://talmevio.com/IRepositoryServer/GetLicenseInfo", ReplyAction = "http://talmevio.com/IRepositoryServer/GetLicenseInfoResponse")]
        System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, string>> GetLicenseInfoAsync();
    }
}
