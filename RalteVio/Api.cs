/*
 * Wraps the server's HTTP endpoints for uploading, deleting, checking the version and signing in
 * as admin, all through one shared HttpClient. Each call goes through Send, which turns timeouts
 * and connection failures into ApiException with a message for the user. The JSON body is then
 * parsed, and ApiException carries either the server's Error text or a status-based message when
 * the status, the parse or the Ok flag fails. The base address comes from the saved settings with
 * a fallback, and uploads stream through ProgressContent to report progress.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteVio;

sealed class ApiException : Exception
{
    public ApiException(string message) : base(message) { }
}

sealed class UploadResult
{
    public bool Ok { get; set; }
    public string? Id { get; set; }
    public string? Url { get; set; }
    public string? Direct { get; set; }
    public string? DeleteToken { get; set; }
    public string? DeleteUrl { get; set; }
    public string? ExpiresAt { get; set; }
    public bool Protected { get; set; }
    public bool Burn { get; set; }
    public string? Error { get; set; }
}

sealed class VersionInfo
{
    public bool Available { get; set; }
    public string? Version { get; set; }
    public string? DownloadUrl { get; set; }
}

sealed class SimpleResult
{
    public bool Ok { get; set; }
    public string? Url { get; set; }
    public string? Error { get; set; }
}

static class Api
{
    // Tek, paylaşımlı HttpClient (handshake/TCP havuzu). CF blok sayfasını önlemek için makul bir UA.
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// Cookies are disabled, gzip and deflate responses are decompressed, requests time out after
    /// three minutes, and the user agent carries the app version.
    /// </summary>
    private static HttpClient CreateClient()
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            UseCookies = false,
        };
        var c = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(3) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("RalteVio/" + Program.Version);
        return c;
    }

    public static string BaseUrl
    {
        get
        {
            // Trailing slashes are trimmed so endpoint paths can be appended with a leading slash;
            // a blank or null setting falls back to the default host.
            var u = (SettingsStore.Current.ServerUrl ?? "").Trim().TrimEnd('/');
            return u.Length == 0 ? "https://image-host.example" : u;
        }
    }

    private static readonly JsonSerializerOptions Opt = new() { PropertyNameCaseInsensitive = true };

    private static T? Parse<T>(string body) where T : class
    {
        // Any body that fails to deserialize yields null, which callers treat as a failed request.
        try { return JsonSerializer.Deserialize<T>(body, Opt); } catch { return null; }
    }

    private static string StatusText(HttpStatusCode code)
    {
        int c = (int)code;
        if (c == 429) return "Çok fazla istek gönderildi. Lütfen biraz bekleyin.";
        if (c == 413) return "Dosya çok büyük.";
        if (c == 403) return "Erişim reddedildi.";
        if (c == 401) return "Yetkisiz işlem.";
        if (c == 404) return "Sunucuda bulunamadı.";
        // Statuses 520 to 527 get their own unreachable-server message, checked before the general
        // 5xx case.
        if (c >= 520 && c <= 527) return "Sunucuya ulaşılamıyor (Cloudflare " + c + "). VDS açık mı?";
        if (c >= 500) return "Sunucu hatası (" + c + ").";
        return "İstek başarısız (" + c + ").";
    }

    /// <summary>
    /// HttpClient timeouts surface as TaskCanceledException. Timeouts and transport errors both
    /// become ApiException, so callers handle one exception type.
    /// </summary>
    private static async Task<HttpResponseMessage> Send(Func<Task<HttpResponseMessage>> send)
    {
        try { return await send(); }
        catch (TaskCanceledException) { throw new ApiException("Sunucu yanıt vermedi (zaman aşımı)."); }
        catch (HttpRequestException e) { throw new ApiException("Sunucuya bağlanılamadı. İnternet bağlantınızı kontrol edin.\n" + e.Message); }
    }

    public static async Task<UploadResult> UploadAsync(byte[] data, string fileName, string mime, string expiry, string? password, Action<double>? progress)
    {
        using var form = new MultipartFormDataContent();
        // Form fields are the file, expiry ("never" when null), a password only when non-empty,
        // and a source fixed to "app".
        form.Add(new ProgressContent(data, mime, progress), "file", fileName);
        form.Add(new StringContent(expiry ?? "never"), "expiry");
        if (!string.IsNullOrEmpty(password)) form.Add(new StringContent(password), "password");
        form.Add(new StringContent("app"), "source");

        using var resp = await Send(() => Http.PostAsync(BaseUrl + "/api/upload", form));
        var body = await resp.Content.ReadAsStringAsync();
        var v = Parse<UploadResult>(body);
        // Success needs a 2xx status, a body that parses and Ok set to true. Otherwise the
        // server's Error text is preferred over the status message.
        if (!resp.IsSuccessStatusCode || v == null || !v.Ok)
            throw new ApiException(v?.Error ?? StatusText(resp.StatusCode));
        return v;
    }

    public static async Task DeleteAsync(string id, string token)
    {
        using var req = new HttpRequestMessage(HttpMethod.Delete, BaseUrl + "/api/images/" + Uri.EscapeDataString(id));
        // A null token is sent as an empty header value.
        req.Headers.Add("X-Delete-Token", token ?? "");
        using var resp = await Send(() => Http.SendAsync(req));
        // A 404 counts as already deleted and returns without error.
        if (resp.StatusCode == HttpStatusCode.NotFound) return;
        var body = await resp.Content.ReadAsStringAsync();
        var v = Parse<SimpleResult>(body);
        if (!resp.IsSuccessStatusCode || v == null || !v.Ok)
            throw new ApiException(v?.Error ?? StatusText(resp.StatusCode));
    }

    public static async Task<VersionInfo?> GetVersionAsync()
    {
        using var resp = await Send(() => Http.GetAsync(BaseUrl + "/api/app/version"));
        // A non-success status returns null instead of throwing; transport failures still throw
        // through Send.
        if (!resp.IsSuccessStatusCode) return null;
        var body = await resp.Content.ReadAsStringAsync();
        return Parse<VersionInfo>(body);
    }

    /// <summary>Yönetici parolasını doğrular ve web yönetim paneli için tek kullanımlık bir oturum açma bağlantısı döner.</summary>
    public static async Task<string> AdminAppLoginAsync(string password)
    {
        string json = JsonSerializer.Serialize(new { password });
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var resp = await Send(() => Http.PostAsync(BaseUrl + "/api/admin/app-login", content));
        var body = await resp.Content.ReadAsStringAsync();
        var v = Parse<SimpleResult>(body);
        // Besides the usual checks, the response must also carry a non-empty Url.
        if (!resp.IsSuccessStatusCode || v == null || !v.Ok || string.IsNullOrEmpty(v.Url))
            throw new ApiException(v?.Error ?? StatusText(resp.StatusCode));
        return v.Url;
    }

    /// <summary>Yükleme gövdesini parça parça akıtır; ilerleme geri çağrısı verir.</summary>
    private sealed class ProgressContent : HttpContent
    {
        private readonly byte[] _data;
        private readonly Action<double>? _progress;
        public ProgressContent(byte[] data, string mime, Action<double>? progress)
        {
            _data = data;
            _progress = progress;
            Headers.ContentType = new MediaTypeHeaderValue(mime);
        }
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            // Writes the buffer in 64 KB chunks and reports the fraction sent after each one. A
            // 150 KB body reports about 0.43, 0.85, then 1.0, and an empty body reports nothing.
            const int chunk = 64 * 1024;
            int offset = 0;
            while (offset < _data.Length)
            {
                int n = Math.Min(chunk, _data.Length - offset);
                await stream.WriteAsync(_data, offset, n);
                _progress?.Invoke((double)(offset + n) / _data.Length);
                // Stepping past the end on the last chunk simply ends the loop.
                offset += chunk;
            }
        }
        /// <summary>
        /// Reports the byte count up front, so the request can declare its length.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = _data.Length; return true; }
    }
}
