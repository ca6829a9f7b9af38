/*
 * Validates JWTs carried on web requests, for either Dorrilia or Lordanor. The composite validator
 * probes its two inner validators in order and remembers which one found a token, so
 * DoesRequestHaveToken must be called on the same instance before GetTokenFromRequest or
 * ValidateToken. The Dorrilia validator reads the token from the "att" cookie, strips one pair of
 * surrounding quotes, validates it, and builds a user whose names and email all come from the
 * subject claim.
 */
using System;
using System.Web;
using TalmeVio.Features;
using TalmeVio.Identity;
using TalmeVio.Identity.Dorrilia;
using TalmeVio.Web.Core;

namespace TalmeVio.Web.Auth
{
    public class DorriliaOrLordanorTokenValidator : JwtTokenValidator
    {
        private DorriliaTokenValidator _dorriliaValidator = new DorriliaTokenValidator();
        private LordanorJwtTokenValidator _lordanorValidator = new LordanorJwtTokenValidator();
        /// <summary>
        /// Set by DoesRequestHaveToken and kept for the later calls on this instance.
        /// </summary>
        private JwtTokenValidator _currentValidator;

        public override bool DoesRequestHaveToken(HttpRequest request)
        {
            // Dorrilia is checked first, so it wins when both tokens are present.
            if (_dorriliaValidator.DoesRequestHaveToken(request))
            {
                _currentValidator = _dorriliaValidator;
                return true;
            }
            else if (_lordanorValidator.DoesRequestHaveToken(request))
            {
                _currentValidator = _lordanorValidator;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Throws when no probe has found a token.
        /// </summary>
        private void CheckValidator()
        {
            if (_currentValidator == null)
            {
                throw new InvalidOperationException("No current validator set.");
            }
        }

        protected internal override string GetTokenFromRequest(HttpRequest request)
        {
            CheckValidator();
            return _currentValidator.GetTokenFromRequest(request);
        }

        public override IdentityProviderUser ValidateToken(string jwt)
        {
            CheckValidator();
            return _currentValidator.ValidateToken(jwt);
        }
    }

    public class DorriliaTokenValidator : JwtTokenValidator
    {

        public override bool DoesRequestHaveToken(HttpRequest request)
        {
            return request.Cookies["att"]?.Value != null;
        }

        private string TrimJwt(string jwt)
        {
            if (jwt == null)
            {
                throw new ArgumentNullException(nameof(jwt));
            }

            // Removes one pair of enclosing quotes, e.g. "abc" in quotes becomes abc; a lone quote
            // character is returned unchanged.
            if (jwt.Length > 1 && jwt[0] == '"' && jwt[jwt.Length - 1] == '"')
            {
                jwt = jwt.Substring(1, jwt.Length - 2);
            }

            return jwt;
        }

        protected internal override string GetTokenFromRequest(HttpRequest request)
        {
            string token = request.Cookies["att"].Value;
            token = TrimJwt(token);
            return token;
        }

        public override IdentityProviderUser ValidateToken(string jwt)
        {
            jwt = TrimJwt(jwt);
            var dorrilia = new TalmeVio.Identity.Dorrilia.DorriliaTokenValidator(null, null, null);
            var env = AppSettings.Dorrilia.Environment;
            // The subject claim fills every identifying field of the returned user.
            var userName = dorrilia.ValidateToken(env, jwt).GetClaim("sub").Value;
            var ret = new DorriliaIdentityProviderUser()
            {
                UserName = userName,
                EffectiveUser = userName,
                DisplayName = userName,
                Email = userName,
                MemberOf = "~",
                Ticket = jwt,
            };
            return ret;
        }
    }
}
