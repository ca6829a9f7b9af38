using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using TalmeVio.Data;
using TalmeVio.Data.Lordanor;

namespace TalmeVio.Excel.UserInterface.Wpf.Utility
{
    /// <summary>
    /// Listens to a Lordanor server's notification hub while a script runs there. The hub's address and access token
    /// come from the server (the connection's "SignalRConfig" object); each notification the hub pushes (its
    /// ToastNotification messages) is raised as Message.
    /// </summary>
    public class LordanorSignalR : IDisposable
    {
        private readonly HubConnection _hub;

        public event EventHandler<EventArgs<ToastNotification>> Message;

        public LordanorSignalR(DataEngine dataEngine, Connection connection)
        {
            var config = (SignalRConnfig)dataEngine.GetObject(connection, "SignalRConfig");
            _hub = new HubConnectionBuilder()
                .WithUrl(config.url, options => options.AccessTokenProvider = () => Task.FromResult(config.token))
                .Build();
            _hub.On<ToastNotification>(nameof(ToastNotification), notice => Message?.Invoke(this, new EventArgs<ToastNotification>(notice)));
        }

        public Task StartAsync()
        {
            return _hub.StartAsync();
        }

        public void Dispose()
        {
            _ = _hub.DisposeAsync();
        }
    }
}
