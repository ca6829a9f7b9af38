using System;

namespace TalmeVio.Features
{
    /// <summary>
    /// Feature flags for this installation. No flag service is configured, so every flag answers
    /// its default (a missing boolean default is false).
    /// </summary>
    public class LaunchDarklyFeatureService : ILaunchDarklyFeatureService, IDisposable
    {
        private readonly LaunchDarklyContext _context;

        public LaunchDarklyFeatureService(LaunchDarklyContext context)
        {
            _context = context;
        }

        public bool GetBoolFeatureValue(string key, bool? defaultValue = null, LaunchDarklyContext context = null)
        {
            return defaultValue ?? false;
        }

        public int GetNumberFeatureValue(string key, int defaultValue, LaunchDarklyContext context = null)
        {
            return defaultValue;
        }

        public JsonTypes.ConnectionTypeOverride ConnectionTypeOverride => null;

        public System.Collections.Generic.IEnumerable<string> ConnectionTypesAlwaysHidden => null;

        public void Dispose()
        {
        }
    }
}
