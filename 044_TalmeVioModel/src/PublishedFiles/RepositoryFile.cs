/*
 * Describes a published repository file. It adds to PublishInfo the preview bytes, file name,
 * revision numbers, access right, related message files and publish details that are read by
 * culture.
 */
using System.Collections.Generic;
using TalmeVio.Model.IO;
using System.Xml;
using System.Globalization;
using System;

namespace TalmeVio.Model.PublishedFiles
{
  public class RepositoryFile : PublishInfo, IFile, IRepositoryItem
  {
    #region Public Constructors

    public RepositoryFile()
      : base()
    {
      PublishDetails = new PublishDetailCollection();
      Messages = new List<RepositoryFile>();
      // Starts with empty details and message lists, so neither is null; AccessRight defaults to
      // X.
      AccessRight = "X";
    }

    #endregion Public Constructors

    #region Public Properties

    /// <summary>
    /// The explicit IFile and IRepositoryItem members return PublishInfo's own Name and
    /// Description, not the per-culture results of GetName and GetDescription.
    /// </summary>
    string IFile.Name
    {
      get { return base.Name; }
    }

    string IFile.Description
    {
      get { return base.Description; }
    }

    public string Path
    {
      get;
      set;
    }

    string IRepositoryItem.Name
    {
      get
      {
        return base.Name;
      }
    }

    public byte[] Preview
    {
      get;
      set;
    }

    public PublishDetailCollection PublishDetails
    {
      get;
      private set;
    }

    #endregion Public Properties

    #region Public Methods

    public string GetName(CultureInfo currentCulture)
    {
      // Passes the culture together with the base Name to PublishDetails, which produces the
      // result.
      return PublishDetails.GetName(currentCulture, base.Name);
    }

    public string GetDescription(CultureInfo currentCulture)
    {
      return PublishDetails.GetDescription(currentCulture, base.Description);
    }

    public override void ReadAdditionalXML(XmlReader reader)
    {
      // A publishdetails element is read into PublishDetails, and every other element goes to
      // PublishInfo's handler.
      if (reader.LocalName == "publishdetails")
      {
        PublishDetails.ReadXml(reader);
      }
      else
      {
        base.ReadAdditionalXML(reader);
      }
    }

    #endregion Public Methods

    #region Helper methods

    public string FileName
    {
      get;
      set;
    }

    public DateTime LastAccessed
    {
      get;
      set;
    }

    public string AccessRight
    {
      get;
      set;
    }

    public int LatestRevision
    {
      get;
      set;
    }

    public int MaxRevision
    {
      get;
      set;
    }

    public List<RepositoryFile> Messages
    {
      get;
      private set;
    }
    #endregion
  }
}
