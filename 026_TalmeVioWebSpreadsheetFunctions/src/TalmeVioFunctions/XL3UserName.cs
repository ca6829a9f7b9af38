/*
 * Returns the current web user's name as a spreadsheet function. The name is resolved once, when
 * the function object is built, and cached in the ASP.NET session, so later instances in the same
 * session read it from there. Resolution prefers an identity-provider user stored in the session
 * and falls back to the authenticated request identity. A warning is logged when neither gives a
 * name. Evaluation can then remove a domain prefix.
 */
#region AutoRefactored

using System;
using System.Security.Principal;
using System.Web;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Identity;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Web.Security;
using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

#endregion

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    #region Using Directives

    #endregion

    class XL3UserName : XL3FunctionBase
    {
        #region Fields

        /// <summary>
        /// Session key under which the resolved name is cached.
        /// </summary>
        private const string UserNameKey = "XL3UserName_Identity.Name";

        /// <summary>
        /// Name fixed at construction; it is null when resolution failed.
        /// </summary>
        private readonly string _userName;

        #endregion

        #region Constructors

        internal XL3UserName(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3UserName", Volatility.NonVolatile, ValueType.Text
        )
        {
            HttpContext context = HttpContext.Current;
            // HttpContext.Current is null outside a request and Session can also be null, so both
            // are null-checked.
            string userName = context?.Session?[UserNameKey] as string;
            if (string.IsNullOrEmpty(userName))
            {
                userName = ResolveUserName(context);
                // Only a non-empty name is cached, so a failed resolution is tried again by the
                // next instance.
                if (!string.IsNullOrEmpty(userName))
                {
                    if (context?.Session != null)
                    {
                        context.Session[UserNameKey] = userName;
                    }
                }
            }

            _userName = userName;
        }

        private string ResolveUserName(HttpContext ctx)
        {
            var scriptProviderUser = ctx?.Session?["IdentityProviderUser"] as IdentityProviderUser;
            if (scriptProviderUser != null)
            {
                // UserName takes priority; EffectiveUser is used only when UserName is null or
                // empty.
                string providerUser = string.IsNullOrEmpty(scriptProviderUser.UserName)
                    ? scriptProviderUser.EffectiveUser
                    : scriptProviderUser.UserName;
                if (!string.IsNullOrEmpty(providerUser))
                    return providerUser;
            }

            IIdentity i = TalmeVio.Web.Security.Identity.GetCurrentIdentity();
            // Only an authenticated identity with a non-null, non-empty name is accepted.
            if (i is { IsAuthenticated: true, Name: { } name } && !string.IsNullOrEmpty(name))
                return name;

            // The warning records which sources were present, to show why resolution failed.
            Logger.Warning(
                "{Name} could not resolve a user. HasContext {HasContext}, HasSession {HasSession}, HasProviderUser {HasProviderUser}, IdentityType {IdentityType}, IsAuthenticated {IsAuthenticated}",
                Name,
                ctx != null,
                ctx?.Session != null,
                scriptProviderUser != null,
                i?.GetType().Name,
                i?.IsAuthenticated
            );

            return null;
        }
        #endregion

        #region Protected Methods

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result, false))
                {
                    return;
                }

                // With no argument, or a false first argument, the domain part is removed.
                bool noDomain = arguments.Count != 0 && GetBoolValue(arguments[0]);
                string userName = _userName;
                if (!noDomain)
                {
                    int idx = userName.IndexOf('\\');
                    if (idx > -1)
                    {
                        userName = userName.Substring(idx + 1);
                    }
                }
                result.Text = userName;

                if (RaiseEvents)
                {
                    FuncRuntime.SignalFunctionCalled(this, arguments);
                }
            }
            catch (Exception e)
            {
                Logger.Verbose(e, "Exception in function {Name}", Name);
                result.Error = ValueError.Value;
            }
        }

        #endregion
    }
}
