namespace TalmeVio.Data.ReportDefinition
{
  /// <summary>
  /// This is a core interface for an object that we can uniquely pick out of a cube.
  /// It can be evaluated dynamically (rather than applied in MdxRow). 
  /// A parse object that is NOT an IOlapObject is not applied to MdxRow.
  /// eg an ICalculatedMember is a IOlapObject, but a BasicCalcMember is not.
  /// Note that some IOlapObjects eg CaptionCalcMembers/DimensionCalcMembers are
  /// not handled in MdxRow, as we know that we will populate the caption with
  /// its actual value by post-hoc processing because of the axis settings.
  /// </summary>
  [System.Diagnostics.DebuggerDisplay("UniqueName = {UniqueName}")]
  public abstract class OlapObject : ReportObject, IOlapObject
  {
    private string m_UniqueName;

    public string UniqueName
    {
      get
      {
        return m_UniqueName;
      }
      set
      {
        m_UniqueName = value;
      }
    }

    private string m_Caption;

    public virtual string Caption
    {
      get
      {
        return m_Caption;
      }
      set
      {
        m_Caption = value;
      }
    }
  }
}
