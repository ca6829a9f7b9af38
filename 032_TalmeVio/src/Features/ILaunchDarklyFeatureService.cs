namespace TalmeVio.Features
{
    /// <summary>
    /// Feature flags by key. A flag nobody has set answers the default its caller gives.
    /// </summary>
    public interface ILaunchDarklyFeatureService
    {
        bool GetBoolFeatureValue(string key, bool? defaultValue = null, LaunchDarklyContext context = null);

        int GetNumberFeatureValue(string key, int defaultValue, LaunchDarklyContext context = null);

        /// <summary>Connection types shown or hidden by flag; null when no flag says.</summary>
        JsonTypes.ConnectionTypeOverride ConnectionTypeOverride { get; }

        /// <summary>Connection type names never shown; null hides nothing.</summary>
        System.Collections.Generic.List<string> ConnectionTypesAlwaysHidden { get; }
    }
}
