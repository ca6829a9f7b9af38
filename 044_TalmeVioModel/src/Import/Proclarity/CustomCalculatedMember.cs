/*
 * Plain data holder for an imported calculated member: its calculation type, caption, format
 * string, solve order, hierarchy and parent member, MDX text and member selection.
 */
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.Import.Proclarity
{
  public class CustomCalculatedMember
  {
      #region Public Properties

    public CustomCalculationType Type { get; set; }

    public string Caption { get; set; }

    public string Format { get; set; }

    public int SolveOrder { get; set; }

    public string Hierarchy { get; set; }

    public string ParentMember { get; set; }

    public string MDX { get; set; }

    public MemberSelectionCollection MemberSet { get; set; }

    #endregion Public Properties

  }
}
