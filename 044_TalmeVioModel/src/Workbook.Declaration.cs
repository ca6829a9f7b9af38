using System;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public abstract partial class Workbook : SerialisableObject, IDisposable, IWorkbook
    {
    }
}
