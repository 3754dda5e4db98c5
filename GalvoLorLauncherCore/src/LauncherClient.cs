/*
 * Wraps the shared HubApi with typed calls for account, library, redeem, manifest, launch and news
 * endpoints, and OnlineApi adds lobby and challenge calls on top of it. Most calls hand back the
 * raw JsonElement from HubApi, which is then turned into a result type either through As or by
 * reading single properties. LoginAsync stores the returned token on the HubApi, and later calls
 * then run under that login until SetToken or a new login replaces it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvoLor.Shared;

namespace GalvoLor.Launcher.Core;

public sealed class ManifestResponse
{
    public Guid BuildId { get; set; }
    public string Channel { get; set; } = "";
    public BuildManifest Manifest { get; set; } = new();
    public string? Notes { get; set; }
}

/// <summary>HTTP client against the hub (account, library, news, launch).
/// Uses the shared <see cref="HubApi"/>.</summary>
public sealed class LauncherClient : IDisposable
{
    public HubApi Api { get; }
    public string BaseUrl { get; }
    /// <summary>
    /// Web defaults match camelCase JSON names case-insensitively, and AllowReadingFromString also
    /// accepts numbers written as JSON strings, such as "5" for an int.
    /// </summary>
    private static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web)
        { NumberHandling = JsonNumberHandling.AllowReadingFromString };

    public LauncherClient(string baseUrl)
    {
        // HubApi gets the URL exactly as passed, with a five-minute request timeout.
        Api = new HubApi(baseUrl, timeout: TimeSpan.FromMinutes(5));
        // Only the exposed BaseUrl drops trailing slashes, so a URL ending in "//" ends with
        // neither.
        BaseUrl = baseUrl.TrimEnd('/');
    }

    /// <summary>
    /// The null-forgiving operator hides a JSON null, so a null body yields null despite the
    /// non-null return type.
    /// </summary>
    private static T As<T>(JsonElement e) => JsonSerializer.Deserialize<T>(e, J)!;
    public void SetToken(string? token) => Api.SetToken(token);

    public async Task<JsonElement> StatusAsync() =>
        await Api.GetAsync("api/launcher/status");

    /// <summary>
    /// The build label and both acceptance flags are fixed values sent with every registration.
    /// </summary>
    public async Task RegisterAsync(string email, string password, string displayName, string language) =>
        await Api.PostAsync("api/auth/register", new
        {
            email, password, displayName, language,
            build = "2026-10-23-hub2", acceptTos = true, acceptPrivacy = true
        });

    public async Task<LoginResult> LoginAsync(string email, string password, string? totp)
    {
        // Logs in as a launcher session and names the device with SafeDeviceId and Device.Name.
        var r = As<LoginResult>(await Api.PostAsync("api/auth/login",
            new { email, password, totp, kind = "launcher", deviceId = SafeDeviceId(), name = Device.Name() }));
        // Without a token in the result, whatever token the client already held stays in place.
        if (r.Token != null) SetToken(r.Token);
        return r;
    }

    public Task VerifyEmailAsync(string code) =>
        Api.PostAsync("api/auth/verify-email", new { code });

    public Task ResendVerificationAsync(string email) =>
        Api.PostAsync("api/auth/resend-verification", new { email });

    public Task ForgotPasswordAsync(string email) =>
        Api.PostAsync("api/auth/forgot-password", new { email });

    public Task ResetPasswordAsync(string code, string password) =>
        Api.PostAsync("api/auth/reset-password", new { code, password });

    public async Task<UserInfo> MeAsync() =>
        As<UserInfo>(await Api.GetAsync("api/me"));

    /// <summary>
    /// A null field is sent as null and stays as it is on the hub.
    /// </summary>
    public async Task<UserInfo> UpdateMeAsync(string? displayName = null, string? language = null) =>
        As<UserInfo>(await Api.PatchAsync("api/me", new { displayName, language }));

    /// <summary>
    /// Posts with no body; the token kept in HubApi is not cleared here.
    /// </summary>
    public Task LogoutAsync() => Api.PostAsync("api/me/logout", null);

    public async Task<List<GameInfo>> LibraryAsync()
    {
        var r = await Api.GetAsync("api/launcher/library");
        // The game list sits under the "games" property; GetProperty throws if it is absent.
        return JsonSerializer.Deserialize<List<GameInfo>>(r.GetProperty("games"), J)!;
    }

    public async Task<(string Game, string Name)> RedeemAsync(string code)
    {
        var r = await Api.PostAsync("api/launcher/redeem", new { code });
        // Both values are read as strings; a missing property throws KeyNotFoundException.
        return (r.GetProperty("game").GetString()!, r.GetProperty("name").GetString()!);
    }

    public async Task<ManifestResponse> ManifestAsync(string slug, string channel) =>
        As<ManifestResponse>(await Api.GetAsync($"api/launcher/games/{slug}/manifest?channel={Uri.EscapeDataString(channel)}"));

    public async Task<LaunchInfo> LaunchAsync(string slug, string channel, string installedVersion)
    {
        var r = await Api.PostAsync($"api/launcher/games/{slug}/launch",
            new { deviceId = SafeDeviceId(), name = Device.Name(), channel, installedVersion });
        // Builds LaunchInfo from the ticket string and its expiry, which must be a date the
        // JsonElement can read as DateTimeOffset.
        return new LaunchInfo(r.GetProperty("ticket").GetString()!, r.GetProperty("expiresAt").GetDateTimeOffset());
    }

    public async Task<List<NewsInfo>> NewsAsync(string? game, string lang) =>
        As<List<NewsInfo>>(await Api.GetAsync($"api/launcher/news?lang={lang}" + (game == null ? "" : "&game=" + Uri.EscapeDataString(game))));

    /// <summary>
    /// Off Windows, a fixed string of 64 '0' characters stands in place of Device.Id().
    /// </summary>
    private static string SafeDeviceId() => OperatingSystem.IsWindows() ? Device.Id() : new string('0', 64);

    public void Dispose() => Api.Dispose();
}
