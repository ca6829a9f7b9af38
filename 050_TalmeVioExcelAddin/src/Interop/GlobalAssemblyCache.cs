using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalmeVio.Core.Interop
{
    /// <summary>The global assembly cache, read from its folders (used to find optional providers such as the SAP HANA client).</summary>
    public static class GlobalAssemblyCache
    {
        public static class GacEnumerator
        {
            /// <summary>
            /// The display names of every cached assembly whose simple name is <paramref name="partialName"/>, each ending with its
            /// processor architecture ("…, processorArchitecture=msil", "x86" or "amd64") so callers can pick one that loads.
            /// </summary>
            public static IEnumerable<string> GetFullNamesForPartial(string partialName)
            {
                var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                if (string.IsNullOrEmpty(windows))
                    yield break;

                // .NET 4 cache first, then the older one; folder per architecture, then <name>\<version>_<culture>_<token>
                var roots = new[] { Path.Combine(windows, @"Microsoft.NET\assembly"), Path.Combine(windows, "assembly") };
                var architectures = new[] { Tuple.Create("GAC_MSIL", "msil"), Tuple.Create("GAC_32", "x86"), Tuple.Create("GAC_64", "amd64") };
                foreach (var root in roots)
                {
                    foreach (var architecture in architectures)
                    {
                        var folder = Path.Combine(Path.Combine(root, architecture.Item1), partialName);
                        if (!Directory.Exists(folder))
                            continue;
                        foreach (var versionFolder in Directory.GetDirectories(folder).Select(Path.GetFileName))
                        {
                            // v4.0_1.0.0.0_neutral_token (the .NET 4 cache prefixes the runtime) or 1.0.0.0_en_token
                            var parts = versionFolder.Split('_');
                            if (parts.Length >= 3 && parts[0].StartsWith("v", StringComparison.OrdinalIgnoreCase) && parts.Length == 4)
                                parts = parts.Skip(1).ToArray();
                            if (parts.Length != 3)
                                continue;
                            var culture = string.IsNullOrEmpty(parts[1]) ? "neutral" : parts[1];
                            yield return $"{partialName}, Version={parts[0]}, Culture={culture}, PublicKeyToken={parts[2]}, processorArchitecture={architecture.Item2}";
                        }
                    }
                }
            }
        }
    }
}
