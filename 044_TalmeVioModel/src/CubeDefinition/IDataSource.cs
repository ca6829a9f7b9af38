namespace TalmeVio.Model.CubeDefinition
{
    /// <summary>
    /// Where a cube database reads (or writes back) its data, e.g. a table.
    /// </summary>
    public interface IDataSource : TalmeVio.Xml.Serialization.ISerialisableObject
    {
    }
}
