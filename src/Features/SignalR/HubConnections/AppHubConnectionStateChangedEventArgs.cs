/*
 * Carries the previous and new SignalR connection states that AppHubConnection passes to
 * ConnectionStateChanged subscribers. Both states are fixed at construction.
 */
using System;
using Microsoft.AspNet.SignalR.Client;

namespace CalroLia.Features.SignalR.HubConnections
{
    public class AppHubConnectionStateChangedEventArgs : EventArgs
    {

        public AppHubConnectionStateChangedEventArgs(ConnectionState newState, ConnectionState oldState)
        {
            NewState = newState;
            OldState = oldState;
        }

        public ConnectionState NewState { get; private set; }
        public ConnectionState OldState { get; private set; }
    }
}
