/*
 * Plain data holder for an imported named set: its calculation type, caption, MDX text and
 * selected members.
 */
using TalmeVio.Data.ReportDefinition;
namespace TalmeVio.Model.Import.Proclarity
{
  public class CustomNamedSet
  {
    #region Public Properties

    public CustomCalculationType Type { get; set; }

    public string Caption { get; set; }

    public string MDX { get; set; }

    public MemberSelectionCollection Members { get; set; }

    #endregion Public Properties
  }
}
