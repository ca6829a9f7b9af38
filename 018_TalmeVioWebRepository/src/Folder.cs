using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.IO;

namespace TalmeVio.Web.Repository {
  [Serializable()]
  [System.Diagnostics.DebuggerDisplay("{Name} - {Path}")]
  public class Folder : IFolder {

    #region Members
    private List<Folder> m_SubFolders;
    private List<File> m_Reports;

    private string m_Path;

    private string m_Name;

    // Added since Folder item.xml no longer stores this child info

    [field: OptionalField()]
    private bool m_IsPersonalFolder;

    // Added since Folder item.xml no longer stores this child info
    [field: OptionalField()]
    private string m_AccessRights;

    // Added since Folder item.xml no longer stores this child info
    [field: OptionalField()]
    private string m_BackColour;

    // Added since Folder item.xml no longer stores this child info
    [field: OptionalField()]
    private string m_ForeColour;

    #endregion

    #region Public Member Properties
    public List<Folder> SubFolders {
      get { return m_SubFolders; }
    }
    public List<File> Reports {
      get { return m_Reports; }
    }
    #endregion

    #region Public Properties
    /// <summary>
    /// Gets or sets the Path.  This is actually the Unique Id
    /// </summary>
    public string Path {
      get { return m_Path; }
      set { m_Path = value; }
    }

    /// <summary>
    /// Gets or sets the Name (probably display name and variable length)
    /// </summary>
    public string Name {
      get { return m_Name; }
      set { m_Name = value; }
    }
    #endregion

    #region Constructor
    /// <summary>
    /// The copy constructor and the IFolder views rely on both lists being created here.
    /// </summary>
    public Folder() {
      m_SubFolders = new List<Folder>();
      m_Reports = new List<File>();
    }

    /// <summary>
    /// With prepUrlFiles set, link files become plain File objects and lose their Url; otherwise
    /// they become UrlFile.
    /// </summary>
    public Folder(RepositoryFolder repoFolder, bool prepUrlFiles = false) : this() {

      Name = repoFolder.Name ;
      Path = repoFolder.Path;
      AccessRights = repoFolder.AccessRight;
      IsPersonalFolder = repoFolder.IsPersonalFolder;
      BackColour = repoFolder.BackColour;
      ForeColour = repoFolder.ForeColour;

      foreach (RepositoryFile file in repoFolder.Files) {
        // This test runs before the null check, which is fine because "is" is false for null;
        // nulls are then skipped by the else-if.
        if (file is RepositoryUrlFile) {
          if (prepUrlFiles) {
            File newFile = new File(file);
            Reports.Add(newFile);
          } else {
            Reports.Add(new UrlFile((RepositoryUrlFile)file));
          }
        } else if (file != null) {
          Reports.Add(new File(file));
        }
      }

      // Subfolders are built recursively with the same prepUrlFiles flag, so the whole tree uses
      // one rule for link files.
      repoFolder.SubFolders.ForEach((subFolder) => SubFolders.Add(new Folder(subFolder, prepUrlFiles)));
    }
    #endregion
    #region Properties

    public bool IsPersonalFolder {
      get { return m_IsPersonalFolder; }
      set { m_IsPersonalFolder = value; }
    }

    /// <summary>Gets or sets the access rights of the group to which the user belongs</summary>
    public string AccessRights {
      get { return m_AccessRights; }
      set { m_AccessRights = value; }
    }

    public string BackColour {
      get { return m_BackColour; }
      set { m_BackColour = value; }
    }

    public string ForeColour {
      get { return m_ForeColour; }
      set { m_ForeColour = value; }
    }
    #endregion

    #region IFolderInfo Members

    /// <summary>
    /// Returns the live list typed as IFolder; IEnumerable covariance allows this without copying.
    /// </summary>
    IEnumerable<IFolder> IFolder.SubFolders {
      get { return SubFolders; }
    }

    /// <summary>
    /// Files are exposed through the IFile interface as the Reports list.
    /// </summary>
    IEnumerable<IFile> IFolder.Files {
      get { return Reports; }
    }

    #endregion
  }
}
