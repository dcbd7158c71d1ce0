/*
 * Manages one SignalR client connection to the AppHub hub, authenticated with a bearer token, and
 * reconnects it when it closes unexpectedly. BuildNewConnection must run before Start or
 * RegisterEventHandler, because it creates the connection and hub proxy they use. The Closed
 * callback, the _stoppedCalled flag and the auto-reconnect setting decide whether a close leads to
 * tearing down, rebuilding and restarting the connection through RetryHelper. Subscribers are told
 * through events about state changes, slow-connection warnings, each start attempt and a failed
 * reconnect.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using CSharpFunctionalExtensions;
using CalroLia.Configuration;
using CalroLia.Features.Authentication;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Serilog;

namespace CalroLia.Features.SignalR.HubConnections
{
    public class AppHubConnection
    {
        private HubConnection _connection;
        private IHubProxy _hub;
        private readonly GalsaLiaOnlineApiUri _galsaliaOnlineApiUri;
        private readonly bool _connectionLoggingEnabled;
        private readonly bool _autoReconnectEnabled;
        /// <summary>
        /// Set by Stop so that a deliberate close does not trigger reconnection, and cleared again
        /// whenever a connection is built or started.
        /// </summary>
        private bool _stoppedCalled;
        private readonly ConnectionProtocolType _connectionProtocolType;
        private readonly IAuthenticate _authenticator;

        public event EventHandler ConnectionStateChanged;
        public event EventHandler ConnectionSlow;
        public event EventHandler NewConnectionStarting;
        public event EventHandler ConnectionRetriesExhausted;

        public AppHubConnection(GalsaLiaOnlineApiUri galsaliaOnlineApiUri,
            ConnectionLoggingEnabled connectionLoggingEnabled, AutoReconnectEnabled autoReconnectEnabled,
            ConnectionProtocolType connectionProtocolType, IAuthenticate authenticator)
        {
            _galsaliaOnlineApiUri = galsaliaOnlineApiUri;
            _autoReconnectEnabled = autoReconnectEnabled;
            _connectionProtocolType = connectionProtocolType;
            _authenticator = authenticator;
            _connectionLoggingEnabled = connectionLoggingEnabled.Value;
        }

        /// <summary>
        /// Replaces the connection and proxy with new ones on each call, so handlers added through
        /// RegisterEventHandler belong to the proxy that was current at the time. It returns true
        /// on every path that completes, and failures such as one from GetToken surface as
        /// exceptions.
        /// </summary>
        public async Task<bool> BuildNewConnection()
        {
            var token = await _authenticator.GetToken();
            var rawToken = "Bearer " + token;

            _connection = new HubConnection(_galsaliaOnlineApiUri.Value.ToString(),
                "device=editApp&deviceName=" + HttpUtility.UrlEncode(Environment.MachineName));
            _hub = _connection.CreateHubProxy("AppHub");

            _connection.Headers.Add("Authorization", rawToken);

            _connection.StateChanged += SignalrConnectionOnStateChanged;
            _connection.ConnectionSlow += SignalrOnConnectionSlow;
            _connection.Closed += ConnectionClosed;

            _stoppedCalled = false;

            if (!_connectionLoggingEnabled)
            {
                return true;
            }

            // When logging is on, each build opens a new file in the relative logs folder, named
            // from the current time of day and date, and SignalR traces state changes, events and
            // messages into it.
            var writer = new StreamWriter(string.Format("logs/connectionlog-{0:hhmmss}-{1:yyyyMMdd}.log",
                DateTime.Now.TimeOfDay, DateTime.Now))
            {
                AutoFlush = true
            };

            _connection.TraceLevel = TraceLevels.StateChanges | TraceLevels.Events |
                                     TraceLevels.Messages;

            _connection.TraceWriter = writer;
            return true;
        }

        /// <summary>
        /// Runs on the SignalR Closed event and does nothing if Stop was called or auto-reconnect
        /// is off. Otherwise it builds a fresh connection and detaches this handler from it while
        /// retrying, so closes during the retries do not re-enter this method. It reattaches the
        /// handler only after a start succeeds.
        /// </summary>
        private void ConnectionClosed()
        {
            if (_stoppedCalled)
            {
                return;
            }

            if (!_autoReconnectEnabled)
            {
                return;
            }

            // Stop sets _stoppedCalled and drops the old connection, and BuildNewConnection then
            // clears the flag again.
            Stop();

            try
            {
                BuildNewConnection().GetAwaiter().GetResult();
                _connection.Closed -= ConnectionClosed;
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not close connection to HNO");
                throw;
            }

            // Calls Start up to five times while it returns false, waiting 500, 1000, 2000, 4000
            // and 8000 ms after each failed attempt, and raises ConnectionRetriesExhausted if all
            // five fail.
            var start = new RetryHelper<bool>(Start, false);
            if (start.Value== false)
            {
                GivingUpConnectionRetriesExhausted();
            }
            else
            {
                _connection.Closed += ConnectionClosed;
            }
        }

        private void GivingUpConnectionRetriesExhausted()
        {
            ConnectionRetriesExhausted?.Invoke(this, null);
        }

        private void SignalrOnConnectionSlow()
        {
            ConnectionSlow?.Invoke(this, null);
        }

        private void SignalrConnectionOnStateChanged(StateChange stateChange)
        {
            ConnectionStateChanged?.Invoke(this,
                new AppHubConnectionStateChangedEventArgs(stateChange.NewState, stateChange.OldState));
        }

        /// <summary>
        /// Throws until BuildNewConnection has created the hub proxy, and again after Stop clears
        /// it. It returns this so registrations can be chained.
        /// </summary>
        public AppHubConnection RegisterEventHandler(string eventName, Action<dynamic> eventHandler)
        {
            if (_hub == null)
            {
                throw new InvalidOperationException("Can not register event due to Hub not being initialised");
            }
            _hub.On(eventName, eventHandler);
            return this;
        }
        

        /// <summary>
        /// Returns true only if the connection starts within 30 seconds on the configured
        /// transport. If called before BuildNewConnection or after Stop, _connection is null, and
        /// the general catch logs the resulting exception and returns false.
        /// </summary>
        public bool Start()
        {
            _stoppedCalled = false;

            try
            {
                FireNewConnectionStarting();

                _connection.TransportConnectTimeout = TimeSpan.FromSeconds(30);
                TimeSpan startTimeout = TimeSpan.FromSeconds(30);

                switch (_connectionProtocolType.Value)
                {
                    case ConnectionProtocol.Auto:
                        return _connection.Start().Wait(startTimeout);
                    case ConnectionProtocol.WebSocket:
                        return _connection.Start(new WebSocketTransport()).Wait(startTimeout);
                    case ConnectionProtocol.ServerSentEvents:
                        return _connection.Start(new ServerSentEventsTransport()).Wait(startTimeout);
                    case ConnectionProtocol.LongPolling:
                        return _connection.Start(new LongPollingTransport()).Wait(startTimeout);
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (AggregateException ag)
            {
                // HttpRequestException entries are logged and treated as handled, so Start falls
                // through to return false. Any other entry makes Handle throw a new
                // AggregateException out of Start.
                ag.Handle(e =>
                {
                    if (e is HttpRequestException)
                    {
                        if (e.InnerException != null)
                        {
                            Log.Error(e.InnerException,
                                "HttpRequestException in App Hub Connection (Inner Exception)");
                        }
                        else
                        {
                            Log.Error(e, "HttpRequestException in App Hub Connection");
                        }

                        return true;
                    }
                    else
                    {
                        Log.Error(e, "Exception in App Hub Connection");
                        return false;
                    }
                });
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not start AppHub Connection.");
                return false;
            }

            return false;
        }

        private void FireNewConnectionStarting()
        {
            NewConnectionStarting?.Invoke(this, null);
        }

        /// <summary>
        /// The flag is set first so that any Closed callback caused by this stop is ignored.
        /// Clearing the connection and proxy means Start and RegisterEventHandler need a new
        /// BuildNewConnection afterwards.
        /// </summary>
        public void Stop()
        {
            _stoppedCalled = true;

            if (_connection != null)
            {
                _connection.Stop(TimeSpan.FromSeconds(30));
            }

            _connection = null;
            _hub = null;
        }
    }
}
