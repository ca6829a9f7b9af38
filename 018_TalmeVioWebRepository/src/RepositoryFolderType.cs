namespace TalmeVio.Web.Repository
{
    /// <summary>
    /// The type roots of the SQL-structured repository; the value is the FolderTypeID of a folder row.
    /// </summary>
    public enum RepositoryFolderType : byte
    {
        Reports = 1,
        Grids = 2,
        Connections = 3,
        Templates = 4,
        SqlQueries = 5,
        PowerPointTemplates = 6,
        Messages = 7,
        Images = 8,
        Preview = 9,
        UserFolders = 10
    }
}
