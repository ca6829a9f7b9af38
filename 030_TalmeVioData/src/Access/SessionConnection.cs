using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Access
{
    /// <summary>
    /// A special type of connection with information about the current runtime session attached.
    /// </summary>
    public class SessionConnection : Connection
    {
        /// <summary>
        /// Create a new session connection
        /// </summary>
        /// <param name="adomdSessionID">The current ADOMD session identifier.</param>
        public SessionConnection(string adomdSessionID)
        {
            this.AdomdSessionID = adomdSessionID;
            // Created here and never replaced, so CopyCalculations can clear and refill it without
            // a null check.
            this.MdxObjectScripts = new Dictionary<string, ISessionCalculation>();
        }

        /// <summary>
        /// The current adomd session identifier.
        /// </summary>
        public string AdomdSessionID { get; private set; }

        /// <summary>
        /// The settings to use for providing calculated members to the session.
        /// </summary>
        public SessionCalculationSettings CalculationSettings { get; set; }

        /// <summary>
        /// The MDX required to establish session calcaultions for the session.
        /// </summary>
        public Dictionary<string, ISessionCalculation> MdxObjectScripts { get; private set; }

        /// <summary>
        /// Clean the session identifier (in the event of session exceptions)
        /// </summary>
        public void ClearSession()
        {
            // Only the session id is dropped; CalculationSettings and MdxObjectScripts are kept.
            this.AdomdSessionID = null;
        }

        /// <summary>
        /// Clone the session object and connection.
        /// </summary>
        /// <param name="adomdSessionID">The new adomd session identifier.</param>
        /// <param name="original">The connection to copy from.</param>
        /// <returns>The cloned connection with the new settings.</returns>
        public static SessionConnection CreateClone(string adomdSessionID, Connection original)
        {
            var clone = new SessionConnection(adomdSessionID);
            // The clone gets the new session id and the connection settings but no calculations;
            // CopyFromSessionWithCalculations also copies those.
            clone.CopyFrom(original);
            return clone;
        }

        /// <summary>
        /// Copy abase class connection and session ids.
        /// </summary>
        /// <param name="original"></param>
        public override void CopyFrom(Connection original)
        {
            base.CopyFrom(original);
            // SessionID is copied, not AdomdSessionID, which keeps the value passed to the
            // constructor.
            SessionID = original.SessionID;
        }

        /// <summary>
        /// Clone the session object, connection and calculalcation script info.
        /// </summary>
        /// <param name="original">The session connection to clone.</param>
        public void CopyFromSessionWithCalculations(SessionConnection original)
        {
            CopyFrom(original);
            CopyCalculations(original);
        }

        /// <summary>
        /// Copy the calculation information from one session connection to another.
        /// </summary>
        /// <param name="original">The source session connection.</param>
        public void CopyCalculations(SessionConnection original)
        {
            // Settings are cloned, but the script entries below are the same ISessionCalculation
            // objects shared with the original.
            this.CalculationSettings = original.CalculationSettings?.Clone();
            // Clearing first makes this a replace rather than a merge; Add would throw on a key
            // that is already present.
            this.MdxObjectScripts.Clear();
            foreach (KeyValuePair<string, ISessionCalculation> mdxScript in original.MdxObjectScripts)
            {
                this.MdxObjectScripts.Add(mdxScript.Key, mdxScript.Value);
            }
        }
    }
}
