/*
 * Drill directions; After is 0, so the default is After, not None.
 */
using System.Xml.Serialization;

namespace TalmeVio.Data.Lordanor.Queries
{
    public enum DrillTypes
    {
        After,
        Before,
        None,
        Under,
        Over
    }
}
