/*
 * Opens web addresses or files through Process.Start; each single-argument overload forwards to
 * its out-Process version and discards the process.
 */
using System;
using System.Diagnostics;

namespace TalmeVio {
    /// <summary>
    /// Extends system process capabilities/utilities
    /// </summary>
    public static class ProcessExtensions {
        public static bool TryOpenWebsite(this string url) {
            Process _;
            return TryOpenWebsite(url, out _);
        }

        public static bool TryOpenWebsite(this string url, out Process process) {
            // A malformed or relative string throws UriFormatException here instead of returning
            // false.
            var uri = new Uri(url);
            // Only http and https start a process; any other scheme, such as mailto, returns false
            // with a null process.
            if(uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) {
                process = Process.Start(uri.ToString());
                return true;
            }

            process = null;
            return false;
        }

        public static bool TryOpenFileWithDefaultHandler(string file) {
            Process _;
            return TryOpenFileWithDefaultHandler(file, out _);
        }

        public static bool TryOpenFileWithDefaultHandler(string file, out Process process) {
            // Returns true whenever Process.Start does not throw.
            process = Process.Start(file);
            return true;
        }
    }
}
