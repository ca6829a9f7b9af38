using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml.Serialization;

using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.IO;


namespace TalmeVio.Web.Repository {

  /// <summary>
  /// Represents a file stored in the Repository
  /// </summary>
  [Serializable]
  [System.Diagnostics.DebuggerDisplay("{FileName} - {Path}")]
  public class File : PublishInfo, IComparable<File>, IFile {

    #region Members

    /// <summary>
    /// Stays null after deserialization and after the default constructor; only the RepositoryFile
    /// constructor creates the list, so Messages can return null.
    /// </summary>
    [OptionalField()]
    private List<File> m_Messages;

    private string m_Path;

    /// <summary>
    /// Not serialized, so FileName is empty after binary deserialization and must be set again by
    /// the caller.
    /// </summary>
    [NonSerialized()]
    [XmlIgnore()]
    private string m_FileName;

    [NonSerialized()]
    [XmlIgnore()]
    private DateTime m_LastAccessed;

    /// <summary>
    /// Excluded from both binary and XML serialization; after binary deserialization an empty
    /// collection is created, because constructors do not run on that path.
    /// </summary>
    [NonSerialized()]
    [XmlIgnore()]
    private PublishDetailCollection m_PublishDetails;

    // Added since Folder item.xml no longer stores this child info
    [field: OptionalField()]
    private int m_MaxRevision;

    // Added since Folder item.xml no longer stores this child info
    [field: OptionalField()]
    private int m_LatestRevision;

    // Added since Folder item.xml no longer stores this child info
    [field: OptionalField()]
    private string m_AccessRights;

    /// <summary>
    /// OptionalField lets older serialized data without a preview load; Preview is then null.
    /// </summary>
    [field: OptionalField()]
    private byte[] m_preview;

    #endregion


    #region Constructor

    /// <summary>
    /// Default Constructor
    /// </summary>
    public File() {
      // GetName, GetDescription and the copy constructor use this collection without a null check.
      PublishDetails = new PublishDetailCollection();
    }

    [OnDeserialized()]
    private void OnDeserializedFile(StreamingContext context) {
      if (m_PublishDetails == null) {
        m_PublishDetails = new PublishDetailCollection();
      }
    }

    /// <summary>
    /// Constructors
    /// </summary>
    public File(RepositoryFile repFile) : this() {
      DatePublished = repFile.DatePublished;
      Description = repFile.Description;
      FileName = repFile.FileName;
      LastAccessed = repFile.LastAccessed;
      Name = repFile.Name;
      Path = repFile.Path;
      // Clears before copying so the RepositoryFile's details fully replace whatever was there.
      PublishDetails.Clear();
      PublishDetails.AddRange(repFile.PublishDetails);
      PublishedBy = repFile.PublishedBy;
      AccessRights = repFile.AccessRight;
      LatestRevision = repFile.LatestRevision;
      MaxRevision = repFile.MaxRevision;
      Preview = repFile.Preview;

      // Messages are copied recursively, so each nested message gets its own File and its own
      // message list.
      m_Messages = new List<File>();

      foreach (RepositoryFile message in repFile.Messages) {
        Messages.Add(new File(message));
      }
    }

    #endregion

    #region public Member Properties

    /// <summary>
    /// The List of Messages
    /// </summary>
    public List<File> Messages {
      get { return m_Messages; }
    }

    /// <summary>The path to the file in the Repository structure</summary>
    public string Path {
      get { return m_Path; }
      set { m_Path = value; }
    }

    /// <summary>Gets or sets the filename of the file</summary>
    public string FileName {
      get { return m_FileName; }
      set { m_FileName = value; }
    }

    /// <summary>
    /// Gets or sets the date and time the file was last accessed
    /// </summary>
    public DateTime LastAccessed {
      get { return m_LastAccessed; }
      set { m_LastAccessed = value; }
    }
    #endregion

    #region IComparable<File> Members
    /// <summary>
    /// Multiplying by -1 inverts the order, so sorting puts the most recently accessed file first.
    /// A null other throws.
    /// </summary>
    public int CompareTo(File other) {
      return LastAccessed.CompareTo(other.LastAccessed) * -1;
    }

    #endregion

    #region Properties

    /// <summary>Gets or sets the list of publish details which associate culture information with each file</summary>
    [XmlIgnore()]
    public PublishDetailCollection PublishDetails {
      get { return m_PublishDetails; }
      private set { m_PublishDetails = value; }
    }

    /// <summary>
    /// Gets the Name of the Report for the given culture, falling back to the Name
    /// </summary>
    public String GetName(CultureInfo currentCulture) {
      // If no detail matches the culture, the PublishDetails collection is handed Name to use
      // instead.
      return PublishDetails.GetName(currentCulture, Name);
    }

    /// <summary>
    /// Gets the Description of the Report for the given culture, falling back to the Description
    /// </summary>
    /// <returns>Culture translated Description</returns>
    public String GetDescription(CultureInfo currentCulture) {
      return PublishDetails.GetDescription(currentCulture, Description);
    }
    #endregion

    #region Custom Loading & Saving

    /// <summary>
    /// Only the publishdetails element is handled here; every other element goes to the base
    /// reader.
    /// </summary>
    public override void ReadAdditionalXML(System.Xml.XmlReader reader) {
      if (reader.LocalName == "publishdetails") {
        PublishDetails.ReadXml(reader);
      } else {
        base.ReadAdditionalXML(reader);
      }
    }
    #endregion

    #region Additional XML Properties

    public int MaxRevision {
      get { return m_MaxRevision; }
      set { m_MaxRevision = value; }
    }

    public int LatestRevision {
      get { return m_LatestRevision; }
      set { m_LatestRevision = value; }
    }

    public string AccessRights {
      get { return m_AccessRights; }
      set { m_AccessRights = value; }
    }
    #endregion

    public byte[] Preview {
      get { return m_preview; }
      set { m_preview = value; }
    }

    #region IFile Members

    /// <summary>
    /// Explicit implementations expose the inherited Name and Description through IFile.
    /// </summary>
    string IFile.Name { get { return Name; } }
    string IFile.Description { get { return Description; } }

    #endregion
  }


  public class UrlFile : File {

    public UrlFile() {
    }
    /// <summary>
    /// The cast chooses the File(RepositoryFile) constructor, which copies the common fields and
    /// messages; Url is set afterwards.
    /// </summary>
    public UrlFile(TalmeVio.Model.PublishedFiles.RepositoryUrlFile repofile) :base((RepositoryFile)repofile) {
      Url = repofile.Url;
    }

    /// <summary>Reflects an external web link. The entire contents are stored in the property Url, which points to some external resource.</summary>
    public string Url { get; set; }
  }

  public class ReportingServicesFile : File {

    /// <summary>Report Path for Reporting Services Files</summary>
    public string ReportingServicesPath { get; set; }

    public ReportingServicesFile() {
    }
  }
}
