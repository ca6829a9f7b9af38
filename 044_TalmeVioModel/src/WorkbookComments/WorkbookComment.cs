/*
 * Holds one workbook comment: its ID, read flag, text, timestamp, the Who name and image, sheet
 * and string-object parameter pairs.
 */
using System;
namespace TalmeVio.Model.WorkbookComments
{
  public class WorkbookComment
  {
    #region Public Properties

    public int ID { get; set; }

    public bool Read { get; set; }

    public string Text { get; set; }

    public DateTime When { get; set; }

    public string Who { get; set; }

    public byte[] WhoImage { get; set; }

    public string Sheet { get; set; }

    public Tuple<string, object>[] Parameters { get; set; }

    #endregion
  }
}
