namespace TalmeVio.Features
{
    /// <summary>
    /// Feature flags by key. A flag nobody has set answers the default its caller gives.
    /// </summary>
    public interface ILaunchDarklyFeatureService
    {
        bool GetBoolFeatureValue(string key, bool? defaultValue = null, LaunchDarklyContext context = null);

        int GetNumberFeatureValue(string key, int defaultValue, LaunchDarklyContext context = null);

        /// <summary>Connection types shown or hidden regardless of the usual rules; null decides nothing.</summary>
        JsonTypes.ConnectionTypeOverride ConnectionTypeOverride { get; }

        /// <summary>Connection types never shown; null hides none.</summary>
        System.Collections.Generic.IEnumerable<string> ConnectionTypesAlwaysHidden { get; }
    }
}
