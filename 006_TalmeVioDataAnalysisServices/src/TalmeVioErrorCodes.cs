namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Error codes TalmeVio gives to failures it recognises itself (the servers' own codes are
	/// negative HRESULT-style numbers, so these are positive).
	/// </summary>
	public enum TalmeVioErrorCodes
	{
		/// <summary>The server refused the credentials (HTTP 401).</summary>
		UnauthorisedException = 401
	}
}
