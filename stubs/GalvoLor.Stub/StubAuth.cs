// Stand-in hub: accounts with roles, sign-in with bearer tokens and two-factor codes (TOTP), mail codes,
// profile, password, data export, account deletion and the privacy notice.
using System.Security.Cryptography;
using OtpNet;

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

    static bool PasswordIs(Account a, string? password) => CryptographicOperations.FixedTimeEquals(a.PasswordHash, Hash(password ?? "", a.Salt));

    static string NewPassword(string? password) =>
        password is { Length: >= 8 } ? password : throw new Fail(400, "invalid", "The password needs 8 characters or more.");

    /// <summary>A 6-digit code of 30 s steps for the Base32 secret, one step of clock drift allowed.</summary>
    static bool TotpMatches(string secret, string? code) =>
        new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code?.Trim() ?? "", out _, VerificationWindow.RfcSpecifiedNetworkDelay);

    void SignOut(Account a)
    {
        foreach (var t in _tokens.Where(t => t.Value == a).Select(t => t.Key).ToList()) _tokens.Remove(t);
    }

    Account? ByEmail(string? email) => _accounts.FirstOrDefault(a => string.Equals(a.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    static object UserJson(Account a) => new
    {
        id = a.Id, email = a.Email, displayName = a.DisplayName, language = a.Language,
        role = a.Role, emailVerified = a.EmailVerified, totpEnabled = a.Totp is not null,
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
                Role = _data.Staff.FirstOrDefault(s => string.Equals(s.Key, email, StringComparison.OrdinalIgnoreCase)).Value ?? "User",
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
            if (a is null || !PasswordIs(a, c.Str("password")))
                throw new Fail(401, "invalid-credentials", "Email or password is wrong.");
            if (!a.EmailVerified) throw new Fail(403, "unverified", "Please confirm your email first.");
            if (a.Totp is { } secret)
            {
                if (string.IsNullOrEmpty(c.Str("totp"))) return new { requires2fa = true };
                if (!TotpMatches(secret, c.Str("totp"))) throw new Fail(401, "invalid-totp", "The two-factor code is wrong.");
            }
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
            var password = NewPassword(c.Str("password"));
            if (!_resetCodes.Remove(c.Str("code")?.Trim() ?? "", out var a)) throw new Fail(400, "invalid-code", "The code is not valid.");
            a.PasswordHash = Hash(password, a.Salt);
            SignOut(a);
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

        Map("POST", "/api/me/password", c =>
        {
            if (!PasswordIs(c.User, c.Str("currentPassword"))) throw WrongPassword();
            c.User.PasswordHash = Hash(NewPassword(c.Str("newPassword")), c.User.Salt);
            return null;
        });

        Map("POST", "/api/me/2fa/setup", c => new { secret = c.User.PendingTotp = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20)) });

        Map("POST", "/api/me/2fa/enable", c =>
        {
            if (c.User.PendingTotp is not { } secret || !TotpMatches(secret, c.Str("code")))
                throw new Fail(400, "invalid-code", "The code does not match the key.");
            (c.User.Totp, c.User.PendingTotp) = (secret, null);
            return null;
        });

        Map("GET", "/api/me/export", c =>
        {
            var me = c.User;
            return new
            {
                account = UserJson(me), social = new { me.FriendCode, me.Status, me.Bio, me.AvatarColor, me.AllowFriendRequests, me.PrivacyVersion, access = me.Access },
                profile = me.Profile,
                friends = _accounts.Where(a => Friends(me.Id, a.Id)).Select(Person),
                messages = _messages.Where(m => m.FromId == me.Id || m.ToId == me.Id),
                attempts = _attempts.Where(a => a.User == me).Select(a => new { challenge = a.Challenge.Id, a.Challenge.Title, a.Score, a.Grade }),
                posts = _posts.Where(p => p.Owner == me).Select(p => new { p.Id, p.Kind, p.Title, p.Body, p.Status, p.StartsAt }),
            };
        });

        Map("POST", "/api/me/delete", c =>
        {
            var me = c.User;
            if (!PasswordIs(me, c.Str("password"))) throw WrongPassword();
            if (CurrentLobby(me) is { } lobby) Leave(lobby, me);
            _friends.RemoveWhere(f => f.Item1 == me.Id || f.Item2 == me.Id);
            _requests.RemoveAll(r => r.From == me.Id || r.To == me.Id);
            _blocks.RemoveWhere(b => b.By == me.Id || b.Whom == me.Id);
            LeaveRooms(me);
            SignOut(me);
            _accounts.Remove(me);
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

    static Fail WrongPassword() => new(403, "wrong-password", "The password is wrong.");

    static string B64Token() => GalvoLor.Shared.B64Url.Encode(RandomNumberGenerator.GetBytes(32));
}
