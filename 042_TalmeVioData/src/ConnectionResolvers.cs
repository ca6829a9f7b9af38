using System;

namespace TalmeVio.Data.Client.ConnectionResolvers
{
    /// <summary>
    /// Rewrites a connection before use (server, credentials, properties) for its <see cref="ResolverTypes"/>.
    /// Returns true when something was changed.
    /// </summary>
    public interface IConnectionResolver
    {
        bool Resolve(Connection Conn);

        bool Resolve(RelationalConnection Conn);

        /// <summary>
        /// Forgets what was resolved for the connection, so the next use resolves it afresh.
        /// </summary>
        void Reset(Connection Conn);

        void Reset(RelationalConnection Conn);
    }

    /// <summary>
    /// Base of the resolvers whose lookup service is not part of this product; they refuse rather than guess.
    /// </summary>
    public abstract class UnavailableConnectionResolver : IConnectionResolver
    {
        protected abstract string ServiceName { get; }

        public bool Resolve(Connection Conn) => throw Unavailable();

        public bool Resolve(RelationalConnection Conn) => throw Unavailable();

        // Nothing is ever resolved, so there is nothing to forget.
        public void Reset(Connection Conn) { }

        public void Reset(RelationalConnection Conn) { }

        private Exception Unavailable() => new NotSupportedException($"Connections resolved by {ServiceName} cannot be resolved: that service is not available.");
    }

    /// <summary>
    /// IMS resolver: the connection names its authorisation server in <see cref="CustomerProperties.Ims.AuthServer"/>.
    /// </summary>
    public class ImsConnectionResolver : UnavailableConnectionResolver
    {
        protected override string ServiceName => "the IMS authorisation server";
    }

    public class TalmeVioDemoResolver : UnavailableConnectionResolver
    {
        protected override string ServiceName => "the TalmeVio demo service";
    }

    /// <summary>
    /// Fenroro resolver: hosts derive it to supply the signed-in user's e-mail (<see cref="GetEmail"/>).
    /// </summary>
    public abstract class Sai360Resolver : UnavailableConnectionResolver
    {
        protected readonly ITalmeVioLogger _logger;

        protected Sai360Resolver(ITalmeVioLogger logger)
        {
            _logger = logger;
        }

        protected override string ServiceName => "Fenroro for " + GetEmail();

        protected abstract string GetEmail();
    }
}
