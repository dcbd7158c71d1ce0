// Stand-in for the GalsaLia Online server (API, file service, SignalR AppHub, feature flags, Seq) used for
// local runs and tests. This file holds the token check and the endpoints that the tray program calls: the
// GalsaLia Online API (lists, locks, history, new files) and the file service (information, download,
// chunked upload with commit and copy).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalsaLiaServer;

public static class Http
{
    /// <summary>Reads the user from "Authorization: Bearer JWT" or a raw "JWT" (file service). The JWT is not
    /// checked for a signature; its payload's sub is the login, and an exp in the past makes it unusable.</summary>
    public static User? Authenticate(HttpContext ctx, Store store, out string why)
    {
        why = "Missing Authorization header";
        var header = ctx.Request.Headers.Authorization.ToString().Trim();
        if (header.Length == 0) return null;
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : header;
        var parts = token.Split('.');
        why = "Authorization is not a JWT";
        if (parts.Length < 2) return null;
        try
        {
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            var payload = JsonNode.Parse(Convert.FromBase64String(b64))!.AsObject();
            var login = new[] { "sub", "preferred_username", "unique_name", "email" }
                .Select(k => payload[k]?.ToString()).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
            why = "The token has no sub";
            if (login == null) return null;
            if (payload["exp"] is JsonValue exp && exp.TryGetValue<double>(out var e) && DateTimeOffset.UtcNow.ToUnixTimeSeconds() > e)
            {
                why = "The token has expired";
                return null;
            }
            return store.UserFor(login.Trim());
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    public static User UserOf(HttpContext ctx) => (User)ctx.Items["user"]!;

    public static IResult Null => Results.Text("null", "application/json");

    public static async Task<T?> Body<T>(HttpContext ctx) where T : class
    {
        try { return await JsonSerializer.DeserializeAsync<T>(ctx.Request.Body, Store.Json); }
        catch (JsonException) { return null; }
    }
}

public sealed record CreateRequest(string? Name, string? Description, long Size, int[]? ClientIds, int[]? TeamIds,
    int[]? FilterIds, int? DocumentStatusId, int? FileStatusId, bool HasMergeFields);

public sealed record CopyRequest(int FirmId, int? ClientId, int? DocumentId, int? TemplateId, string? FileName, string? Sha1);

public static class Api
{
    public static void Map(WebApplication app, Store store)
    {
        var seed = store.Seed;
        IResult NotFound(string kind, int id) => Results.Text($"No {kind} {id}", statusCode: 404);
        IResult On(string kind, int id, Func<Item, IResult> f)
        {
            if (store.Find(kind, id) is not { } i) return NotFound(kind, id);
            lock (store.Gate) return f(i);
        }

        // ---- lists ----
        app.MapGet("/contacts", () => seed.Clients.Select(c => new { c.Id, c.Name, c.Code }));
        app.MapGet("/contacts/{id:int}/emailaddress", (int id) =>
            seed.Clients.FirstOrDefault(c => c.Id == id) is { } c ? Results.Json(new { c.EmailAddress }) : NotFound("client", id));
        app.MapGet("/breeze/documents/teams", () => seed.Teams);
        app.MapGet("/documents/filters", () => seed.DocumentFilters);
        app.MapGet("/templates/filters", () => seed.TemplateFilters);
        app.MapGet("/teams/filters/{teamId:int}", (int teamId) =>
            seed.Teams.Any(t => t.Id == teamId)
                ? Results.Json(seed.TeamFilters.GetValueOrDefault(teamId.ToString()) ?? [])
                : NotFound("team", teamId));
        app.MapGet("/documents/availablestatus", () => seed.DocumentStatuses);
        app.MapGet("/api/user/GetFirm", () => seed.Firm);

        foreach (var kind in new[] { "documents", "templates" })
        {
            var one = kind[..^1];

            // ---- locks ----
            app.MapGet($"/{kind}/{{id:int}}/lockedbyme", (int id, HttpContext ctx) =>
                On(kind, id, i => Results.Json(i.LockActive(DateTime.UtcNow) && i.LockHolder == Http.UserOf(ctx).Id)));
            app.MapGet($"/{kind}/{{id:int}}/lockdetails", (int id) =>
                On(kind, id, i => Results.Json(store.LockDetails(i))));
            app.MapPost($"/{kind}/{{id:int}}/requestlock", (int id, HttpContext ctx) =>
                On(kind, id, i => Results.Json(store.RequestLock(i, Http.UserOf(ctx), "requestlock"))));
            app.MapPost($"/{kind}/{{id:int}}/requestunlock", (int id, HttpContext ctx) =>
                On(kind, id, i => Results.Json(store.RequestUnlock(i, Http.UserOf(ctx)))));
            app.MapGet($"/{kind}/suggestFileListRefresh", () =>
            {
                lock (store.Gate) store.RefreshSuggestions[kind]++;
                return Results.Ok();
            });

            // ---- history ----
            app.MapGet($"/api/audits/{kind}/{{id:int}}/getlast/upload", (int id) =>
                On(kind, id, i => store.LastUpload(i) is { } a ? Results.Json(a) : Http.Null));
            app.MapGet($"/edit/{one}/{{id:int}}/lasteditordetails", (int id, HttpContext ctx) =>
                On(kind, id, i => store.LastEditor(i, Http.UserOf(ctx)) is { } e ? Results.Json(e) : Http.Null));

            // ---- new files ----
            app.MapPost($"/{kind}/create", async (HttpContext ctx) =>
            {
                var req = await Http.Body<CreateRequest>(ctx);
                if (req == null) return Results.Text("The request body must be a JSON object", statusCode: 400);
                if (string.IsNullOrWhiteSpace(req.Name)) return Results.Text("Name is required", statusCode: 400);
                if (Invalid(req, kind) is { } problem) return Results.Text(problem, statusCode: 400);
                var i = store.Create(kind, req.Name.Trim(), req.Description, req.Size, Http.UserOf(ctx));
                lock (store.Gate)
                {
                    i.ClientId = req.ClientIds?.FirstOrDefault() is > 0 and var cid ? cid : null;
                    i.TeamIds = req.TeamIds ?? [];
                    i.FilterIds = req.FilterIds ?? [];
                    i.StatusId = req.DocumentStatusId;
                    i.HasMergeFields = req.HasMergeFields;
                }
                Console.WriteLine($"  created {one} {i.Id} '{i.FileName}' for {Http.UserOf(ctx).Login}");
                var dto = new { i.Id, Name = i.FileName };
                return kind == "documents" ? Results.Json(new[] { dto }) : Results.Json(dto);
            });
            app.MapPost($"/{kind}/recorduploadsuccess/{{id:int}}", (int id, HttpContext ctx) => On(kind, id, i =>
            {
                i.UploadSuccesses.Add(new Audit("UploadSuccess", Http.UserOf(ctx).Id, DateTime.UtcNow));
                return Results.Ok();
            }));
        }

        string? Invalid(CreateRequest r, string kind)
        {
            string? Missing<T>(string what, int[]? ids, IEnumerable<T> known, Func<T, int> id) =>
                ids?.FirstOrDefault(x => !known.Any(k => id(k) == x)) is int bad && ids.Contains(bad) ? $"Unknown {what} id {bad}" : null;
            var filters = kind == "documents" ? seed.DocumentFilters.Concat(seed.TeamFilters.Values.SelectMany(f => f)) : seed.TemplateFilters;
            return Missing("filter", r.FilterIds, filters, f => f.Id)
                   ?? (kind == "templates" ? null
                       : Missing("client", r.ClientIds, seed.Clients, c => c.Id)
                         ?? Missing("team", r.TeamIds, seed.Teams, t => t.Id)
                         ?? Missing("document status", r.DocumentStatusId is { } s ? [s] : null, seed.DocumentStatuses, x => x.Id));
        }

        // ---- file service ----
        IResult Information(string kind, string? idText)
        {
            if (!int.TryParse(idText, out var id)) return Results.Text("Missing or bad id", statusCode: 400);
            return On(kind, id, i => Results.Json(new
            {
                FileId = i.Id, i.FileName, i.Size, i.Description, i.Sha1, i.CreatedDate, i.UpdatedDate,
                ClientId = i.IsDocument ? i.ClientId ?? -1 : -1,
            }));
        }
        app.MapGet("/Management/GetDocumentInformation", (HttpContext ctx) => Information("documents", ctx.Request.Query["documentId"]));
        app.MapGet("/Management/GetTemplateInformation", (HttpContext ctx) => Information("templates", ctx.Request.Query["templateId"]));

        app.MapGet("/download/DownloadFile", (HttpContext ctx) =>
        {
            int type, id;
            try
            {
                var o = JsonNode.Parse(ctx.Request.Query["jsonData"].ToString())!;
                type = (int)o["FileTypeId"]!;
                id = (int)o["FileId"]!;
            }
            catch (Exception) { return Results.Text("jsonData must be {\"FileTypeId\":1|2,\"FileId\":N}", statusCode: 400); }
            if (type is not (1 or 2)) return Results.Text("FileTypeId must be 1 (template) or 2 (document)", statusCode: 400);
            var kind = type == 1 ? "templates" : "documents";
            return On(kind, id, i => Results.Bytes(i.Content, "application/octet-stream", i.FileName));
        });

        app.MapPost("/api/files/chunks", async (HttpContext ctx) =>
        {
            if (!ctx.Request.HasFormContentType) return Results.Text("Expected multipart/form-data", statusCode: 400);
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files["sendfile"];
            string F(string k) => form[k].ToString();
            if (file == null) return Results.Text("Missing file part 'sendfile'", statusCode: 400);
            if (!int.TryParse(F("flowTotalChunks"), out var total) || !int.TryParse(F("flowChunkNumber"), out var number)
                || !long.TryParse(F("flowChunkSize"), out var chunkSize) || !long.TryParse(F("flowTotalSize"), out var totalSize)
                || !int.TryParse(F("fileDbId"), out var dbId) || !int.TryParse(F("uploadType"), out var type)
                || !int.TryParse(F("clientId"), out var clientId) || F("flowIdentifier").Length == 0)
                return Results.Text("Missing or bad flow fields", statusCode: 400);
            if (total < 1 || number < 1 || number > total) return Results.Text($"Chunk {number} of {total} is out of range", statusCode: 400);
            if (type is not (1 or 2)) return Results.Text("uploadType must be 1 (template) or 2 (document)", statusCode: 400);
            if (store.Find(type == 1 ? "templates" : "documents", dbId) == null) return Results.Text($"No file {dbId} of type {type}", statusCode: 400);
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var bytes = ms.ToArray();
            if (bytes.Length != chunkSize) return Results.Text($"Chunk has {bytes.Length} bytes, flowChunkSize says {chunkSize}", statusCode: 400);
            var flow = store.Flows.GetOrAdd(F("flowIdentifier"), fid => new Flow
            {
                Id = fid, TotalChunks = total, TotalSize = totalSize, FileDbId = dbId, UploadType = type, ClientId = clientId,
                FileName = F("flowFilename"), UserId = Http.UserOf(ctx).Id,
            });
            if (flow.TotalChunks != total || flow.TotalSize != totalSize || flow.FileDbId != dbId || flow.UploadType != type)
                return Results.Text("The chunk does not match the other chunks of its flow", statusCode: 400);
            flow.Chunks[number] = bytes;
            return Results.Json(new { FlowIdentifier = flow.Id, Chunk = number, Received = flow.Chunks.Count, flow.TotalChunks });
        });

        app.MapPost("/api/files/{flow}/commit", (string flow) =>
        {
            if (!store.Flows.TryGetValue(flow, out var f)) return Results.Text($"No chunks received for flow {flow}", statusCode: 400);
            if (!f.Complete) return Results.Text($"Flow {flow} has {f.Chunks.Count} of {f.TotalChunks} chunks", statusCode: 400);
            f.Committed = true;
            return Results.Json(new { FlowIdentifier = f.Id, f.TotalChunks, f.TotalSize });
        });

        app.MapPost("/api/files/{flow}/copy", async (string flow, HttpContext ctx) =>
        {
            var req = await Http.Body<CopyRequest>(ctx);
            if (req == null) return Results.Text("The request body must be a JSON object", statusCode: 400);
            if (!store.Flows.TryGetValue(flow, out var f)) return Results.Text($"No chunks received for flow {flow}", statusCode: 400);
            if (!f.Complete) return Results.Text($"Flow {flow} has {f.Chunks.Count} of {f.TotalChunks} chunks", statusCode: 400);
            if ((req.DocumentId == null) == (req.TemplateId == null)) return Results.Text("Give exactly one of DocumentId and TemplateId", statusCode: 400);
            var (kind, id) = req.DocumentId is { } d ? ("documents", d) : ("templates", req.TemplateId!.Value);
            if (f.FileDbId != id || f.UploadType != (kind == "templates" ? 1 : 2))
                return Results.Text($"Flow {flow} was uploaded for file {f.FileDbId} of type {f.UploadType}", statusCode: 400);
            if (req.FirmId != store.Seed.Firm.Id) return Results.Text($"Unknown firm {req.FirmId}", statusCode: 400);
            if (store.Find(kind, id) is not { } item) return NotFound(kind, id);
            var bytes = Enumerable.Range(1, f.TotalChunks).SelectMany(n => f.Chunks[n]).ToArray();
            if (bytes.Length != f.TotalSize) return Results.Text($"Assembled {bytes.Length} bytes, flowTotalSize says {f.TotalSize}", statusCode: 400);
            var sha1 = Convert.ToHexString(SHA1.HashData(bytes));
            if (!string.Equals(sha1, req.Sha1, StringComparison.OrdinalIgnoreCase))
                return Results.Text($"SHA-1 mismatch: the assembled file has {sha1}, the request says {req.Sha1}", statusCode: 400);
            var user = Http.UserOf(ctx);
            lock (store.Gate) store.Commit(item, bytes, req.FileName, user);
            store.Flows.TryRemove(flow, out _);
            Console.WriteLine($"  {kind[..^1]} {id} now {bytes.Length} bytes, SHA-1 {sha1}, uploaded by {user.Login}");
            return Results.Json(new { FileId = id, item.FileName, Size = bytes.Length, Sha1 = sha1 });
        });
    }
}
