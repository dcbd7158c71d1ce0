// Stand-in for the GalsaLia Online server (API, file service, SignalR AppHub, feature flags, Seq) used for
// local runs and tests. This file starts it: options, working folder, bearer-token check, request log,
// feature flags, the Seq endpoint and the web application's own actions under /webapp/.
//
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 [--workdir DIR] [--seed DIR]
//
// --seed is the folder holding data.json and files/ (default: the build output, a copy of stubs/Server).
// --workdir (or GALSALIA_SERVER_WORKDIR) is where the seed is copied and the Seq log written; default a new
// folder /tmp/galsalia-server/<yyyyMMdd-HHmmss>-<pid>. Nothing is ever written back to the seed folder.
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalsaLiaServer;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
builder.Logging.AddFilter("Microsoft", LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 256 * 1024 * 1024);

var seedDir = Path.GetFullPath(builder.Configuration["seed"] ?? AppContext.BaseDirectory);
var workDir = builder.Configuration["workdir"] ?? Environment.GetEnvironmentVariable("GALSALIA_SERVER_WORKDIR")
    ?? Path.Combine(Path.GetTempPath(), "galsalia-server", $"{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}");
workDir = Path.GetFullPath(workDir);
var guard = new DirectoryInfo(seedDir);
while (guard.Parent != null && !File.Exists(Path.Combine(guard.FullName, "Server.csproj"))) guard = guard.Parent;
foreach (var forbidden in new[] { seedDir, guard.Parent == null ? seedDir : guard.FullName })
    if ((workDir + "/").StartsWith(forbidden.TrimEnd('/') + "/"))
        throw new InvalidOperationException($"--workdir {workDir} is inside {forbidden}; pick a folder outside the repository");

var store = new Store(seedDir, workDir);
var hub = new AppHub();
builder.Services.AddSingleton(store);
builder.Host.ConfigureHostOptions(o => o.ShutdownTimeout = TimeSpan.FromSeconds(3));
var app = builder.Build();
app.Lifetime.ApplicationStopping.Register(hub.ReleaseAll);

Console.WriteLine("GalsaLia Online server stand-in");
Console.WriteLine($"  seed:    {seedDir}");
Console.WriteLine($"  workdir: {workDir}");
Console.WriteLine($"  seq log: {store.SeqLogPath}");
foreach (var u in store.Users.Values) Console.WriteLine($"  user {u.Login,-8} id {u.Id}  {u.FullName} <{u.Email}>");
foreach (var i in store.Items.Values) Console.WriteLine($"  {i.Kind[..^1],-8} {i.Id}  {i.FileName} ({i.Size} bytes, client {i.ClientId?.ToString() ?? "-"})");

// Request log, and the bearer token check for everything but /webapp/, the flags file and Seq.
app.Use(async (ctx, next) =>
{
    var sw = Stopwatch.StartNew();
    var path = ctx.Request.Path.Value ?? "/";
    var open = path.StartsWith("/webapp", StringComparison.OrdinalIgnoreCase)
               || path.StartsWith("/autoupdate/", StringComparison.OrdinalIgnoreCase)
               || path.StartsWith("/api/events", StringComparison.OrdinalIgnoreCase);
    string who = "-";
    try
    {
        if (!open)
        {
            var user = Http.Authenticate(ctx, store, out var why);
            if (user == null)
            {
                ctx.Response.StatusCode = 401;
                await ctx.Response.WriteAsync(why);
                return;
            }
            ctx.Items["user"] = user;
            who = user.Login;
        }
        await next();
    }
    finally
    {
        var query = string.Join("&", ctx.Request.Query.Where(q => q.Key is not ("connectionToken" or "connectionData" or "clientProtocol"))
            .Select(q => q.Key + "=" + q.Value));
        var target = path + (query.Length > 0 ? "?" + query : "");
        if (target.Length > 140) target = target[..137] + "...";
        Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {ctx.Request.Method,-4} {target} -> {ctx.Response.StatusCode} {sw.ElapsedMilliseconds}ms {who}");
    }
});

Api.Map(app, store);
hub.Map(app);

// ---- feature flags (the AutoUpdate version.json file) ----
app.MapGet("/autoupdate/version.json", () => { lock (store.Gate) return Results.Text(store.Flags.ToJsonString(), "application/json"); });

// ---- Seq: the Serilog Seq sink posts compact JSON lines (or {"Events":[...]}) here ----
app.MapPost("/api/events/raw", async (HttpContext ctx) =>
{
    var body = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
    var lines = new List<string>();
    try
    {
        if (body.TrimStart().StartsWith('{') && JsonNode.Parse(body) is JsonObject o && o["Events"] is JsonArray ev)
            lines.AddRange(ev.Select(e => e!.ToJsonString()));
    }
    catch (JsonException) { }
    if (lines.Count == 0) lines.AddRange(body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    lock (store.SeqLogPath)
    {
        File.AppendAllLines(store.SeqLogPath, lines);
        store.SeqPosts++;
        store.SeqEvents += lines.Count;
    }
    return Results.Json(new { MinimumLevelAccepted = (string?)null }, statusCode: 201);
});

// ---- the web application's own actions (no token; the acting user is ?user=LOGIN) ----
var web = app.MapGroup("/webapp");
foreach (var kind in new[] { "documents", "templates" })
{
    var singular = kind == "documents" ? "Document" : "Template";
    web.MapPost($"/{kind}/{{id:int}}/edit", (int id, HttpContext ctx) => GiveAndSend(kind, id, ctx, $"Edit{singular}Request"));
    if (kind == "documents")
        web.MapPost("/documents/{id:int}/email", (int id, HttpContext ctx) => GiveAndSend(kind, id, ctx, "EmailDocumentRequest"));

    web.MapPost($"/{kind}/{{id:int}}/takelock", (int id, HttpContext ctx) => On(kind, id, item =>
    {
        if (WebUser(ctx) is not { } user) return Results.Text("Give the user as ?user=LOGIN", statusCode: 400);
        store.GiveLock(item, user, "takelock", Duration(ctx));
        return Results.Json(store.LockDetails(item));
    }));
    web.MapPost($"/{kind}/{{id:int}}/removelock", (int id) => On(kind, id, item =>
    {
        var had = store.UserById(item.LockHolder)?.Login;
        item.LockHolder = null;
        return Results.Json(new { Removed = had != null, From = had });
    }));
    web.MapPost($"/{kind}/{{id:int}}/expirelock", (int id) => On(kind, id, item =>
    {
        if (item.LockHolder == null) return Results.Text("Nobody holds a lock on it", statusCode: 409);
        item.LockExpiresAt = DateTime.UtcNow.AddSeconds(-1);
        return Results.Json(store.LockDetails(item));
    }));
    web.MapGet($"/{kind}/{{id:int}}", (int id) => On(kind, id, item => Results.Json(store.Describe(item))));
    web.MapGet($"/{kind}/{{id:int}}/content", (int id) => On(kind, id, item => Results.Bytes(item.Content, "application/octet-stream", item.FileName)));
}

web.MapGet("/state", () =>
{
    lock (store.Gate)
        return Results.Json(new
        {
            store.WorkDir, SeedDir = store.SeedDir, SeqLogPath = store.SeqLogPath, store.SeqPosts, store.SeqEvents,
            store.Seed.Firm,
            Users = store.Users.Values.Select(u => new
            {
                u.Login, u.Id, u.GivenName, u.FamilyName, u.Email,
                Connections = hub.Connections.Count(c => c.User.Id == u.Id && c.Connected),
            }),
            Connections = hub.Connections.Select(c => new { c.Id, User = c.User.Login, c.Device, c.Connected, Polling = c.Polls > 0, Pending = c.Pending.Count, c.LastSeen }),
            store.RefreshSuggestions,
            CreatedDocuments = store.Created["documents"], CreatedTemplates = store.Created["templates"],
            UploadsInProgress = store.Flows.Values.Select(f => new { f.Id, f.FileDbId, f.UploadType, Received = f.Chunks.Count, f.TotalChunks, f.Committed }),
            Documents = store.Items.Values.Where(i => i.IsDocument).Select(store.Describe),
            Templates = store.Items.Values.Where(i => !i.IsDocument).Select(store.Describe),
            Flags = JsonNode.Parse(store.Flags.ToJsonString()),
        });
});

web.MapPost("/flags/{track}", async (string track, HttpContext ctx) =>
{
    JsonObject patch;
    try { patch = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject ?? throw new JsonException(); }
    catch (JsonException) { return Results.Text("Send a JSON object, e.g. {\"IdentityEnabled\":true}", statusCode: 400); }
    lock (store.Gate)
    {
        var name = store.Flags.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, track, StringComparison.OrdinalIgnoreCase)) ?? track;
        if (store.Flags[name] is not JsonObject section) store.Flags[name] = section = [];
        foreach (var (k, v) in patch) section[k] = v?.DeepClone();
        return Results.Text(section.ToJsonString(), "application/json");
    }
});

app.Run();

IResult On(string kind, int id, Func<Item, IResult> f)
{
    if (store.Find(kind, id) is not { } item) return Results.Text($"No {kind} {id}", statusCode: 404);
    lock (store.Gate) return f(item);
}

User? WebUser(HttpContext ctx) =>
    ctx.Request.Query["user"].ToString() is { Length: > 0 } login ? store.UserFor(login) : null;

// Lock duration for this lock: ?seconds=N or ?minutes=N or ?hours=N (the item keeps it for later refreshes).
TimeSpan? Duration(HttpContext ctx)
{
    var q = ctx.Request.Query;
    if (double.TryParse(q["seconds"], out var s)) return TimeSpan.FromSeconds(s);
    if (double.TryParse(q["minutes"], out var m)) return TimeSpan.FromMinutes(m);
    if (double.TryParse(q["hours"], out var h)) return TimeSpan.FromHours(h);
    return null;
}

// The web application's edit/email button: lock for the user (409 if another user holds it), record an
// edit, then send the request to every SignalR connection of that user. Answers 200 with Delivered = the
// number of connections that got it (0 when the user has none connected; the lock is still given).
IResult GiveAndSend(string kind, int id, HttpContext ctx, string message)
{
    var item = store.Find(kind, id);
    if (item == null) return Results.Text($"No {kind} {id}", statusCode: 404);
    if (WebUser(ctx) is not { } user) return Results.Text("Give the user as ?user=LOGIN", statusCode: 400);
    object details;
    lock (store.Gate)
    {
        var now = DateTime.UtcNow;
        if (item.LockActive(now) && item.LockHolder != user.Id)
            return Results.Text($"Locked by {store.UserById(item.LockHolder)?.FullName} until {item.LockExpiresAt:O}", statusCode: 409);
        store.GiveLock(item, user, message, Duration(ctx));
        details = store.LockDetails(item);
    }
    var delivered = hub.Send(user, message, id);
    return Results.Json(new { Delivered = delivered, User = user.Login, Message = message, Id = id, Lock = details });
}
