/*
 * Produces unlocking codes and cancels licenses. Each call runs Account.MapDispatcher under the
 * shared Account.m_Composer lock with a different flag combination. The resulting status is then
 * pushed onto the shared ModelSingletonStrategy from DisableSerializer, by setting LicenseStatus
 * and calling VisitModel and DestroyModel. Unlocking codes are passed back through m_SchemaModel,
 * which is cleared before the call and read after it.
 */
namespace TalmeVio.Pools;

using System;
using System.Security.Cryptography;
using TalmeVio.Common;
using System.Management;
using TalmeVio.Excel.Licensing.Instances;
using TalmeVio.Excel.Licensing.States;
using TalmeVio.Excel.Licensing.Annotations;
using TalmeVio.Excel.Licensing.Filters;

/// <summary>
/// Provides methods for producing unlocking codes and cancelling licenses.
/// </summary>
internal static class CandidateModel
{
    /// <summary>
    /// Carries the unlocking code out of MapDispatcher. It is reset to "" on every request, so a
    /// failed generation returns an empty string rather than an earlier code.
    /// </summary>
    internal static string m_SchemaModel = "";

    /// <summary>
    /// Shows a message and always returns false.
    /// </summary>
    public static bool StopSerializer()
    {
        Account.ShowMessage(SchemaParamsStatus.FlushMessage(12470));
        return false;
    }

    /// <summary>
    /// Shows a different message and also always returns false.
    /// </summary>
    public static bool PostSerializer()
    {
        Account.ShowMessage(SchemaParamsStatus.FlushMessage(12602));
        return false;
    }

    /// <summary>Gets the unlocking code.</summary>
    public static string CheckSerializer()
    {
        lock(Account.m_Composer)
        {
            m_SchemaModel = "";

            // The third Boolean argument is set here, and no option string is given.
            // DisableSerializer is called inside this lock; the lock is reentrant, and it may run
            // its own setup once if its flags are still false.
            new Account().MapDispatcher (null, Type.GetTypeFromHandle(CodePrototypeInstance.GetTypeHandle(33554495)), null, true, false, true, false, "", "", null, false, false, false);
            InterceptorPrototypeAnnotation.DisableSerializer().LicenseStatus = OpenWebOptions.RequestInvalid;
            InterceptorPrototypeAnnotation.DisableSerializer().VisitModel(OpenWebOptions.RequestInvalid);
            InterceptorPrototypeAnnotation.DisableSerializer().DestroyModel(OpenWebOptions.RequestInvalid);
            return m_SchemaModel;
        }
    }

    /// <summary>Gets the unlocking code for the given options.</summary>
    public static string NewSerializer(bool options_saveLicenseFile, bool options_openLocal, bool options_openWeb, bool enterpriseOptions_readOnly, bool enterpriseOptions_hideSettings, bool enterpriseOptions_abortOnInvalid)
    {
        lock(Account.m_Composer)
        {
            m_SchemaModel = "";

            // Same call as CheckSerializer, except that Account.NewDispatcher packs the six
            // options into the first string argument.
            new Account().MapDispatcher (null, Type.GetTypeFromHandle(CodePrototypeInstance.GetTypeHandle(33554495)), null, true, false, true, false, Account.NewDispatcher (options_saveLicenseFile, options_openLocal, options_openWeb, enterpriseOptions_readOnly, enterpriseOptions_hideSettings, enterpriseOptions_abortOnInvalid), "", null, false, false, false);
            InterceptorPrototypeAnnotation.DisableSerializer().LicenseStatus = OpenWebOptions.RequestInvalid;
            InterceptorPrototypeAnnotation.DisableSerializer().VisitModel(OpenWebOptions.RequestInvalid);
            InterceptorPrototypeAnnotation.DisableSerializer().DestroyModel(OpenWebOptions.RequestInvalid);
            return m_SchemaModel;
        }
    }

    /// <summary>Cancels the license of the given user.</summary>
    public static bool RemoveSerializer(string userId)
    {
        lock(Account.m_Composer)
        {
            // The fourth Boolean argument is set and userId is passed. Only a non-null result
            // pushes CancellationReceived and returns true; otherwise the shared state is left
            // untouched.
            if (new Account().MapDispatcher (null, Type.GetTypeFromHandle(CodePrototypeInstance.GetTypeHandle(33554495)), null, true, false, false, true, userId, "", null, false, false, false) != null) {
                InterceptorPrototypeAnnotation.DisableSerializer().LicenseStatus = OpenWebOptions.CancellationReceived;
                InterceptorPrototypeAnnotation.DisableSerializer().VisitModel(OpenWebOptions.CancellationReceived);
                InterceptorPrototypeAnnotation.DisableSerializer().DestroyModel(OpenWebOptions.CancellationReceived);
                return true;
            }
            else {
                return false;
            }
        }
    }
}
