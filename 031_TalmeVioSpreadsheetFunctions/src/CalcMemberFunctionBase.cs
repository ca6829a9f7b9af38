using System;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions
{
    /// <summary>
    /// Base class for member functions where the member name is given in a cell
    /// </summary>
    public abstract class CalcMemberFunctionBase
    {
        private string m_MemberCaption;


        /// <summary>
        /// The input name to the UI.  For CellVal this is the cell
        /// </summary>
        public abstract string UiCaption { get; }

        

        /// <summary>
        /// Function will go to other cell using the cell as the UniqueMemberName to find the attribute.
        /// </summary>
        public abstract string ResolveWithMemberUniqueName(DataEngine de, Connection Conn);

        /// <summary>
        /// The name of the measure or calc member given by the user
        /// Set by the UI
        /// </summary>
        public string MemberCaption
        {
            get { return m_MemberCaption;}
            set
            {
                // Write-once: the first non-null value is kept and any later assignment throws,
                // even with the same value. Assigning null leaves the field unset, so a later
                // non-null assignment still succeeds.
                if (m_MemberCaption == null)
                {
                    m_MemberCaption = value;
                }
                else
                {
                    throw new Exception("MemberCaption already set");
                }
            }
        }      

    }
}
