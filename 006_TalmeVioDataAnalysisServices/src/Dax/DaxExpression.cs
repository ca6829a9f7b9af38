/*
 * Base class for every DAX node: it is bound to a Query and appends its text to a StringBuilder.
 * When WriteAsVariable is set, WriteDax registers the definition with the query and writes only
 * the variable name.
 */
using System.Linq;
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    abstract class DaxExpression
    {
        protected Query m_Query;

        internal DaxExpression(Query query)
        {
            m_Query = query;
        }

        public bool WriteAsVariable
        { get; set; }

        public string VariableName
        { get; set; }

        public string VariableDefinition
        { get; set; }
        protected abstract void WriteExpression(StringBuilder sbDax);

        internal void WriteDax(StringBuilder sb)
        {
            if (WriteAsVariable)
            {
                RegisterVariable();
                sb.Append(VariableName);
            }
            else
                WriteExpression(sb);
        }

        internal void RegisterVariable()
        {
            // The definition is captured and registered only while VariableName is empty, so
            // repeated writes reuse one variable; the name appended afterwards is whatever
            // Query.RegisterVariable leaves in VariableName.
            if (string.IsNullOrEmpty(VariableName))
            {
                StringBuilder sbDax = new StringBuilder();
                WriteExpression(sbDax);
                VariableDefinition = sbDax.ToString();
                m_Query.RegisterVariable(this);
            }
        }

        internal string Dax
        { get {
                StringBuilder sbDax = new StringBuilder(100);
                WriteDax(sbDax);
                return sbDax.ToString(); 
            } }
    }
}
