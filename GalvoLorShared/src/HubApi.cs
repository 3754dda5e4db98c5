/*
 * Wraps HttpClient for a JSON API that uses a bearer token. Every helper goes through SendAsync,
 * which serializes the body, parses any JSON reply, and turns a non-success status into a
 * HubApiException. The error code is taken from an "error" field when present, and the message
 * from a "message" field.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace GalvoLor.Shared;

public sealed class HubApiException(int status, string code, string detail, JsonElement body) : Exception(detail)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public JsonElement Body { get; } = body;
}

/// <summary>Schlanker Client für die JSON-API.</summary>
public sealed class HubApi : IDisposable
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public HttpClient Http { get; }

    public HubApi(string baseUrl, string? token = null, TimeSpan? timeout = null)
    {
        Http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = timeout ?? TimeSpan.FromSeconds(100) };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("GalvoLor/0.1");
        if (token is not null) SetToken(token);
    }

    public void SetToken(string? token) =>
        Http.DefaultRequestHeaders.Authorization = token is null ? null : new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

    public async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(method, path.TrimStart('/'));
        if (body is not null) req.Content = JsonContent.Create(body, options: Json);
        using var res = await Http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        JsonElement el = default;
        var has = false;
        if (!string.IsNullOrWhiteSpace(text))
        {
            // A body that is not JSON is ignored, and the element stays at its default with kind
            // Undefined. Clone detaches the element from its parsed document.
            try { el = JsonDocument.Parse(text).RootElement.Clone(); has = true; } catch { /* kein JSON */ }
        }
        if (!res.IsSuccessStatusCode)
        {
            // Without a JSON "error" field, the code falls back to the status, for example
            // "http-404". The detail falls back to the raw response text.
            var code = has && el.ValueKind == JsonValueKind.Object && el.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "http-" + (int)res.StatusCode;
            var detail = has && el.ValueKind == JsonValueKind.Object && el.TryGetProperty("message", out var m) ? m.GetString() ?? code : text;
            throw new HubApiException((int)res.StatusCode, code, detail, el);
        }
        return el;
    }

    public Task<JsonElement> GetAsync(string path, CancellationToken ct = default) => SendAsync(HttpMethod.Get, path, null, ct);
    /// <summary>
    /// A null body is replaced by an empty object, so a POST always carries JSON content.
    /// </summary>
    public Task<JsonElement> PostAsync(string path, object? body = null, CancellationToken ct = default) => SendAsync(HttpMethod.Post, path, body ?? new { }, ct);
    public Task<JsonElement> PatchAsync(string path, object body, CancellationToken ct = default) => SendAsync(HttpMethod.Patch, path, body, ct);
    public Task<JsonElement> DeleteAsync(string path, CancellationToken ct = default) => SendAsync(HttpMethod.Delete, path, null, ct);

    public void Dispose() => Http.Dispose();
}
