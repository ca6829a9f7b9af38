/*
 * Adds single-key overloads of Register that wrap the one key in a one-element array and pass it,
 * the factory and the optional settings key to the registrar's array-taking Register.
 */
using System;

namespace TalmeVio.Data.Access
{
    public static class DataAccessorRegistrarExtensions
    {
        public static void Register(this IDataAccessorRegistrar registrar, ConnectionType key, Func<IDataAccessorContext, IDataAccessor> factory, ConnectionType? settingsKey = null)
        {
            registrar.Register(new ConnectionType[] { key }, factory, settingsKey);
        }

        public static void Register(this IDataAccessorRegistrar registrar, RelationalConnectionType key, Func<IDataAccessorContext, IRelationalAccessor> factory, RelationalConnectionType? settingsKey = null)
        {
            registrar.Register(new RelationalConnectionType[] { key }, factory, settingsKey);
        }
    }
}
