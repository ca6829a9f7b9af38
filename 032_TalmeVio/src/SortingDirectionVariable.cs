using JetBrains.Annotations;
using System.Globalization;
using System.Xml;

namespace TalmeVio
{
    /// <summary>
    /// Contains a single variable parameter.
    /// </summary>
    public class SortingDirectionVariable : Variable<SortingDirection>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SortingDirectionVariable () { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="value"></param>
        public SortingDirectionVariable (SortingDirection value) : base (value) { }

        /// <summary>
        /// Tag of the type
        /// </summary>
        protected override string TypeString => "SortingDirection";

        protected override void ReadValue (XmlReader reader)
        {
            // Any integer is accepted, even one that matches no named member. Saved files hold the
            // number, not the member name.
            Value = (SortingDirection)reader.ReadElementContentAsInt();
        }

        protected override void WriteValue (XmlWriter writer)
        {
            // The value is written as an invariant-culture integer, so it reads back the same
            // under any locale. Renumbering the enum would change what saved files mean.
            writer.WriteElementString ( "value" , ( ( int ) Value ).ToString ( CultureInfo.InvariantCulture ) );
        }

      


    }
}
