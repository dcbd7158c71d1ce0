/*
 * Lists the connection transport choices. Auto is the first member, so it is also the default
 * value.
 */
namespace CalroLia.Features.SignalR
{
    public enum ConnectionProtocol
    {
        Auto,
        WebSocket,
        ServerSentEvents,
        LongPolling
    }
}
