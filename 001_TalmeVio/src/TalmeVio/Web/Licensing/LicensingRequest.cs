using System;
using System.Security.Cryptography;
using System.Security.Principal;

namespace TalmeVio.Web.Licensing
{
    /// <summary>
    /// Obtains request for license.
    /// </summary>
    public static class LicensingRequest
    {
        /// <summary>
        /// Builds the text-based and binary-based parts of a license request
        /// </summary>
        public static void PrepareRequest(string machineID, string version, string user, out string value, out byte[] data)
        {
            value = BuildRequestString(machineID, user, version);
            BuildRequestData(out data);
        }

        private static string BuildRequestString(string machineID, string user, string version)
        {
            // The user is followed by the separator only if it does not already contain one, and
            // another separator always comes before the version.
            return machineID + '未' + user + (user.Contains("未") ? "" : "未") + '未' + version;
        }

        // Returns the binary-based request
        private static void BuildRequestData(out byte[] data)
        {
            Random rnd = new Random();
            byte[] csom4 = LicenseEngine.Instance.GetKeyBytes();
            // Sixteen random bytes come first and the key bytes start at offset 16. The random
            // fill past offset 16 is overwritten by the copy.
            data = new byte[csom4.Length + 16]; // add 16 bytes of padding at front.
            rnd.NextBytes(data);
            Array.Copy(csom4, 0, data, 16, csom4.Length);
        }
    }
}
