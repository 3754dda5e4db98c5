// Stand-in hub: accounts, sign-in with bearer tokens, mail codes, profile and the privacy notice.
using System.Security.Cryptography;

namespace GalvoLor.Stub;

public sealed partial class StubServer
{
    readonly List<Account> _accounts = [];
    readonly Dictionary<string, Account> _tokens = new();
    readonly Dictionary<string, Account> _verifyCodes = new();
    readonly Dictionary<string, Account> _resetCodes = new();

    Account? Authenticate(HttpContext http)
    {
        var h = http.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ") && _tokens.TryGetValue(h[7..], out var a) ? a : null;
    }

    bool Online(Account a) => _tokens.ContainsValue(a);

    static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32);

    Account? ByEmail(string? email) => _accounts.FirstOrDefault(a => string.Equals(a.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    static object UserJson(Account a) => new
    {
        id = a.Id, email = a.Email, displayName = a.DisplayName, language = a.Language,
        role = "user", emailVerified = a.EmailVerified, totpEnabled = false,
    };

    void SendVerification(Account a)
    {
        var code = NewCode();
        _verifyCodes[code] = a;
        Mail(a.Email, "Confirm your email", code);
    }

    void MapAuth()
    {
        Map("POST", "/api/auth/register", c =>
        {
            var email = c.Str("email")?.Trim() ?? "";
            var name = c.Str("displayName")?.Trim() ?? "";
            var password = c.Str("password") ?? "";
            if (!email.Contains('@') || password.Length < 8 || name.Length is < 3 or > 24)
                throw new Fail(400, "invalid", "Email, password (8+) or display name (3–24) is not valid.");
            if (c.Flag("acceptTos") != true || c.Flag("acceptPrivacy") != true)
                throw new Fail(400, "terms", "The terms and the privacy notice must be accepted.");
            if (ByEmail(email) is not null) throw new Fail(409, "email-taken", "This email is already registered.");
            var a = new Account
            {
                Email = email, DisplayName = name, Language = c.Str("language") ?? "de", Salt = RandomNumberGenerator.GetBytes(16),
                FriendCode = NewCode(6), PrivacyVersion = c.Str("build"),
            };
            a.PasswordHash = Hash(password, a.Salt);
            foreach (var g in _data.Grants.Where(g => string.Equals(g.Email, email, StringComparison.OrdinalIgnoreCase)))
                a.Access[g.Game] = g.Type;
            _accounts.Add(a);
            SendVerification(a);
            return null;
        }, auth: false);

        Map("POST", "/api/auth/login", c =>
        {
            var a = ByEmail(c.Str("email"));
            if (a is null || !CryptographicOperations.FixedTimeEquals(a.PasswordHash, Hash(c.Str("password") ?? "", a.Salt)))
                throw new Fail(401, "invalid-credentials", "Email or password is wrong.");
            if (!a.EmailVerified) throw new Fail(403, "unverified", "Please confirm your email first.");
            var token = B64Token();
            _tokens[token] = a;
            return new { token, user = UserJson(a), requires2fa = false };
        }, auth: false);

        Map("POST", "/api/auth/verify-email", c =>
        {
            if (!_verifyCodes.Remove(c.Str("code")?.Trim() ?? "", out var a)) throw new Fail(400, "invalid-code", "The code is not valid.");
            a.EmailVerified = true;
            return null;
        }, auth: false);

        Map("POST", "/api/auth/resend-verification", c =>
        {
            if (ByEmail(c.Str("email")) is { EmailVerified: false } a) SendVerification(a);
            return null;
        }, auth: false);

        Map("POST", "/api/auth/forgot-password", c =>
        {
            if (ByEmail(c.Str("email")) is { } a)
            {
                var code = NewCode();
                _resetCodes[code] = a;
                Mail(a.Email, "Reset your password", code);
            }
            return null;
        }, auth: false);

        Map("POST", "/api/auth/reset-password", c =>
        {
            var password = c.Str("password") ?? "";
            if (password.Length < 8) throw new Fail(400, "invalid", "The password needs 8 characters or more.");
            if (!_resetCodes.Remove(c.Str("code")?.Trim() ?? "", out var a)) throw new Fail(400, "invalid-code", "The code is not valid.");
            a.PasswordHash = Hash(password, a.Salt);
            foreach (var t in _tokens.Where(t => t.Value == a).Select(t => t.Key).ToList()) _tokens.Remove(t);
            return null;
        }, auth: false);

        Map("GET", "/api/me", c => UserJson(c.User));

        Map("PATCH", "/api/me", c =>
        {
            if (c.Str("displayName")?.Trim() is { } name)
            {
                if (name.Length is < 3 or > 24) throw new Fail(400, "invalid", "The display name needs 3–24 characters.");
                c.User.DisplayName = name;
            }
            if (c.Str("language") is { } lang) c.User.Language = lang;
            return UserJson(c.User);
        });

        Map("POST", "/api/me/logout", c =>
        {
            _tokens.Remove(c.Http.Request.Headers.Authorization.ToString()[7..]);
            return null;
        });

        Map("GET", "/api/community/privacy", c => new { version = c.User.PrivacyVersion });

        Map("POST", "/api/community/privacy", c =>
        {
            if (c.Flag("privacy") != true || c.Flag("terms") != true || c.Str("version") is not { } version)
                throw new Fail(400, "consent-required", "The privacy notice and the terms must be confirmed.");
            c.User.PrivacyVersion = version;
            return new { version };
        });
    }

    static string B64Token() => GalvoLor.Shared.B64Url.Encode(RandomNumberGenerator.GetBytes(32));
}
