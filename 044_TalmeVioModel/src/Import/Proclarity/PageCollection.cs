/*
 * Gathers every Page under an Elements element into one flat list, going down through Folder
 * elements that hold their own Elements lists.
 */
using System.Collections.Generic;
using System.Xml;
namespace TalmeVio.Model.Import.Proclarity
{
  public class PageCollection : List<Page>
  {
    #region Public Constructors

    public PageCollection()
    {
    }

    #endregion Public Constructors

    #region Public Methods

    public void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "Elements")
      {
        throw new System.Exception("Unexpected Node");
      }
      if (reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }
      reader.Read();
      while (true)
      {
        // Unknown nodes are stepped over one at a time with Read rather than skipped, so pages
        // nested inside them are still found.
        switch (reader.LocalName)
        {
          case "Elements":
            reader.Read();
            return;

          case "Page":
            Page page = new Page();
            page.ReadInitialXml(reader);
            Add(page);
            break;

          case "Folder":
            if (reader.IsEmptyElement)
            {
              reader.Read();
              break;
            }
            reader.Read();
            // Recursion reads a folder's own Elements list into this same collection. Afterwards
            // the reader moves forward to the next Folder tag and past it.
            while (reader.LocalName != "Elements" && reader.LocalName != "Folder")
            {
              reader.Read();
            }
            if (reader.LocalName == "Elements")
            {
              ReadXml(reader);
            }
            while (reader.LocalName != "Folder")
            {
              reader.Read();
            }
            reader.Read();
            break;

          default:
            reader.Read();
            break;
        }
      }
    }

    #endregion Public Methods
  }
}
