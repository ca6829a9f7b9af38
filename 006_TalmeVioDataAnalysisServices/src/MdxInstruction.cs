using System;
using System.Collections.Generic;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.AnalysisServices
{
    /// <summary>Base of the instructions that carry MDX (or XMLA) text.</summary>
    [Serializable]
    public abstract class MdxInstructionBase : CustomInstruction
    {
    }

    /// <summary>An MDX statement or XMLA command to run as written.</summary>
    [Serializable]
    public class MdxInstruction : MdxInstructionBase
    {
        public MdxInstruction()
        {
        }

        public MdxInstruction(string mdx)
        {
            Mdx = mdx;
        }

        public string Mdx { get; set; }

        /// <summary>Properties sent with the command, or null for none.</summary>
        public MdxCommandPropertyCollection CommandProperties { get; set; }
    }

    /// <summary>
    /// An MDX select split into its WITH part (without the keyword) and its SELECT part, so that
    /// session calculations can be written in front of the WITH members.
    /// </summary>
    [Serializable]
    public class MdxSelectInstruction : MdxInstructionBase
    {
        public MdxSelectInstruction()
        {
        }

        public MdxSelectInstruction(string select, string with)
        {
            Select = select;
            With = with;
        }

        public string Select { get; set; }

        public string With { get; set; }
    }

    /// <summary>A drillthrough whose RETURN clause is written from a resultset definition.</summary>
    [Serializable]
    public class MdxDrillthroughReturnClauseInstruction : MdxInstructionBase
    {
        public MdxDrillthroughReturnClauseInstruction(TalmeVio.Data.ReportDefinition.Drillthrough.ResultsetDefinition definition)
        {
            Definition = definition;
        }

        public TalmeVio.Data.ReportDefinition.Drillthrough.ResultsetDefinition Definition { get; }
    }

    /// <summary>A named script or process on the server, run with the given variables.</summary>
    [Serializable]
    public class ExecutableScriptInstruction : CustomInstruction
    {
        public string Database { get; set; }

        public string Cube { get; set; }

        public string ScriptName { get; set; }

        public Dictionary<string, IVariable> Variables { get; } = new Dictionary<string, IVariable>();
    }

    /// <summary>One property sent with an MDX command.</summary>
    [Serializable]
    public class MdxCommandProperty
    {
        public MdxCommandProperty()
        {
        }

        public MdxCommandProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public object Value { get; set; }
    }

    /// <summary>Command properties by name.</summary>
    [Serializable]
    public class MdxCommandPropertyCollection : Dictionary<string, MdxCommandProperty>
    {
        public MdxCommandPropertyCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        protected MdxCommandPropertyCollection(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        /// <summary>Adds the property, replacing one of the same name.</summary>
        public void Add(MdxCommandProperty property)
        {
            this[property.Name] = property;
        }
    }
}
