// Stand-in for the GalsaLia Online server (API, file service, SignalR AppHub, feature flags, Seq) used for
// local runs and tests. This file holds the in-memory state: seed data, users, documents and templates with
// their content, locks, audits, edits, upload flows and feature flags.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalsaLiaServer;

public sealed class User
{
    public int Id { get; set; }
    public string Login { get; set; } = "";
    public string GivenName { get; set; } = "";
    public string FamilyName { get; set; } = "";
    public string Email { get; set; } = "";
    public string FullName => (GivenName + " " + FamilyName).Trim();
}

public sealed record Named(int Id, string Name);
public sealed record ClientRec(int Id, string Name, string? Code, string? EmailAddress);
public sealed record FilterRec(int Id, string Name, int? ParentId);
public sealed record StatusRec(int Id, string Name, string ShortName, bool IsDefault);

public sealed record FileSeed(int Id, string FileName, string? Description, int? ClientId, int[]? TeamIds, int[]? FilterIds,
    int? StatusId, bool HasMergeFields, DateTime? CreatedDate);

public sealed class SeedData
{
    public double DefaultLockHours { get; set; } = 8;
    public Named Firm { get; set; } = new(1, "Firm");
    public List<User> Users { get; set; } = [];
    public List<ClientRec> Clients { get; set; } = [];
    public List<Named> Teams { get; set; } = [];
    public Dictionary<string, List<FilterRec>> TeamFilters { get; set; } = [];
    public List<FilterRec> DocumentFilters { get; set; } = [];
    public List<FilterRec> TemplateFilters { get; set; } = [];
    public List<StatusRec> DocumentStatuses { get; set; } = [];
    public List<FileSeed> Documents { get; set; } = [];
    public List<FileSeed> Templates { get; set; } = [];
    public JsonObject Flags { get; set; } = [];
}

public sealed record Audit(string Action, int UserId, DateTime CreatedAt);
public sealed record Edit(int UserId, DateTime At, string How);

/// <summary>A document (Kind "documents", file type 2) or a template (Kind "templates", file type 1).</summary>
public sealed class Item
{
    public string Kind = "documents";
    public int Id;
    public string FileName = "";
    public string? Description;
    public int? ClientId;
    public int[] TeamIds = [], FilterIds = [];
    public int? StatusId;
    public bool HasMergeFields;
    public byte[] Content = [];
    public long Size;
    public DateTime CreatedDate, UpdatedDate;
    public int? CreatedBy;
    public int? LockHolder;
    public DateTime LockedAt, LockExpiresAt;
    public TimeSpan LockDuration;
    public readonly List<Audit> Audits = [];
    public readonly List<Edit> Edits = [];
    public readonly List<Audit> UploadSuccesses = [];
    public bool IsDocument => Kind == "documents";
    public int FileTypeId => IsDocument ? 2 : 1;
    public string Sha1 => Convert.ToHexString(SHA1.HashData(Content));
    public bool LockActive(DateTime now) => LockHolder != null && LockExpiresAt > now;
}

/// <summary>One chunked upload (flow.js style), filled by concurrent chunk posts.</summary>
public sealed class Flow
{
    public string Id = "";
    public int TotalChunks, FileDbId, UploadType, ClientId, UserId;
    public long TotalSize;
    public string FileName = "";
    public bool Committed;
    public DateTime Started = DateTime.UtcNow;
    public readonly ConcurrentDictionary<int, byte[]> Chunks = new();
    public bool Complete => Chunks.Count == TotalChunks && Enumerable.Range(1, TotalChunks).All(Chunks.ContainsKey);
}

public sealed class Store
{
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    public readonly object Gate = new();
    public readonly SeedData Seed;
    public readonly string WorkDir, SeedDir, SeqLogPath;
    public readonly Dictionary<string, User> Users = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<(string, int), Item> Items = [];
    public readonly Dictionary<string, int> RefreshSuggestions = new() { ["documents"] = 0, ["templates"] = 0 };
    public readonly Dictionary<string, List<int>> Created = new() { ["documents"] = [], ["templates"] = [] };
    public readonly ConcurrentDictionary<string, Flow> Flows = new(StringComparer.OrdinalIgnoreCase);
    public JsonObject Flags => Seed.Flags;
    public int SeqPosts, SeqEvents;
    private int _nextUserId;

    public Store(string seedDir, string workDir)
    {
        SeedDir = seedDir;
        WorkDir = workDir;
        Directory.CreateDirectory(Path.Combine(workDir, "files"));
        File.Copy(Path.Combine(seedDir, "data.json"), Path.Combine(workDir, "data.json"), true);
        foreach (var f in Directory.GetFiles(Path.Combine(seedDir, "files")))
            File.Copy(f, Path.Combine(workDir, "files", Path.GetFileName(f)), true);
        Seed = JsonSerializer.Deserialize<SeedData>(File.ReadAllText(Path.Combine(workDir, "data.json")), Json)
               ?? throw new InvalidOperationException("data.json is empty");
        foreach (var u in Seed.Users) Users[u.Login] = u;
        _nextUserId = Seed.Users.Select(u => u.Id).DefaultIfEmpty(500).Max() + 1;
        foreach (var (kind, seeds) in new[] { ("documents", Seed.Documents), ("templates", Seed.Templates) })
            foreach (var s in seeds)
            {
                var content = File.ReadAllBytes(Path.Combine(workDir, "files", s.FileName));
                var created = (s.CreatedDate ?? DateTime.UtcNow).ToUniversalTime();
                Items[(kind, s.Id)] = new Item
                {
                    Kind = kind, Id = s.Id, FileName = s.FileName, Description = s.Description,
                    ClientId = kind == "documents" ? s.ClientId : null, TeamIds = s.TeamIds ?? [], FilterIds = s.FilterIds ?? [],
                    StatusId = s.StatusId, HasMergeFields = s.HasMergeFields, Content = content, Size = content.Length,
                    CreatedDate = created, UpdatedDate = created, LockDuration = DefaultLock,
                };
            }
        SeqLogPath = Path.Combine(workDir, "seq-events.clef");
        File.WriteAllText(SeqLogPath, "");
    }

    public TimeSpan DefaultLock => TimeSpan.FromHours(Seed.DefaultLockHours);

    /// <summary>The user for a login; an unknown login becomes a new user (given name = login).</summary>
    public User UserFor(string login)
    {
        lock (Gate)
        {
            if (Users.TryGetValue(login, out var u)) return u;
            u = new User { Id = _nextUserId++, Login = login, GivenName = login, Email = login.Contains('@') ? login : "" };
            Users[login] = u;
            Console.WriteLine($"  new user '{login}' created with id {u.Id}");
            return u;
        }
    }

    public User? UserById(int? id)
    {
        lock (Gate) return id == null ? null : Users.Values.FirstOrDefault(u => u.Id == id);
    }

    public Item? Find(string kind, int id)
    {
        lock (Gate) return Items.GetValueOrDefault((Norm(kind), id));
    }

    /// <summary>"document", "Documents", "2" ... to "documents"; "template", "1" ... to "templates".</summary>
    public static string Norm(string kind) =>
        kind.ToLowerInvariant() is "template" or "templates" or "1" ? "templates" : "documents";

    public Item Create(string kind, string name, string? description, long size, User by)
    {
        lock (Gate)
        {
            var id = Items.Keys.Where(k => k.Item1 == kind).Select(k => k.Item2).DefaultIfEmpty(0).Max() + 1;
            var now = DateTime.UtcNow;
            var item = new Item
            {
                Kind = kind, Id = id, FileName = name, Description = description, Size = size,
                CreatedDate = now, UpdatedDate = now, CreatedBy = by.Id, LockDuration = DefaultLock,
            };
            Items[(kind, id)] = item;
            Created[kind].Add(id);
            return item;
        }
    }

    // ---- locks and history (callers hold Gate) ----

    /// <summary>Grants or refreshes the lock when nobody else holds an unexpired one; records an edit.</summary>
    public bool RequestLock(Item item, User user, string how)
    {
        var now = DateTime.UtcNow;
        if (item.LockActive(now) && item.LockHolder != user.Id) return false;
        GiveLock(item, user, how);
        return true;
    }

    public void GiveLock(Item item, User user, string how, TimeSpan? duration = null)
    {
        var now = DateTime.UtcNow;
        if (duration is { } d) item.LockDuration = d;
        if (!(item.LockActive(now) && item.LockHolder == user.Id)) item.LockedAt = now;
        item.LockHolder = user.Id;
        item.LockExpiresAt = now + item.LockDuration;
        item.Edits.Add(new Edit(user.Id, now, how));
    }

    /// <summary>True when released or nobody holds it; false when another user holds an unexpired lock.</summary>
    public bool RequestUnlock(Item item, User user)
    {
        if (item.LockActive(DateTime.UtcNow) && item.LockHolder != user.Id) return false;
        item.LockHolder = null;
        return true;
    }

    public object LockDetails(Item item)
    {
        var active = item.LockActive(DateTime.UtcNow);
        var holder = UserById(item.LockHolder);
        return new
        {
            DocumentId = item.Id,
            Locked = active,
            LockedAt = holder == null ? (DateTimeOffset?)null : new DateTimeOffset(item.LockedAt, TimeSpan.Zero),
            LockExpiresAt = holder == null ? (DateTimeOffset?)null : new DateTimeOffset(item.LockExpiresAt, TimeSpan.Zero),
            LockedBy = holder?.FullName,
        };
    }

    public object? LastUpload(Item item)
    {
        var a = item.Audits.LastOrDefault(x => x.Action == "Upload");
        return a == null ? null : new
        {
            a.Action, DocumentId = item.IsDocument ? item.Id : (int?)null,
            TemplateId = item.IsDocument ? (int?)null : item.Id, UserId = (int?)a.UserId, a.CreatedAt,
        };
    }

    /// <summary>The last edit by another user made after the caller's own last edit (or ever), else null.</summary>
    public object? LastEditor(Item item, User caller)
    {
        var mine = item.Edits.Where(e => e.UserId == caller.Id).Select(e => e.At).DefaultIfEmpty(DateTime.MinValue).Max();
        var e = item.Edits.LastOrDefault(x => x.UserId != caller.Id && x.At > mine);
        if (e == null) return null;
        var u = UserById(e.UserId)!;
        return new { UserId = u.Id, u.GivenName, u.FamilyName, EmailAddress = u.Email, EditedDateTime = e.At };
    }

    /// <summary>Makes uploaded bytes the item's content, with an upload audit and an edit by the uploader.</summary>
    public void Commit(Item item, byte[] bytes, string? fileName, User user)
    {
        var now = DateTime.UtcNow;
        item.Content = bytes;
        item.Size = bytes.Length;
        item.UpdatedDate = now;
        if (!string.IsNullOrWhiteSpace(fileName)) item.FileName = Path.GetFileName(fileName);
        item.Audits.Add(new Audit("Upload", user.Id, now));
        item.Edits.Add(new Edit(user.Id, now, "upload"));
        var dir = Path.Combine(WorkDir, "store", item.Kind, item.Id.ToString());
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, item.FileName), bytes);
    }

    public object Describe(Item i)
    {
        var now = DateTime.UtcNow;
        var holder = UserById(i.LockHolder);
        string? Login(int id) => UserById(id)?.Login;
        var text = i.Content.Length <= 4096 ? Encoding.UTF8.GetString(i.Content) : null;
        return new
        {
            i.Kind, i.Id, FileTypeId = i.FileTypeId, Name = i.FileName, i.Description, i.ClientId, i.TeamIds, i.FilterIds,
            i.StatusId, i.HasMergeFields, i.Sha1, i.Size, ContentLength = i.Content.Length, ContentText = text,
            i.CreatedDate, i.UpdatedDate, CreatedBy = i.CreatedBy is { } c ? Login(c) : null,
            Lock = holder == null ? null : new
            {
                Holder = holder.Login, HolderName = holder.FullName, LockedAt = i.LockedAt, ExpiresAt = i.LockExpiresAt,
                Expired = !i.LockActive(now),
            },
            LockDurationSeconds = i.LockDuration.TotalSeconds,
            UploadAudits = i.Audits.Select(a => new { a.Action, User = Login(a.UserId), a.UserId, a.CreatedAt }),
            Edits = i.Edits.Select(e => new { User = Login(e.UserId), e.UserId, e.At, e.How }),
            UploadSuccesses = i.UploadSuccesses.Select(a => new { User = Login(a.UserId), a.CreatedAt }),
        };
    }
}
