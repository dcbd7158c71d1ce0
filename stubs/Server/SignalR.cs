// Stand-in for the GalsaLia Online server (API, file service, SignalR AppHub, feature flags, Seq) used for
// local runs and tests. This file speaks the ASP.NET SignalR 2 protocol (long polling only) for the hub
// "AppHub" at /signalr, as the Microsoft.AspNet.SignalR.Client 2.4.2 .NET client uses it.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalsaLiaServer;

public sealed class HubConn
{
    public string Id = "", Token = "", Device = "";
    public User User = null!;
    public bool Connected;
    public long Cursor;
    public int Polls;
    public DateTime Created = DateTime.UtcNow, LastSeen = DateTime.UtcNow;
    public readonly Queue<JsonObject> Pending = new();
    public TaskCompletionSource<bool>? Waiter;
}

public sealed class AppHub
{
    public const string HubName = "AppHub";
    /// <summary>
    /// A poll is held for at most 20 seconds here, although negotiate advertises a 110-second
    /// ConnectionTimeout, which is how long ASP.NET SignalR keeps a long poll open.
    /// </summary>
    public static readonly TimeSpan PollHold = TimeSpan.FromSeconds(20), DropAfter = TimeSpan.FromSeconds(60);
    private readonly ConcurrentDictionary<string, HubConn> _conns = new();
    private readonly Timer _sweeper;
    private volatile bool _stopping;

    public AppHub() => _sweeper = new Timer(_ => Sweep(), null, 5000, 5000);

    public IEnumerable<HubConn> Connections => _conns.Values;

    /// <summary>Queues a hub message to every connected connection of the user; returns how many got it.</summary>
    public int Send(User user, string method, params object[] args)
    {
        var n = 0;
        foreach (var c in _conns.Values.Where(c => c.User.Id == user.Id && c.Connected))
            lock (c)
            {
                var a = new JsonArray(args.Select(x => JsonSerializer.SerializeToNode(x)).ToArray());
                c.Pending.Enqueue(new JsonObject { ["H"] = HubName, ["M"] = method, ["A"] = a });
                c.Waiter?.TrySetResult(true);
                n++;
            }
        return n;
    }

    /// <summary>On shutdown: answer every held poll at once so the clients move on to reconnecting.</summary>
    public void ReleaseAll()
    {
        _stopping = true;
        foreach (var c in _conns.Values) lock (c) c.Waiter?.TrySetResult(false);
    }

    private void Sweep()
    {
        var now = DateTime.UtcNow;
        foreach (var c in _conns.Values)
            lock (c)
                if (c.Polls == 0 && now - c.LastSeen > DropAfter && _conns.TryRemove(c.Token, out _))
                    Console.WriteLine($"  signalr: dropped idle connection {c.Id} of {c.User.Login}");
    }

    private static IResult Json(object o) => Results.Text(o is JsonNode n ? n.ToJsonString() : JsonSerializer.Serialize(o), "application/json");

    private static JsonObject Drain(HubConn c)
    {
        var m = new JsonArray();
        while (c.Pending.Count > 0) { m.Add(c.Pending.Dequeue()); c.Cursor++; }
        return new JsonObject { ["C"] = c.Cursor.ToString(), ["M"] = m };
    }

    /// <summary>Finds the connection of a token; a well-formed token of the caller that is no longer known
    /// (dropped, or issued before a restart) is taken up again, as a real SignalR server accepts any token it
    /// can decrypt.</summary>
    private HubConn? Lookup(HttpContext ctx, User user, out IResult? error)
    {
        error = null;
        var token = ctx.Request.Query["connectionToken"].ToString();
        if (string.IsNullOrEmpty(token)) { error = Results.Text("Missing connectionToken", statusCode: 400); return null; }
        if (_conns.TryGetValue(token, out var c))
        {
            if (c.User.Id == user.Id) return c;
            error = Results.Text("The connection token belongs to another user", statusCode: 403); return null;
        }
        var parts = token.Split(':', 2);
        if (parts.Length != 2 || !string.Equals(parts[1], user.Login, StringComparison.OrdinalIgnoreCase))
        {
            error = Results.Text("Unrecognized user identity. The user identity cannot change during an active SignalR connection.", statusCode: 403);
            return null;
        }
        c = new HubConn { Id = parts[0], Token = token, User = user };
        return _conns.GetOrAdd(token, c);
    }

    private static IResult? CheckRequest(HttpContext ctx, bool needTransport = true)
    {
        var q = ctx.Request.Query;
        // Every transport except longPolling is turned away here, unlike ASP.NET SignalR 2, which
        // also serves webSockets, serverSentEvents and foreverFrame; negotiate below also always
        // answers TryWebSockets false.
        if (needTransport && !string.Equals(q["transport"], "longPolling", StringComparison.OrdinalIgnoreCase))
            return Results.Text($"Transport '{q["transport"]}' is not supported; this server offers longPolling only", statusCode: 400);
        var data = q["connectionData"].ToString();
        if (data.Length > 0)
        {
            try
            {
                var hubs = JsonNode.Parse(data)!.AsArray().Select(h => h!["name"]?.ToString() ?? h["Name"]?.ToString());
                var bad = hubs.FirstOrDefault(h => !string.Equals(h, HubName, StringComparison.OrdinalIgnoreCase));
                if (bad != null) return Results.Text($"'{bad}' Hub could not be resolved.", statusCode: 400);
            }
            catch (Exception) { return Results.Text("Bad connectionData", statusCode: 400); }
        }
        return null;
    }

    public void Map(WebApplication app)
    {
        var g = app.MapGroup("/signalr");

        g.MapMethods("/negotiate", ["GET", "POST"], (HttpContext ctx) =>
        {
            if (CheckRequest(ctx, false) is { } bad) return bad;
            var user = Http.UserOf(ctx);
            var id = Guid.NewGuid().ToString();
            // The connection token is the connection id and the login joined by a colon in plain
            // text, unlike ASP.NET SignalR, which encrypts the token it hands out.
            var c = new HubConn { Id = id, Token = id + ":" + user.Login, User = user, Device = ctx.Request.Query["device"].ToString() };
            _conns[c.Token] = c;
            var proto = ctx.Request.Query["clientProtocol"].ToString();
            return Json(new
            {
                Url = "/signalr", ConnectionToken = c.Token, ConnectionId = id, KeepAliveTimeout = (double?)null,
                DisconnectTimeout = 30.0, ConnectionTimeout = 110.0, TryWebSockets = false,
                ProtocolVersion = proto.Length > 0 ? proto : "2.1", TransportConnectTimeout = 5.0, LongPollDelay = 0.0,
            });
        });

        g.MapMethods("/connect", ["GET", "POST"], (HttpContext ctx) =>
        {
            if (CheckRequest(ctx) is { } bad) return bad;
            var c = Lookup(ctx, Http.UserOf(ctx), out var err);
            if (c == null) return err!;
            lock (c)
            {
                c.Connected = true;
                c.LastSeen = DateTime.UtcNow;
                var r = Drain(c);
                r["S"] = 1;
                Console.WriteLine($"  signalr: {c.User.Login} connected ({c.Id}, {c.Device})");
                return Json(r);
            }
        });

        g.MapMethods("/start", ["GET", "POST"], (HttpContext ctx) =>
        {
            if (CheckRequest(ctx) is { } bad) return bad;
            return Lookup(ctx, Http.UserOf(ctx), out var err) == null ? err! : Json(new { Response = "started" });
        });

        g.MapMethods("/poll", ["GET", "POST"], (Delegate)Poll);
        g.MapMethods("/reconnect", ["GET", "POST"], (Delegate)Poll);
        g.MapMethods("/ping", ["GET", "POST"], () => Json(new { Response = "pong" }));

        g.MapPost("/send", async (HttpContext ctx) =>
        {
            if (CheckRequest(ctx) is { } bad) return bad;
            if (Lookup(ctx, Http.UserOf(ctx), out var err) == null) return err!;
            string? invocationId = null;
            if (ctx.Request.HasFormContentType)
            {
                var form = await ctx.Request.ReadFormAsync();
                try { invocationId = JsonNode.Parse(form["data"].ToString())?["I"]?.ToString(); } catch (Exception) { }
            }
            // No hub method is run, and the reply only echoes the invocation id (or "0"), unlike
            // ASP.NET SignalR, which invokes the named hub method and returns its result or error.
            return Json(new { I = invocationId ?? "0" });
        });

        g.MapMethods("/abort", ["GET", "POST"], (HttpContext ctx) =>
        {
            var token = ctx.Request.Query["connectionToken"].ToString();
            if (_conns.TryRemove(token, out var c))
                lock (c) { c.Connected = false; c.Waiter?.TrySetResult(false); }
            if (c != null) Console.WriteLine($"  signalr: {c.User.Login} aborted ({c.Id})");
            return Results.Ok();
        });
    }

    private async Task<IResult> Poll(HttpContext ctx)
    {
        if (CheckRequest(ctx) is { } bad) return bad;
        var c = Lookup(ctx, Http.UserOf(ctx), out var err);
        if (c == null) return err!;
        if (_stopping) return Results.Text("The server is shutting down", statusCode: 503);
        TaskCompletionSource<bool> tcs;
        lock (c)
        {
            c.Connected = true;
            c.LastSeen = DateTime.UtcNow;
            if (c.Pending.Count > 0) return Json(Drain(c));
            c.Waiter?.TrySetResult(false); // a newer poll releases the one still held
            tcs = c.Waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            c.Polls++;
        }
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
        await Task.WhenAny(tcs.Task, Task.Delay(PollHold, cts.Token));
        cts.Cancel();
        lock (c)
        {
            c.Polls--;
            c.LastSeen = DateTime.UtcNow;
            if (c.Waiter == tcs) c.Waiter = null;
            if (ctx.RequestAborted.IsCancellationRequested) return Results.Empty;
            // Released by a newer poll or by abort: answer without taking the queued messages.
            if (tcs.Task.IsCompleted && !tcs.Task.Result)
                return Json(new JsonObject { ["C"] = c.Cursor.ToString(), ["M"] = new JsonArray() });
            return Json(Drain(c));
        }
    }
}
