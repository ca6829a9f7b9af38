/*
 * Two small contracts: a settable nullable effective date, and a read-only XML override string.
 */
using System;

namespace TalmeVio.Data.Lordanor.Queries
{
    public interface IQueryPartWithEffectiveDate
    {
        DateTime? EffectiveDate { get; set; }
    }

    public interface ICustomXmlSerializable
    {
        string XmlOverride { get; }
    }
}
