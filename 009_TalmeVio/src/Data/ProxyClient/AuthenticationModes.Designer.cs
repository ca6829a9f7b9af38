namespace TalmeVio.Data.ProxyClient {
    
    
    public enum AuthenticationModes
    {
        Unknown,
        Ntlm,
        Basic,
        Windows,
        Forms
    }
}
