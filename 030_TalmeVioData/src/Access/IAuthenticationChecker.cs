namespace TalmeVio.Data.Access
{
    /// <summary>
    /// Utility interface for communication with external authentication solutions so that they may perform a variety of logins.
    /// </summary>
    public interface IAuthenticationChecker
    {
        /// <summary>
        /// Indicates whether the authentication checker can respond to a connections ability to sign in.
        /// </summary>
        bool CanSignIn { get; }

        /// <summary>
        /// Handles a call to attempt a sign in.
        /// </summary>
        bool TrySignIn(IConnection Conn);

        /// <summary>
        /// Handles call to attempt a silent sign in.
        /// </summary>
        bool TrySilentSignIn(IConnection Conn);

        /// <summary>
        /// Handles a call to perform an interactive sign in.
        /// </summary>
        /// <returns>True if authentication succeeds, else False.</returns>
        bool TryInteractiveSignIn(IConnection Conn);
    }

    /// <summary>
    /// Utility extension of the ICubeDataAccess interface providing the functionality required to perform actions specific to accessing data sources identified as relational or specifically, 
    /// Google BigQuery.
    /// </summary>
    public interface IBigQueryAccessor : IRelationalAccessor
    {
        /// <summary>
        /// Builds the list of Google BigQuery projects available to the user's account.
        /// </summary>
        /// <param name="conn">The BigQuery Connection</param>
        /// <returns>A List of Display Names/IDs for use in a combo.</returns>
        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> GetProjects(RelationalConnection conn);

        /// <summary>
        /// Builds the list of Google BigQuery datasets for a project.
        /// </summary>
        /// <param name="conn">The BigQuery Connection</param>
        /// <returns>A List of Display Names/IDs for use in a combo.</returns>
        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> GetDatasets(RelationalConnection conn);
    }
}
