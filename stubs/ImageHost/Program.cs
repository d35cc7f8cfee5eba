// ImageHost: a stand-in for RalteVio's image host, written for running and testing RalteVio here.
// It does the host's real work for the routes RalteVio calls (upload, delete, version check,
// admin app login) and serves the stored images; every answer follows from what was stored and
// the command-line settings.
//
//   dotnet stubs/ImageHost/bin/Debug/net10.0/ImageHost.dll --urls http://127.0.0.1:PORT
//       [--data DIR] [--app-version 1.2.0] [--download-url URL] [--admin-password SECRET]
//       [--max-bytes N] [--rate-limit N]

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Http.Features;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
string dataDir = Path.GetFullPath(cfg["data"] is { Length: > 0 } d ? d : "imagehost-data");
string? appVersion = NullIfEmpty(cfg["app-version"]);
string? downloadUrl = NullIfEmpty(cfg["download-url"]);
string? adminPassword = NullIfEmpty(cfg["admin-password"]);
long maxBytes = long.TryParse(cfg["max-bytes"], out var mb) && mb > 0 ? mb : 32L * 1024 * 1024;
int rateLimit = int.TryParse(cfg["rate-limit"], out var rl) && rl > 0 ? rl : 0;

// Default console logging, trimmed to the request start/finish lines plus warnings and errors.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.AspNetCore.Hosting.Diagnostics", LogLevel.Information);
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = maxBytes);
builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = maxBytes);
builder.Services.AddRateLimiter(o =>
{
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    o.OnRejected = (ctx, ct) => new ValueTask(ctx.HttpContext.Response.WriteAsJsonAsync(
        new { ok = false, error = "Çok fazla yükleme. Lütfen biraz bekleyin." }, ct));
    if (rateLimit > 0)
        o.AddFixedWindowLimiter("upload", w =>
        {
            w.PermitLimit = rateLimit;
            w.Window = TimeSpan.FromMinutes(1);
            w.QueueLimit = 0;
        });
});

var app = builder.Build();
app.UseRateLimiter();

try { Directory.CreateDirectory(dataDir); }
catch (Exception e) { app.Logger.LogWarning("Data folder {Dir} cannot be created: {Msg}", dataDir, e.Message); }

var storeLock = new object();
var adminTokens = new ConcurrentDictionary<string, DateTimeOffset>();
var fileJson = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
var expiries = new Dictionary<string, TimeSpan?>
{
    ["never"] = null, ["10m"] = TimeSpan.FromMinutes(10), ["1h"] = TimeSpan.FromHours(1),
    ["1d"] = TimeSpan.FromDays(1), ["7d"] = TimeSpan.FromDays(7), ["30d"] = TimeSpan.FromDays(30), ["burn"] = null,
};

// ─── Upload ───
var upload = app.MapPost("/api/upload", async (HttpRequest req) =>
{
    if (!req.HasFormContentType) return Fail(400, "Dosya gönderilmedi.");
    var form = await req.ReadFormAsync(); // a body over --max-bytes throws Kestrel's 413 here
    var file = form.Files["file"];
    if (file is null || file.Length == 0) return Fail(400, "Dosya gönderilmedi.");
    if (!(file.ContentType ?? "").StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        return Fail(415, "Yalnızca görsel yüklenebilir.");
    string expiry = form["expiry"].ToString();
    if (expiry.Length == 0) expiry = "never"; // the client sends "never" for no expiry
    if (!expiries.TryGetValue(expiry, out var lifetime)) return Fail(400, "Geçersiz süre.");

    string password = form["password"].ToString();
    string? salt = null, hash = null;
    if (password.Length > 0)
    {
        salt = RandomNumberGenerator.GetHexString(16, lowercase: true);
        hash = HashPassword(salt, password);
    }
    string contentType = file.ContentType!.ToLowerInvariant();
    string ext = contentType == "image/jpeg" ? "jpg"
        : new string(contentType[6..].TakeWhile(char.IsLetterOrDigit).ToArray()) is { Length: > 0 } s ? s : "img";
    var now = DateTimeOffset.UtcNow;
    var meta = new Meta(NewId(), ext, contentType, now, lifetime is { } l ? now + l : null,
        salt, hash, expiry == "burn", RandomNumberGenerator.GetHexString(32, lowercase: true));

    using var ms = new MemoryStream();
    await file.CopyToAsync(ms);
    Directory.CreateDirectory(dataDir); // a storage failure propagates as a plain 500
    await File.WriteAllBytesAsync(ImagePath(meta), ms.ToArray());
    await File.WriteAllTextAsync(MetaPath(meta.Id), JsonSerializer.Serialize(meta, fileJson));

    string b = Base(req);
    return Results.Json(new
    {
        ok = true, id = meta.Id, url = $"{b}/{meta.Id}", direct = $"{b}/i/{meta.Id}.{meta.Ext}",
        deleteToken = meta.DeleteToken, deleteUrl = $"{b}/api/images/{meta.Id}?token={meta.DeleteToken}",
        expiresAt = meta.ExpiresAt?.UtcDateTime.ToString("o"), @protected = hash != null, burn = meta.Burn,
    });
});
if (rateLimit > 0) upload.RequireRateLimiting("upload");

// ─── Delete ───
app.MapDelete("/api/images/{id}", (string id, HttpRequest req) =>
{
    string token = req.Headers["X-Delete-Token"].ToString();
    if (token.Length == 0) token = req.Query["token"].ToString();
    lock (storeLock)
    {
        var meta = Load(id);
        if (meta is null) return Fail(404, "Görsel bulunamadı.");
        if (!FixedEquals(token, meta.DeleteToken)) return Fail(403, "Silme anahtarı geçersiz.");
        Remove(meta);
    }
    return Results.Json(new { ok = true });
});

// ─── Version check ───
app.MapGet("/api/app/version", (HttpRequest req) => Results.Json(new
{
    ok = true, available = appVersion != null, version = appVersion,
    downloadUrl = downloadUrl ?? Base(req) + "/download",
}));

// ─── Admin login ───
app.MapPost("/api/admin/app-login", async (HttpRequest req) =>
{
    if (adminPassword is null) return Fail(403, "Yönetici girişi kapalı.");
    string? password = null;
    try { password = (await req.ReadFromJsonAsync<LoginRequest>())?.Password; }
    catch (Exception e) when (e is JsonException or InvalidOperationException) { }
    if (string.IsNullOrEmpty(password) || !FixedEquals(password, adminPassword)) return Fail(401, "Şifre yanlış.");

    var now = DateTimeOffset.UtcNow;
    foreach (var (t, exp) in adminTokens) if (exp <= now) adminTokens.TryRemove(t, out _);
    string token = RandomNumberGenerator.GetHexString(32, lowercase: true);
    adminTokens[token] = now.AddMinutes(5);
    return Results.Json(new { ok = true, url = $"{Base(req)}/admin/login?token={token}" });
});

app.MapGet("/admin/login", (string? token) =>
    token != null && adminTokens.TryRemove(token, out var exp) && exp > DateTimeOffset.UtcNow
        ? Results.Content("<!doctype html><meta charset=\"utf-8\"><title>Yönetici</title><p>Yönetici oturumu açıldı.</p>", "text/html; charset=utf-8")
        : Results.Text("Bağlantı geçersiz ya da kullanılmış.", "text/plain; charset=utf-8", statusCode: 403));

// ─── Serving images ───
app.MapGet("/i/{id}.{ext}", (string id, string ext, HttpRequest req) =>
{
    byte[] bytes;
    Meta? meta;
    lock (storeLock)
    {
        meta = Load(id);
        if (meta is null || meta.Ext != ext) return Text(404, "Görsel bulunamadı.");
        if (meta.PasswordHash != null)
        {
            string given = req.Query["password"].ToString();
            if (given.Length == 0) given = req.Headers["X-Password"].ToString();
            if (!FixedEquals(HashPassword(meta.PasswordSalt!, given), meta.PasswordHash))
                return Text(401, "Bu görsel şifreli: doğru şifre gerekli.");
        }
        bytes = File.ReadAllBytes(ImagePath(meta));
        if (meta.Burn) Remove(meta);
    }
    return Results.Bytes(bytes, meta.ContentType);
});

app.MapGet("/{id}", (string id, HttpRequest req) =>
{
    Meta? meta;
    lock (storeLock) meta = Load(id);
    return meta is null ? Text(404, "Görsel bulunamadı.") : Results.Redirect($"/i/{meta.Id}.{meta.Ext}{req.QueryString}");
});

app.Run();

// ─── Helpers ───

// The metadata of a stored, unexpired image; an expired one is deleted and counts as missing.
Meta? Load(string id)
{
    if (id.Length != 8 || !id.All(char.IsAsciiLetterOrDigit)) return null;
    string path = MetaPath(id);
    if (!File.Exists(path)) return null;
    var meta = JsonSerializer.Deserialize<Meta>(File.ReadAllText(path), fileJson);
    if (meta is null) return null;
    if (meta.ExpiresAt is { } e && e <= DateTimeOffset.UtcNow) { Remove(meta); return null; }
    return meta;
}

void Remove(Meta meta)
{
    File.Delete(ImagePath(meta));
    File.Delete(MetaPath(meta.Id));
}

string NewId()
{
    const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    string id;
    do id = RandomNumberGenerator.GetString(alphabet, 8); while (File.Exists(MetaPath(id)));
    return id;
}

string MetaPath(string id) => Path.Combine(dataDir, id + ".json");
string ImagePath(Meta m) => Path.Combine(dataDir, m.Id + "." + m.Ext);

static string Base(HttpRequest req) => $"{req.Scheme}://{req.Host}";
static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
static IResult Fail(int status, string error) => Results.Json(new { ok = false, error }, statusCode: status);
static IResult Text(int status, string text) => Results.Text(text, "text/plain; charset=utf-8", statusCode: status);

static string HashPassword(string salt, string password) =>
    Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(salt + ":" + password)));

static bool FixedEquals(string a, string b) =>
    CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(a)), SHA256.HashData(Encoding.UTF8.GetBytes(b)));

record Meta(string Id, string Ext, string ContentType, DateTimeOffset Created, DateTimeOffset? ExpiresAt,
    string? PasswordSalt, string? PasswordHash, bool Burn, string DeleteToken);

record LoginRequest(string? Password);
