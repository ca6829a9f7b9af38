using System.Collections.Generic;

namespace TalmeVio.Model.Shapes
{
    /// <summary>
    /// The shapes of one sheet.
    /// </summary>
    public interface IShapeCollection : IEnumerable<IShape>
    {
    }
}
