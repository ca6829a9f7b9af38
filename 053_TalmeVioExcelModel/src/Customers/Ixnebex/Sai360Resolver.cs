using System;
using TalmeVio.Identity;

namespace TalmeVio.Excel.Model.Customers.Ixnebex
{
    /// <summary>
    /// The add-in's Fenroro resolver: the e-mail is the signed-in identity provider user's, from the singleton Core registers.
    /// </summary>
    public class Sai360Resolver : TalmeVio.Data.Client.ConnectionResolvers.Sai360Resolver
    {
        public Sai360Resolver(ITalmeVioLogger logger) : base(logger)
        {
        }

        protected override string GetEmail()
        {
            var user = ServiceProvider.Current.GetInstance<IdentityProviderUser>();

            if (string.IsNullOrEmpty(user?.Email))
                throw new InvalidOperationException("No identity provider user is signed in.");

            return user.Email;
        }
    }
}
