/*
 * Registers accessor factories for three connection types and maps the relational Lordanor type to
 * the plain Lordanor type. The Lordanor and LordanorTag factories each fetch the Dorrilia accessor
 * from the same context, so both depend on the Dorrilia registration. The Dorrilia accessor is
 * built from the context's culture, logger and HTTP client, with the token customiser, token
 * source and model all left null.
 */
using System;
using System.Net.Http;

using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.Cache;
using TalmeVio.Data.Lordanor;
using TalmeVio.Data.Lordanor.TagAccessor;
using TalmeVio.Reflection;

namespace TalmeVio.Data
{
    public static class DorriliaDataProviders
    {
        public static void Register(IDataAccessorRegistrar registrar)
        {
            if (registrar is null)
            {
                throw new ArgumentNullException(nameof(registrar));
            }

            // The lambda asks the context for the Dorrilia accessor only when this factory runs,
            // not at registration.
            registrar.Register(
                ConnectionType.Lordanor,
                ctx => new LordanorDataAccessor(
                    ctx.Culture,
                    ctx.GetAccessor(ConnectionType.Dorrilia)));

            registrar.Register(
                ConnectionType.LordanorTag,
                ctx => new TagDataAccessor(
                    ctx.Culture,
                    ctx.GetAccessor(ConnectionType.Dorrilia)));

            registrar.Register(
                ConnectionType.Dorrilia,
                ctx => new TalmeVio.Data.Dorrilia.DorriliaDataAccessor(
                    ctx.Culture,
                    ctx.Logger,
                    ctx.HttpClient,
                    httpClientTokenCustomiser: null,
                    tokenSource: null,
                    model: null));

            // Lets a request for the relational Lordanor type resolve to the accessor registered
            // for ConnectionType.Lordanor.
            registrar.RegisterRelationalAlias(RelationalConnectionType.LordanorRelational, ConnectionType.Lordanor);
        }
    }
}
