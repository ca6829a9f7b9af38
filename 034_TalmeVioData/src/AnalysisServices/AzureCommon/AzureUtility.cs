/*
 * Decides whether an exception signals an authorization failure. It first asks FindException for a
 * WebException whose status is ProtocolError. Failing that, it scans the exception's Data for an
 * HttpStatusCode of 401 or a Code of "Unauthorized". Either match gives true.
 */
using System;
using System.Net;

namespace TalmeVio.Data.AnalysisServices.AzureCommon
{
    internal static class AzureUtility
    {
        internal static bool IsUnauthorizedException(Exception ex)
        {
            if (ex.FindException<WebException>(wEx => wEx.Status == WebExceptionStatus.ProtocolError) != null)
            {
                return true;
            }
            else if (ex.Data != null && HasUnauthorizedData(ex))
            {
                return true;
            }

            return false;
        }

        private static bool HasUnauthorizedData(Exception ex)
        {
            // Returns on the first matching entry; later entries are not looked at.
            foreach (System.Collections.DictionaryEntry item in ex.Data)
            {
                var key = item.Key?.ToString();

                // The value must be a boxed int; a string "401" or a long does not match.
                if (key == "HttpStatusCode" && item.Value is int statusCode && statusCode == 401)
                {
                    // HTTP status code: 401 = Unauthorized
                    return true;
                }

                // The comparison is exact and case-sensitive, so "unauthorized" does not match.
                if (key == "Code" && item.Value is string code && code == "Unauthorized")
                {
                    return true;
                }
            }

            return false;
        }
    }
}
