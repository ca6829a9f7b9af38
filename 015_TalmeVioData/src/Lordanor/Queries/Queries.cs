/*
 * Query building blocks: an interface exposing an XML override string, another for parts with an
 * optional effective date, and enums that choose the join type, member relationship, drill
 * direction and member merging mode.
 */
using System;

namespace TalmeVio.Data.Lordanor.Queries
{
    public interface ICustomXmlSerializable
    {
        string XmlOverride { get; }
    }
    public interface IQueryPartWithEffectiveDate
    {
        DateTime? EffectiveDate { get; set; }
    }

    public enum JoinTypes
    {
        Crossjoin,
        Direct
    }

    public enum RelationshipTypes
    {
        Self,
        Children,
        SelfAndChildren,
        Descendants,
        SelfAndDescendants,
        LeafDescendants,
        FirstChild,
        LastChild,
        SameLevel,
        Siblings,
        Parent,
        Ancestors,
        FirstSibling,
        LastSibling,
        Next,
        SelfAndNext,
        Previous,
        SelfAndPrevious
    }

    public enum DrillTypes
    {
        After,
        Before
    }

    public enum MemberMergingModes
    {
        None,
        ByName
    }
}
