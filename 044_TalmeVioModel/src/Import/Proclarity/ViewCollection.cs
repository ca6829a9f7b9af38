/*
 * Reads a Views element into a list of View objects, keeping only views that carry a ProgID.
 */
using System.Collections.Generic;
using System.Xml;
namespace TalmeVio.Model.Import.Proclarity
{
  public class ViewCollection : List<View>
  {
    #region Public Constructors

    public ViewCollection()
    {
    }

    #endregion Public Constructors

    #region Public Methods

    public void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "Views")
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
        switch (reader.LocalName)
        {
          case "Views":
            reader.Read();
            return;

          case "View":
            View view = new View();
            view.ReadXml(reader);
            if (System.String.IsNullOrEmpty(view.ProgID))
            {
              // View.ReadXml has already moved the reader on, so continue only drops this view,
              // one with a missing or empty ProgID, and reading goes on.
              continue;
            }
            Add(view);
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
