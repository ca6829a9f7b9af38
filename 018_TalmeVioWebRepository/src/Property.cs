/*
 * Holds a name and a string value, set through the two-argument constructor or the properties,
 * with no check for null or empty values.
 */
namespace TalmeVio.Web.Repository {
  public class Property {
    #region Members
    private string m_Name;
    private string m_Value;
    #endregion

    #region Public Properties
    public string Name {
      get { return m_Name; }
      set { m_Name = value; }
    }
    public string Value {
      get { return m_Value; }
      set { m_Value = value; }
    }
    #endregion

    #region Constructor
    public Property(string Name, string Value) {
      m_Name = Name;
      m_Value = Value;
    }

    /// <summary>
    /// Leaves both Name and Value null until they are assigned through the properties.
    /// </summary>
    public Property() {
    }
    #endregion
  }
}
