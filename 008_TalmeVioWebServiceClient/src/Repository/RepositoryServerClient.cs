namespace TalmeVio.WebServiceClient.Repository {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class RepositoryServerClient : System.ServiceModel.ClientBase<TalmeVio.WebServiceClient.Repository.IRepositoryServer>, TalmeVio.WebServiceClient.Repository.IRepositoryServer {
        
        public RepositoryServerClient() {
        }
        
        public RepositoryServerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public RepositoryServerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RepositoryServerClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RepositoryServerClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public Folder GetRepository(System.Collections.Generic.List<string> FileTypes, string UserID, string Directory, bool Recursive) {
            return base.Channel.GetRepository(FileTypes, UserID, Directory, Recursive);
        }
        
        public System.Threading.Tasks.Task<Folder> GetRepositoryAsync(System.Collections.Generic.List<string> FileTypes, string UserID, string Directory, bool Recursive) {
            return base.Channel.GetRepositoryAsync(FileTypes, UserID, Directory, Recursive);
        }
        
        public Folder GetPublishedGrids() {
            return base.Channel.GetPublishedGrids();
        }
        
        public System.Threading.Tasks.Task<Folder> GetPublishedGridsAsync() {
            return base.Channel.GetPublishedGridsAsync();
        }
        
        public Folder GetPublishedConnections() {
            return base.Channel.GetPublishedConnections();
        }
        
        public System.Threading.Tasks.Task<Folder> GetPublishedConnectionsAsync() {
            return base.Channel.GetPublishedConnectionsAsync();
        }
        
        public Folder GetPublishedSqlQueries() {
            return base.Channel.GetPublishedSqlQueries();
        }
        
        public System.Threading.Tasks.Task<Folder> GetPublishedSqlQueriesAsync() {
            return base.Channel.GetPublishedSqlQueriesAsync();
        }
        
        public Folder GetPublishedTemplateWorkbooks(string path) {
            return base.Channel.GetPublishedTemplateWorkbooks(path);
        }
        
        public System.Threading.Tasks.Task<Folder> GetPublishedTemplateWorkbooksAsync(string path) {
            return base.Channel.GetPublishedTemplateWorkbooksAsync(path);
        }
        
        public bool FileExists(string Folder, string Name, string Extension) {
            return base.Channel.FileExists(Folder, Name, Extension);
        }
        
        public System.Threading.Tasks.Task<bool> FileExistsAsync(string Folder, string Name, string Extension) {
            return base.Channel.FileExistsAsync(Folder, Name, Extension);
        }
        
        public void PublishImage(string ImageName, byte[] Image) {
            base.Channel.PublishImage(ImageName, Image);
        }
        
        public System.Threading.Tasks.Task PublishImageAsync(string ImageName, byte[] Image) {
            return base.Channel.PublishImageAsync(ImageName, Image);
        }
        
        public void PublishDatabases(string Folder, string Name, byte[] ZippedDatabases) {
            base.Channel.PublishDatabases(Folder, Name, ZippedDatabases);
        }
        
        public System.Threading.Tasks.Task PublishDatabasesAsync(string Folder, string Name, byte[] ZippedDatabases) {
            return base.Channel.PublishDatabasesAsync(Folder, Name, ZippedDatabases);
        }
        
        public void PublishPatterns(System.Collections.Generic.List<int> patternTypes, System.Collections.Generic.List<string> colours) {
            base.Channel.PublishPatterns(patternTypes, colours);
        }
        
        public System.Threading.Tasks.Task PublishPatternsAsync(System.Collections.Generic.List<int> patternTypes, System.Collections.Generic.List<string> colours) {
            return base.Channel.PublishPatternsAsync(patternTypes, colours);
        }
        
        public string PublishWorkbook(string Folder, string Name, bool IsXlsx, byte[] ExcelFile, byte[] XmlFile, byte[] CssFile) {
            return base.Channel.PublishWorkbook(Folder, Name, IsXlsx, ExcelFile, XmlFile, CssFile);
        }
        
        public System.Threading.Tasks.Task<string> PublishWorkbookAsync(string Folder, string Name, bool IsXlsx, byte[] ExcelFile, byte[] XmlFile, byte[] CssFile) {
            return base.Channel.PublishWorkbookAsync(Folder, Name, IsXlsx, ExcelFile, XmlFile, CssFile);
        }
        
        public void PublishWorkbookBackup(string path, byte[] backupFile) {
            base.Channel.PublishWorkbookBackup(path, backupFile);
        }
        
        public System.Threading.Tasks.Task PublishWorkbookBackupAsync(string path, byte[] backupFile) {
            return base.Channel.PublishWorkbookBackupAsync(path, backupFile);
        }
        
        public string PublishConnection(string Folder, string Name, byte[] XmlFile) {
            return base.Channel.PublishConnection(Folder, Name, XmlFile);
        }
        
        public System.Threading.Tasks.Task<string> PublishConnectionAsync(string Folder, string Name, byte[] XmlFile) {
            return base.Channel.PublishConnectionAsync(Folder, Name, XmlFile);
        }
        
        public string PublishGrid(string Folder, string Name, byte[] XmlFile) {
            return base.Channel.PublishGrid(Folder, Name, XmlFile);
        }
        
        public System.Threading.Tasks.Task<string> PublishGridAsync(string Folder, string Name, byte[] XmlFile) {
            return base.Channel.PublishGridAsync(Folder, Name, XmlFile);
        }
        
        public string PublishSqlQuery(string Folder, string Name, byte[] XmlFile) {
            return base.Channel.PublishSqlQuery(Folder, Name, XmlFile);
        }
        
        public System.Threading.Tasks.Task<string> PublishSqlQueryAsync(string Folder, string Name, byte[] XmlFile) {
            return base.Channel.PublishSqlQueryAsync(Folder, Name, XmlFile);
        }
        
        public string PublishPowerPivotConnection(string Folder, string Name, byte[] XmlFile) {
            return base.Channel.PublishPowerPivotConnection(Folder, Name, XmlFile);
        }
        
        public System.Threading.Tasks.Task<string> PublishPowerPivotConnectionAsync(string Folder, string Name, byte[] XmlFile) {
            return base.Channel.PublishPowerPivotConnectionAsync(Folder, Name, XmlFile);
        }
        
        public string GetAppDir() {
            return base.Channel.GetAppDir();
        }
        
        public System.Threading.Tasks.Task<string> GetAppDirAsync() {
            return base.Channel.GetAppDirAsync();
        }
        
        public string GetVersion() {
            return base.Channel.GetVersion();
        }
        
        public System.Threading.Tasks.Task<string> GetVersionAsync() {
            return base.Channel.GetVersionAsync();
        }
        
        public string GetFileXml(string Path) {
            return base.Channel.GetFileXml(Path);
        }
        
        public System.Threading.Tasks.Task<string> GetFileXmlAsync(string Path) {
            return base.Channel.GetFileXmlAsync(Path);
        }
        
        public string RenameDirectory(string Path, string Name) {
            return base.Channel.RenameDirectory(Path, Name);
        }
        
        public System.Threading.Tasks.Task<string> RenameDirectoryAsync(string Path, string Name) {
            return base.Channel.RenameDirectoryAsync(Path, Name);
        }
        
        public void DeleteDirectory(string Path) {
            base.Channel.DeleteDirectory(Path);
        }
        
        public System.Threading.Tasks.Task DeleteDirectoryAsync(string Path) {
            return base.Channel.DeleteDirectoryAsync(Path);
        }
        
        public string AddSubDirectory(string Path, string Name) {
            return base.Channel.AddSubDirectory(Path, Name);
        }
        
        public System.Threading.Tasks.Task<string> AddSubDirectoryAsync(string Path, string Name) {
            return base.Channel.AddSubDirectoryAsync(Path, Name);
        }
        
        public string RenameFile(int Type, string Path, string Name) {
            return base.Channel.RenameFile(Type, Path, Name);
        }
        
        public System.Threading.Tasks.Task<string> RenameFileAsync(int Type, string Path, string Name) {
            return base.Channel.RenameFileAsync(Type, Path, Name);
        }
        
        public void DeleteFile(int Type, string Path) {
            base.Channel.DeleteFile(Type, Path);
        }
        
        public System.Threading.Tasks.Task DeleteFileAsync(int Type, string Path) {
            return base.Channel.DeleteFileAsync(Type, Path);
        }
        
        public System.Collections.Generic.List<string> GetParameterNames(string Path) {
            return base.Channel.GetParameterNames(Path);
        }
        
        public System.Threading.Tasks.Task<System.Collections.Generic.List<string>> GetParameterNamesAsync(string Path) {
            return base.Channel.GetParameterNamesAsync(Path);
        }
        
        public bool IsAllowedOnWorkbook(string path, string permissionName, bool allowedByDefault) {
            return base.Channel.IsAllowedOnWorkbook(path, permissionName, allowedByDefault);
        }
        
        public System.Threading.Tasks.Task<bool> IsAllowedOnWorkbookAsync(string path, string permissionName, bool allowedByDefault) {
            return base.Channel.IsAllowedOnWorkbookAsync(path, permissionName, allowedByDefault);
        }
        
        public bool IsAllowed(string permissionName) {
            return base.Channel.IsAllowed(permissionName);
        }
        
        public System.Threading.Tasks.Task<bool> IsAllowedAsync(string permissionName) {
            return base.Channel.IsAllowedAsync(permissionName);
        }
        
        public void TidyRepository(int maximumPreviewAge) {
            base.Channel.TidyRepository(maximumPreviewAge);
        }
        
        public System.Threading.Tasks.Task TidyRepositoryAsync(int maximumPreviewAge) {
            return base.Channel.TidyRepositoryAsync(maximumPreviewAge);
        }
        
        public System.Data.DataSet GetRepositoryItemInformation(string path) {
            return base.Channel.GetRepositoryItemInformation(path);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataSet> GetRepositoryItemInformationAsync(string path) {
            return base.Channel.GetRepositoryItemInformationAsync(path);
        }
        
        public System.Data.DataSet GetRepositoryUsersGroups() {
            return base.Channel.GetRepositoryUsersGroups();
        }
        
        public System.Threading.Tasks.Task<System.Data.DataSet> GetRepositoryUsersGroupsAsync() {
            return base.Channel.GetRepositoryUsersGroupsAsync();
        }
        
        public System.Data.DataSet GetRepositoryPermissionTypes() {
            return base.Channel.GetRepositoryPermissionTypes();
        }
        
        public System.Threading.Tasks.Task<System.Data.DataSet> GetRepositoryPermissionTypesAsync() {
            return base.Channel.GetRepositoryPermissionTypesAsync();
        }
        
        public void AddItemPermission(string path, string memberType, int memberID, string accessRight) {
            base.Channel.AddItemPermission(path, memberType, memberID, accessRight);
        }
        
        public System.Threading.Tasks.Task AddItemPermissionAsync(string path, string memberType, int memberID, string accessRight) {
            return base.Channel.AddItemPermissionAsync(path, memberType, memberID, accessRight);
        }
        
        public void RemoveItemPermission(string path, int permissionID) {
            base.Channel.RemoveItemPermission(path, permissionID);
        }
        
        public System.Threading.Tasks.Task RemoveItemPermissionAsync(string path, int permissionID) {
            return base.Channel.RemoveItemPermissionAsync(path, permissionID);
        }
        
        public void UpdateItemPermission(string path, int permissionID, string memberType, int memberID, string accessRight) {
            base.Channel.UpdateItemPermission(path, permissionID, memberType, memberID, accessRight);
        }
        
        public System.Threading.Tasks.Task UpdateItemPermissionAsync(string path, int permissionID, string memberType, int memberID, string accessRight) {
            return base.Channel.UpdateItemPermissionAsync(path, permissionID, memberType, memberID, accessRight);
        }
        
        public System.Data.DataSet GetPermissionDetails(string path, int permissionID) {
            return base.Channel.GetPermissionDetails(path, permissionID);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataSet> GetPermissionDetailsAsync(string path, int permissionID) {
            return base.Channel.GetPermissionDetailsAsync(path, permissionID);
        }
        
        public void UpdateItemPermissionOverideSetting(string path, bool blnOverride) {
            base.Channel.UpdateItemPermissionOverideSetting(path, blnOverride);
        }
        
        public System.Threading.Tasks.Task UpdateItemPermissionOverideSettingAsync(string path, bool blnOverride) {
            return base.Channel.UpdateItemPermissionOverideSettingAsync(path, blnOverride);
        }
        
        public void UpdateItemComment(string path, int version, string comment) {
            base.Channel.UpdateItemComment(path, version, comment);
        }
        
        public System.Threading.Tasks.Task UpdateItemCommentAsync(string path, int version, string comment) {
            return base.Channel.UpdateItemCommentAsync(path, version, comment);
        }
        
        public void UpdateItemLiveVersion(string path, int liveversion) {
            base.Channel.UpdateItemLiveVersion(path, liveversion);
        }
        
        public System.Threading.Tasks.Task UpdateItemLiveVersionAsync(string path, int liveversion) {
            return base.Channel.UpdateItemLiveVersionAsync(path, liveversion);
        }
        
        public void UpdateItemVersionLocked(string path, bool isLocked) {
            base.Channel.UpdateItemVersionLocked(path, isLocked);
        }
        
        public System.Threading.Tasks.Task UpdateItemVersionLockedAsync(string path, bool isLocked) {
            return base.Channel.UpdateItemVersionLockedAsync(path, isLocked);
        }
        
        public System.Collections.Generic.List<WorkbookComment> GetWorkbookComments(string path) {
            return base.Channel.GetWorkbookComments(path);
        }
        
        public System.Threading.Tasks.Task<System.Collections.Generic.List<WorkbookComment>> GetWorkbookCommentsAsync(string path) {
            return base.Channel.GetWorkbookCommentsAsync(path);
        }
        
        public void AddWorkbookComment(string path, string sheetName, System.Collections.Generic.List<System.Tuple<string, object>> Parameters, string text) {
            base.Channel.AddWorkbookComment(path, sheetName, Parameters, text);
        }
        
        public System.Threading.Tasks.Task AddWorkbookCommentAsync(string path, string sheetName, System.Collections.Generic.List<System.Tuple<string, object>> Parameters, string text) {
            return base.Channel.AddWorkbookCommentAsync(path, sheetName, Parameters, text);
        }
        
        public WorkbookComment GetWorkbookComment(int commentID) {
            return base.Channel.GetWorkbookComment(commentID);
        }
        
        public System.Threading.Tasks.Task<WorkbookComment> GetWorkbookCommentAsync(int commentID) {
            return base.Channel.GetWorkbookCommentAsync(commentID);
        }
        
        public void WorkbookCommentsRead(System.Collections.Generic.List<WorkbookComment> comments) {
            base.Channel.WorkbookCommentsRead(comments);
        }
        
        public System.Threading.Tasks.Task WorkbookCommentsReadAsync(System.Collections.Generic.List<WorkbookComment> comments) {
            return base.Channel.WorkbookCommentsReadAsync(comments);
        }
        
        public bool CanScheduleFromExcel() {
            return base.Channel.CanScheduleFromExcel();
        }
        
        public System.Threading.Tasks.Task<bool> CanScheduleFromExcelAsync() {
            return base.Channel.CanScheduleFromExcelAsync();
        }
        
        public bool CanAdminScheduleFromExcel() {
            return base.Channel.CanAdminScheduleFromExcel();
        }
        
        public System.Threading.Tasks.Task<bool> CanAdminScheduleFromExcelAsync() {
            return base.Channel.CanAdminScheduleFromExcelAsync();
        }
        
        public string GetSchedules(int nParentFolder) {
            return base.Channel.GetSchedules(nParentFolder);
        }
        
        public System.Threading.Tasks.Task<string> GetSchedulesAsync(int nParentFolder) {
            return base.Channel.GetSchedulesAsync(nParentFolder);
        }
        
        public bool UpdateReportSchedule(string scheduleXML) {
            return base.Channel.UpdateReportSchedule(scheduleXML);
        }
        
        public System.Threading.Tasks.Task<bool> UpdateReportScheduleAsync(string scheduleXML) {
            return base.Channel.UpdateReportScheduleAsync(scheduleXML);
        }
        
        public string GetDistributionLists() {
            return base.Channel.GetDistributionLists();
        }
        
        public System.Threading.Tasks.Task<string> GetDistributionListsAsync() {
            return base.Channel.GetDistributionListsAsync();
        }
        
        public string GetDistributionGroups() {
            return base.Channel.GetDistributionGroups();
        }
        
        public System.Threading.Tasks.Task<string> GetDistributionGroupsAsync() {
            return base.Channel.GetDistributionGroupsAsync();
        }
        
        public string GetSmtpServers() {
            return base.Channel.GetSmtpServers();
        }
        
        public System.Threading.Tasks.Task<string> GetSmtpServersAsync() {
            return base.Channel.GetSmtpServersAsync();
        }
        
        public Folder GetScheduleFolders(string folder) {
            return base.Channel.GetScheduleFolders(folder);
        }
        
        public System.Threading.Tasks.Task<Folder> GetScheduleFoldersAsync(string folder) {
            return base.Channel.GetScheduleFoldersAsync(folder);
        }
        
        public System.Data.DataTable GetScheduleRunHistory(System.Guid uniqueid) {
            return base.Channel.GetScheduleRunHistory(uniqueid);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetScheduleRunHistoryAsync(System.Guid uniqueid) {
            return base.Channel.GetScheduleRunHistoryAsync(uniqueid);
        }
        
        public System.Data.DataTable GetScheduleRunMessages(System.Guid uniqueid, int nRunID) {
            return base.Channel.GetScheduleRunMessages(uniqueid, nRunID);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetScheduleRunMessagesAsync(System.Guid uniqueid, int nRunID) {
            return base.Channel.GetScheduleRunMessagesAsync(uniqueid, nRunID);
        }
        
        public bool DeleteDistributionList(System.Guid id) {
            return base.Channel.DeleteDistributionList(id);
        }
        
        public System.Threading.Tasks.Task<bool> DeleteDistributionListAsync(System.Guid id) {
            return base.Channel.DeleteDistributionListAsync(id);
        }
        
        public bool UpdateDistributionList(string xml) {
            return base.Channel.UpdateDistributionList(xml);
        }
        
        public System.Threading.Tasks.Task<bool> UpdateDistributionListAsync(string xml) {
            return base.Channel.UpdateDistributionListAsync(xml);
        }
        
        public bool AddDistributionList(string xml) {
            return base.Channel.AddDistributionList(xml);
        }
        
        public System.Threading.Tasks.Task<bool> AddDistributionListAsync(string xml) {
            return base.Channel.AddDistributionListAsync(xml);
        }
        
        public bool DeleteDistributionGroup(System.Guid id) {
            return base.Channel.DeleteDistributionGroup(id);
        }
        
        public System.Threading.Tasks.Task<bool> DeleteDistributionGroupAsync(System.Guid id) {
            return base.Channel.DeleteDistributionGroupAsync(id);
        }
        
        public bool UpdateDistributionGroup(string xml) {
            return base.Channel.UpdateDistributionGroup(xml);
        }
        
        public System.Threading.Tasks.Task<bool> UpdateDistributionGroupAsync(string xml) {
            return base.Channel.UpdateDistributionGroupAsync(xml);
        }
        
        public bool AddDistributionGroup(string xml) {
            return base.Channel.AddDistributionGroup(xml);
        }
        
        public System.Threading.Tasks.Task<bool> AddDistributionGroupAsync(string xml) {
            return base.Channel.AddDistributionGroupAsync(xml);
        }
        
        public void SetFolderPermission(string folderid, string sid, string permission) {
            base.Channel.SetFolderPermission(folderid, sid, permission);
        }
        
        public System.Threading.Tasks.Task SetFolderPermissionAsync(string folderid, string sid, string permission) {
            return base.Channel.SetFolderPermissionAsync(folderid, sid, permission);
        }
        
        public string ExpandMembers(string memberXml) {
            return base.Channel.ExpandMembers(memberXml);
        }
        
        public System.Threading.Tasks.Task<string> ExpandMembersAsync(string memberXml) {
            return base.Channel.ExpandMembersAsync(memberXml);
        }
        
        public string ExpandMembersForSchedule(string memberXml, System.Guid scheduleGuid) {
            return base.Channel.ExpandMembersForSchedule(memberXml, scheduleGuid);
        }
        
        public System.Threading.Tasks.Task<string> ExpandMembersForScheduleAsync(string memberXml, System.Guid scheduleGuid) {
            return base.Channel.ExpandMembersForScheduleAsync(memberXml, scheduleGuid);
        }
        
        public System.Collections.Generic.List<string> GetRepositoryUserFields() {
            return base.Channel.GetRepositoryUserFields();
        }
        
        public System.Threading.Tasks.Task<System.Collections.Generic.List<string>> GetRepositoryUserFieldsAsync() {
            return base.Channel.GetRepositoryUserFieldsAsync();
        }
        
        public System.Collections.Generic.List<string> GetReportSheetNames(string Path) {
            return base.Channel.GetReportSheetNames(Path);
        }
        
        public System.Threading.Tasks.Task<System.Collections.Generic.List<string>> GetReportSheetNamesAsync(string Path) {
            return base.Channel.GetReportSheetNamesAsync(Path);
        }
        
        public bool DeleteReportSchedule(string scheduleXML) {
            return base.Channel.DeleteReportSchedule(scheduleXML);
        }
        
        public System.Threading.Tasks.Task<bool> DeleteReportScheduleAsync(string scheduleXML) {
            return base.Channel.DeleteReportScheduleAsync(scheduleXML);
        }
        
        public string GetReportSchedules(string path) {
            return base.Channel.GetReportSchedules(path);
        }
        
        public System.Threading.Tasks.Task<string> GetReportSchedulesAsync(string path) {
            return base.Channel.GetReportSchedulesAsync(path);
        }
        
        public void MoveReport(string reportPath, string destPath) {
            base.Channel.MoveReport(reportPath, destPath);
        }
        
        public System.Threading.Tasks.Task MoveReportAsync(string reportPath, string destPath) {
            return base.Channel.MoveReportAsync(reportPath, destPath);
        }
        
        public void CopyReport(string reportPath, string destPath) {
            base.Channel.CopyReport(reportPath, destPath);
        }
        
        public System.Threading.Tasks.Task CopyReportAsync(string reportPath, string destPath) {
            return base.Channel.CopyReportAsync(reportPath, destPath);
        }
        
        public System.Tuple<bool, byte[]> GetPreviewImage(string path) {
            return base.Channel.GetPreviewImage(path);
        }
        
        public System.Threading.Tasks.Task<System.Tuple<bool, byte[]>> GetPreviewImageAsync(string path) {
            return base.Channel.GetPreviewImageAsync(path);
        }
        
        public void UpdatePreviewImage(string path, byte[] image) {
            base.Channel.UpdatePreviewImage(path, image);
        }
        
        public System.Threading.Tasks.Task UpdatePreviewImageAsync(string path, byte[] image) {
            return base.Channel.UpdatePreviewImageAsync(path, image);
        }
        
        public bool CanImportExportRepository() {
            return base.Channel.CanImportExportRepository();
        }
        
        public System.Threading.Tasks.Task<bool> CanImportExportRepositoryAsync() {
            return base.Channel.CanImportExportRepositoryAsync();
        }
        
        public System.Collections.Generic.Dictionary<string, byte[]> ExportWorkbook(string path) {
            return base.Channel.ExportWorkbook(path);
        }
        
        public System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, byte[]>> ExportWorkbookAsync(string path) {
            return base.Channel.ExportWorkbookAsync(path);
        }
        
        public bool ImportReportFiles(string path, string reportName, System.Collections.Generic.Dictionary<string, byte[]> files) {
            return base.Channel.ImportReportFiles(path, reportName, files);
        }
        
        public System.Threading.Tasks.Task<bool> ImportReportFilesAsync(string path, string reportName, System.Collections.Generic.Dictionary<string, byte[]> files) {
            return base.Channel.ImportReportFilesAsync(path, reportName, files);
        }
        
        public bool ImportReportLink(string path, string reportName, byte[] file) {
            return base.Channel.ImportReportLink(path, reportName, file);
        }
        
        public System.Threading.Tasks.Task<bool> ImportReportLinkAsync(string path, string reportName, byte[] file) {
            return base.Channel.ImportReportLinkAsync(path, reportName, file);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        TalmeVio.WebServiceClient.Repository.GetHomeItemsResponse TalmeVio.WebServiceClient.Repository.IRepositoryServer.GetHomeItems(TalmeVio.WebServiceClient.Repository.GetHomeItemsRequest request) {
            return base.Channel.GetHomeItems(request);
        }
        
        public System.Collections.Generic.List< File> GetHomeItems(string activeView, out string defaultView) {
            TalmeVio.WebServiceClient.Repository.GetHomeItemsRequest inValue = new TalmeVio.WebServiceClient.Repository.GetHomeItemsRequest();
            inValue.activeView = activeView;
            TalmeVio.WebServiceClient.Repository.GetHomeItemsResponse retVal = ((TalmeVio.WebServiceClient.Repository.IRepositoryServer)(this)).GetHomeItems(inValue);
            defaultView = retVal.defaultView;
            return retVal.GetHomeItemsResult;
        }
        
        public System.Threading.Tasks.Task<TalmeVio.WebServiceClient.Repository.GetHomeItemsResponse> GetHomeItemsAsync(TalmeVio.WebServiceClient.Repository.GetHomeItemsRequest request) {
            return base.Channel.GetHomeItemsAsync(request);
        }
        
        public string GetCubeComments(string connectionKey, string gridMemberXml, bool includeDescs, bool mergeComments) {
            return base.Channel.GetCubeComments(connectionKey, gridMemberXml, includeDescs, mergeComments);
        }
        
        public System.Threading.Tasks.Task<string> GetCubeCommentsAsync(string connectionKey, string gridMemberXml, bool includeDescs, bool mergeComments) {
            return base.Channel.GetCubeCommentsAsync(connectionKey, gridMemberXml, includeDescs, mergeComments);
        }
        
        public void AddCubeComment(string connectionKey, string commentXml, System.Collections.Generic.List<System.Tuple<string, string, int>> parentMembers) {
            base.Channel.AddCubeComment(connectionKey, commentXml, parentMembers);
        }
        
        public System.Threading.Tasks.Task AddCubeCommentAsync(string connectionKey, string commentXml, System.Collections.Generic.List<System.Tuple<string, string, int>> parentMembers) {
            return base.Channel.AddCubeCommentAsync(connectionKey, commentXml, parentMembers);
        }
        
        public void UpdateCubeComment(string commentXml) {
            base.Channel.UpdateCubeComment(commentXml);
        }
        
        public System.Threading.Tasks.Task UpdateCubeCommentAsync(string commentXml) {
            return base.Channel.UpdateCubeCommentAsync(commentXml);
        }
        
        public byte[] GetUserImage(int nUserID) {
            return base.Channel.GetUserImage(nUserID);
        }
        
        public System.Threading.Tasks.Task<byte[]> GetUserImageAsync(int nUserID) {
            return base.Channel.GetUserImageAsync(nUserID);
        }
        
        public string SearchCubeComments(string additionalKey, System.Collections.Generic.List<System.Tuple<string, string, string>> searchTerms, System.DateTime dtCreatedFrom, System.DateTime dtCreatedTo, System.DateTime dtUpdatedFrom, System.DateTime dtUpdatedTo) {
            return base.Channel.SearchCubeComments(additionalKey, searchTerms, dtCreatedFrom, dtCreatedTo, dtUpdatedFrom, dtUpdatedTo);
        }
        
        public System.Threading.Tasks.Task<string> SearchCubeCommentsAsync(string additionalKey, System.Collections.Generic.List<System.Tuple<string, string, string>> searchTerms, System.DateTime dtCreatedFrom, System.DateTime dtCreatedTo, System.DateTime dtUpdatedFrom, System.DateTime dtUpdatedTo) {
            return base.Channel.SearchCubeCommentsAsync(additionalKey, searchTerms, dtCreatedFrom, dtCreatedTo, dtUpdatedFrom, dtUpdatedTo);
        }
        
        public void DeleteCubeComment(int nCommentID) {
            base.Channel.DeleteCubeComment(nCommentID);
        }
        
        public System.Threading.Tasks.Task DeleteCubeCommentAsync(int nCommentID) {
            return base.Channel.DeleteCubeCommentAsync(nCommentID);
        }
        
        public void AddBookmark(string path) {
            base.Channel.AddBookmark(path);
        }
        
        public System.Threading.Tasks.Task AddBookmarkAsync(string path) {
            return base.Channel.AddBookmarkAsync(path);
        }
        
        public void DeleteBookmark(string path) {
            base.Channel.DeleteBookmark(path);
        }
        
        public System.Threading.Tasks.Task DeleteBookmarkAsync(string path) {
            return base.Channel.DeleteBookmarkAsync(path);
        }
        
        public string GetCubeCommentPermission() {
            return base.Channel.GetCubeCommentPermission();
        }
        
        public System.Threading.Tasks.Task<string> GetCubeCommentPermissionAsync() {
            return base.Channel.GetCubeCommentPermissionAsync();
        }
        
        public string GetUserStartupReport() {
            return base.Channel.GetUserStartupReport();
        }
        
        public System.Threading.Tasks.Task<string> GetUserStartupReportAsync() {
            return base.Channel.GetUserStartupReportAsync();
        }
        
        public string GetCubeCommentsByKey(System.Collections.Generic.List<string> commentKeys, bool mergeComments, bool exactMatch) {
            return base.Channel.GetCubeCommentsByKey(commentKeys, mergeComments, exactMatch);
        }
        
        public System.Threading.Tasks.Task<string> GetCubeCommentsByKeyAsync(System.Collections.Generic.List<string> commentKeys, bool mergeComments, bool exactMatch) {
            return base.Channel.GetCubeCommentsByKeyAsync(commentKeys, mergeComments, exactMatch);
        }
        
        public string GetCubeCommentsWithDescByKey(System.Collections.Generic.List<string> commentKeys, bool mergeComments, bool exactMatch, System.Collections.Generic.List<string> defaultMembers) {
            return base.Channel.GetCubeCommentsWithDescByKey(commentKeys, mergeComments, exactMatch, defaultMembers);
        }
        
        public System.Threading.Tasks.Task<string> GetCubeCommentsWithDescByKeyAsync(System.Collections.Generic.List<string> commentKeys, bool mergeComments, bool exactMatch, System.Collections.Generic.List<string> defaultMembers) {
            return base.Channel.GetCubeCommentsWithDescByKeyAsync(commentKeys, mergeComments, exactMatch, defaultMembers);
        }
        
        public string GetCubeCommentHistory(int nCommentID) {
            return base.Channel.GetCubeCommentHistory(nCommentID);
        }
        
        public System.Threading.Tasks.Task<string> GetCubeCommentHistoryAsync(int nCommentID) {
            return base.Channel.GetCubeCommentHistoryAsync(nCommentID);
        }
        
        public byte[] GetCubeCommentAttachment(int commentID, int attachmentID) {
            return base.Channel.GetCubeCommentAttachment(commentID, attachmentID);
        }
        
        public System.Threading.Tasks.Task<byte[]> GetCubeCommentAttachmentAsync(int commentID, int attachmentID) {
            return base.Channel.GetCubeCommentAttachmentAsync(commentID, attachmentID);
        }
        
        public void AddCubeCommentAttachment(string name, int commentID, byte[] data) {
            base.Channel.AddCubeCommentAttachment(name, commentID, data);
        }
        
        public System.Threading.Tasks.Task AddCubeCommentAttachmentAsync(string name, int commentID, byte[] data) {
            return base.Channel.AddCubeCommentAttachmentAsync(name, commentID, data);
        }
        
        public void DeleteCubeCommentAttachment(int commentID, int attachmentID) {
            base.Channel.DeleteCubeCommentAttachment(commentID, attachmentID);
        }
        
        public System.Threading.Tasks.Task DeleteCubeCommentAttachmentAsync(int commentID, int attachmentID) {
            return base.Channel.DeleteCubeCommentAttachmentAsync(commentID, attachmentID);
        }
        
        public Folder GetPublishedPowerpointTemplates() {
            return base.Channel.GetPublishedPowerpointTemplates();
        }
        
        public System.Threading.Tasks.Task<Folder> GetPublishedPowerpointTemplatesAsync() {
            return base.Channel.GetPublishedPowerpointTemplatesAsync();
        }
        
        public string GetAuthPackage(string id) {
            return base.Channel.GetAuthPackage(id);
        }
        
        public System.Threading.Tasks.Task<string> GetAuthPackageAsync(string id) {
            return base.Channel.GetAuthPackageAsync(id);
        }
        
        public string GetWidgets() {
            return base.Channel.GetWidgets();
        }
        
        public System.Threading.Tasks.Task<string> GetWidgetsAsync() {
            return base.Channel.GetWidgetsAsync();
        }
        
        public string GetWidget(System.Guid typeGuid) {
            return base.Channel.GetWidget(typeGuid);
        }
        
        public System.Threading.Tasks.Task<string> GetWidgetAsync(System.Guid typeGuid) {
            return base.Channel.GetWidgetAsync(typeGuid);
        }
        
        public string GetPublicationOptions(string path) {
            return base.Channel.GetPublicationOptions(path);
        }
        
        public System.Threading.Tasks.Task<string> GetPublicationOptionsAsync(string path) {
            return base.Channel.GetPublicationOptionsAsync(path);
        }
        
        public System.Collections.Generic.List<System.Tuple<string, string, string>> ExpandRoleMembers(System.Guid listGuid, System.Guid scheduleGuid) {
            return base.Channel.ExpandRoleMembers(listGuid, scheduleGuid);
        }
        
        public System.Threading.Tasks.Task<System.Collections.Generic.List<System.Tuple<string, string, string>>> ExpandRoleMembersAsync(System.Guid listGuid, System.Guid scheduleGuid) {
            return base.Channel.ExpandRoleMembersAsync(listGuid, scheduleGuid);
        }
        
        public string GetAlertSubscriptions() {
            return base.Channel.GetAlertSubscriptions();
        }
        
        public System.Threading.Tasks.Task<string> GetAlertSubscriptionsAsync() {
            return base.Channel.GetAlertSubscriptionsAsync();
        }
        
        public void UpdateAlertSubscriptions(string xml) {
            base.Channel.UpdateAlertSubscriptions(xml);
        }
        
        public System.Threading.Tasks.Task UpdateAlertSubscriptionsAsync(string xml) {
            return base.Channel.UpdateAlertSubscriptionsAsync(xml);
        }
        
        public string GetCommentAlertResults(int nLastMaxCommentID, int nCurMaxCommentID) {
            return base.Channel.GetCommentAlertResults(nLastMaxCommentID, nCurMaxCommentID);
        }
        
        public System.Threading.Tasks.Task<string> GetCommentAlertResultsAsync(int nLastMaxCommentID, int nCurMaxCommentID) {
            return base.Channel.GetCommentAlertResultsAsync(nLastMaxCommentID, nCurMaxCommentID);
        }
        
        public string GetRepositoryAlertResults(int nLastMaxChangeID, int nCurMaxChangeID) {
            return base.Channel.GetRepositoryAlertResults(nLastMaxChangeID, nCurMaxChangeID);
        }
        
        public System.Threading.Tasks.Task<string> GetRepositoryAlertResultsAsync(int nLastMaxChangeID, int nCurMaxChangeID) {
            return base.Channel.GetRepositoryAlertResultsAsync(nLastMaxChangeID, nCurMaxChangeID);
        }
        
        public string GetSchedule(System.Guid id) {
            return base.Channel.GetSchedule(id);
        }
        
        public System.Threading.Tasks.Task<string> GetScheduleAsync(System.Guid id) {
            return base.Channel.GetScheduleAsync(id);
        }
        
        public bool DeleteSchedule(string path) {
            return base.Channel.DeleteSchedule(path);
        }
        
        public System.Threading.Tasks.Task<bool> DeleteScheduleAsync(string path) {
            return base.Channel.DeleteScheduleAsync(path);
        }
        
        public System.Collections.Generic.Dictionary<string, string> GetAvailableCommentTags() {
            return base.Channel.GetAvailableCommentTags();
        }
        
        public System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, string>> GetAvailableCommentTagsAsync() {
            return base.Channel.GetAvailableCommentTagsAsync();
        }
        
        public bool CanSubscribeToAlerts() {
            return base.Channel.CanSubscribeToAlerts();
        }
        
        public System.Threading.Tasks.Task<bool> CanSubscribeToAlertsAsync() {
            return base.Channel.CanSubscribeToAlertsAsync();
        }
        
        public string GetServerMessage() {
            return base.Channel.GetServerMessage();
        }
        
        public System.Threading.Tasks.Task<string> GetServerMessageAsync() {
            return base.Channel.GetServerMessageAsync();
        }
        
        public Folder GetPublishedMessages(string folder) {
            return base.Channel.GetPublishedMessages(folder);
        }
        
        public System.Threading.Tasks.Task<Folder> GetPublishedMessagesAsync(string folder) {
            return base.Channel.GetPublishedMessagesAsync(folder);
        }
        
        public string PublishMessage(string path, string targetType, string Name, byte[] XmlFile) {
            return base.Channel.PublishMessage(path, targetType, Name, XmlFile);
        }
        
        public System.Threading.Tasks.Task<string> PublishMessageAsync(string path, string targetType, string Name, byte[] XmlFile) {
            return base.Channel.PublishMessageAsync(path, targetType, Name, XmlFile);
        }
        
        public byte[] GetPublishedMessage(string path) {
            return base.Channel.GetPublishedMessage(path);
        }
        
        public System.Threading.Tasks.Task<byte[]> GetPublishedMessageAsync(string path) {
            return base.Channel.GetPublishedMessageAsync(path);
        }
        
        public string GetDistributionListsBySchedule(System.Guid scheduleID) {
            return base.Channel.GetDistributionListsBySchedule(scheduleID);
        }
        
        public System.Threading.Tasks.Task<string> GetDistributionListsByScheduleAsync(System.Guid scheduleID) {
            return base.Channel.GetDistributionListsByScheduleAsync(scheduleID);
        }

        public void MoveFolder(string folderPath, string destPath) {
            base.Channel.MoveFolder(folderPath, destPath);
        }

        public System.Threading.Tasks.Task MoveFolderAsync(string folderPath, string destPath) {
            return base.Channel.MoveFolderAsync(folderPath, destPath);
        }

        public void CopyFolder(string folderPath, string destPath) {
            base.Channel.CopyFolder(folderPath, destPath);
        }

        public System.Threading.Tasks.Task CopyFolderAsync(string folderPath, string destPath) {
            return base.Channel.CopyFolderAsync(folderPath, destPath);
        }

        public void ApproveItem(string path) {
            base.Channel.ApproveItem(path);
        }

        public System.Threading.Tasks.Task ApproveItemAsync(string path) {
            return base.Channel.ApproveItemAsync(path);
        }

        public System.Collections.Generic.Dictionary<string, string> GetLicenseInfo() {
            return base.Channel.GetLicenseInfo();
        }
        
        public System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, string>> GetLicenseInfoAsync() {
            return base.Channel.GetLicenseInfoAsync();
        }
    }
}
