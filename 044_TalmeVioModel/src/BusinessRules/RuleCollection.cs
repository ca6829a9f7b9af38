/*
 * Serialisable collection of rules under the "rules" element that passes refresh and driving-range
 * requests on to each rule's scope.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.BusinessRules
{
  internal class RuleCollection : SerialisableAbstractObjectCollection<IRule>, IRangeDrivenObject, IGuidObject
  {
    internal RuleCollection() : base("rules")
    { }

    protected override IRule New(System.Xml.XmlReader reader)
    {
      return new Rule();
    }

    #region IGuidObject

    public Guid Guid => throw new NotImplementedException();

    #endregion

    #region IRangeDrivenObject

    public bool RefreshOnDrivingCellChange => true;

    public List<Range> GetDrivingRanges()
    {
      List<Range> result = new List<Range>();

      foreach (var rule in this)
      {
        // Each scope is cast to IRangeDrivenObject, and ranges are appended in rule order.
        result.AddRange(((IRangeDrivenObject)rule.Scope).GetDrivingRanges());
      }

      return result;
    }
    #endregion

    internal void Refresh()
    {
      foreach (var rule in this)
      {
        rule.Scope.Refresh();
      }
    }

  }
}
