using System;

namespace CalroLia.Features.SignalR.HubConnections
{
    /// <summary>
    /// Carries the SignalR states before and after a connection state change.
    /// </summary>
    public class AppHubConnectionStateChangedEventArgs : EventArgs
    {

        public AppHubConnectionStateChangedEventArgs(Microsoft.AspNet.SignalR.Client.ConnectionState newState, Microsoft.AspNet.SignalR.Client.ConnectionState oldState)
        {
            NewState = newState;
            OldState = oldState;
        }

        public Microsoft.AspNet.SignalR.Client.ConnectionState NewState { get; private set; }
        public Microsoft.AspNet.SignalR.Client.ConnectionState OldState { get; private set; }
    }
}
