using System.Collections.Generic;

namespace TalmeVio.Model.Shapes
{
    /// <summary>
    /// The charts embedded on one sheet.
    /// </summary>
    public interface IChartObjectCollection : IEnumerable<IChartObject>
    {
    }
}
