using System.Collections.Generic;

namespace TalmeVio
{
    /// <summary>
    /// An object whose inputs are variables (which may be driven by ranges), so that the cells
    /// driving it can be found and updated.
    /// </summary>
    public interface IVariableDrivenObject
    {
        IEnumerable<IVariable> GetDrivingVariables();
    }
}
