/*
 * Describes a script run against a connection with an instruction and a caption; each instance
 * gets a fresh GUID, and both XML methods throw NotImplementedException, so it cannot be
 * serialised.
 */
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Xml.Serialization;
using System;
using System.Xml;

namespace TalmeVio.Model.DataModel
{
    public class ExecutableScript : SerialisableObject
    {
        public Guid Guid { get; private set; } = Guid.NewGuid();
        public Connection Connection { get; set; }
        public ExecutableScriptInstruction Instruction { get; set; }
        public string Caption { get; set; }

        public override void WriteXml(XmlWriter writer) => throw new NotImplementedException();
        public override void ReadXml(XmlReader reader) => throw new NotImplementedException();
    }
}
