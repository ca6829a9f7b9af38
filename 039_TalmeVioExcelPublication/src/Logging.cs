using TalmeVio.Excel.Model.Settings;
namespace TalmeVio.Excel.Publication
{
internal static class Logging
{
    static TalmeVioLogger _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
    private static bool m_blnLogging;

    /// <summary>
    /// This must be called before GetLoggingEnabled, which returns false until it is.
    /// </summary>
    public static void CheckLogging(UserSettings settings)
    {
        m_blnLogging = settings.LogPublishing;
    }

    /// <summary>
    /// Writes a publishing step to the log when publish logging is on in the user's settings.
    /// </summary>
    public static void Log(string message)
    {
        if (m_blnLogging)
        {
            _logger.Information(message);
        }
    }

    public static bool GetLoggingEnabled()
    {
        bool GetLoggingEnabledRet = default;
        GetLoggingEnabledRet = m_blnLogging;
        return GetLoggingEnabledRet;
    }


}

}
