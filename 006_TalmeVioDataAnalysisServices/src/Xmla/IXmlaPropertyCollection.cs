/*
 * A list of XMLA properties with helpers to add and find one by name, optionally also by
 * namespace; each returns a single property.
 */
using System.Collections.Generic;

namespace TalmeVio.Data.AnalysisServices.Xmla
{
    public interface IXmlaPropertyCollection : IList<IXmlaProperty>
    {
        IXmlaProperty Add(string propertyName, object value);

        IXmlaProperty Add(string propertyName, string propertyNamespace, object value);

        IXmlaProperty Find(string propertyName);

        IXmlaProperty Find(string propertyName, string propertyNamespace);
    }
}
