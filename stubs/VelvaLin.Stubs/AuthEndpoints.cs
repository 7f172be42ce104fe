// Stand-in for the game's servers: sign-in service (/api/auth/*) and game login tokens (/api/game/login-token).
using System.Security.Cryptography;
using System.Text.Json;
using OtpNet;

namespace VelvaLin.Stubs;

public sealed record HwidBody(string? Strict);
public sealed record LoginBody(string? Login, string? Password, HwidBody? Hwid);
public sealed record TotpBody(string? ChallengeId, string? Code);
public sealed record RefreshBody(string? RefreshToken);
public sealed record LoginTokenBody(string? GameAccount);

public sealed record Profile(long Id, string Login);
public sealed record LoginAnswer(string Step, string? AccessToken = null, string? RefreshToken = null,
    Profile? Profile = null, int? TrustScore = null, string? ChallengeId = null, string? Error = null);
public sealed record TokenPair(string AccessToken, string RefreshToken, int ExpiresIn);
public sealed record LoginTokenAnswer(string GameLogin, string GamePass, string LoginServerHost, int Port);

/// <summary>Accounts, sessions and TOTP challenges of the stand-in, in memory.</summary>
public sealed class AuthStore
{
    public static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);
    public static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(5);
    private const int MaxTotpAttempts = 5;

    private sealed class Session
    {
        public required StubAccount Account { get; init; }
        public required string Access { get; init; }
        public required string Refresh { get; init; }
        public required DateTimeOffset AccessExpires { get; init; }
        public required DateTimeOffset RefreshExpires { get; init; }
    }

    private sealed class Challenge
    {
        public required StubAccount Account { get; init; }
        public required string? Hwid { get; init; }
        public required DateTimeOffset Expires { get; init; }
        public int Attempts { get; set; }
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, StubAccount> _accounts;
    private readonly Dictionary<string, Session> _byAccess = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Session> _byRefresh = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Challenge> _challenges = new(StringComparer.Ordinal);
    private readonly Dictionary<long, HashSet<string>> _knownHwids = new();
    private readonly Dictionary<long, long> _lastTotpStep = new();

    public AuthStore(IEnumerable<StubAccount> accounts) =>
        _accounts = accounts.ToDictionary(a => a.Login, StringComparer.OrdinalIgnoreCase);

    public IResult Login(LoginBody body)
    {
        if (string.IsNullOrEmpty(body.Login) || string.IsNullOrEmpty(body.Password))
            return Results.BadRequest(new { error = "login_and_password_required" });
        lock (_gate)
        {
            if (!_accounts.TryGetValue(body.Login, out var account) ||
                !CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(account.Password),
                    System.Text.Encoding.UTF8.GetBytes(body.Password)))
                return Results.Json(new { error = "invalid_credentials" }, statusCode: StatusCodes.Status401Unauthorized);

            if (account.TotpSecret is null)
                return Results.Ok(Authenticate(account, body.Hwid?.Strict));

            var challengeId = NewToken(18);
            _challenges[challengeId] = new Challenge
            {
                Account = account, Hwid = body.Hwid?.Strict, Expires = DateTimeOffset.UtcNow + ChallengeLifetime
            };
            return Results.Ok(new LoginAnswer("totp_required", ChallengeId: challengeId));
        }
    }

    public IResult ConfirmTotp(TotpBody body)
    {
        if (string.IsNullOrEmpty(body.ChallengeId) || string.IsNullOrEmpty(body.Code))
            return Results.BadRequest(new { error = "challenge_id_and_code_required" });
        lock (_gate)
        {
            if (!_challenges.TryGetValue(body.ChallengeId, out var challenge) || challenge.Expires < DateTimeOffset.UtcNow)
            {
                _challenges.Remove(body.ChallengeId);
                return Results.Json(new { error = "challenge_expired" }, statusCode: StatusCodes.Status401Unauthorized);
            }

            var totp = new Totp(Base32Encoding.ToBytes(challenge.Account.TotpSecret!));
            var valid = totp.VerifyTotp(body.Code.Trim(), out var step, VerificationWindow.RfcSpecifiedNetworkDelay);
            // A code already used for this account does not sign in again.
            if (valid && _lastTotpStep.TryGetValue(challenge.Account.Id, out var last) && step <= last)
                valid = false;
            if (!valid)
            {
                if (++challenge.Attempts >= MaxTotpAttempts) _challenges.Remove(body.ChallengeId);
                return Results.Ok(new LoginAnswer("totp_required", ChallengeId: body.ChallengeId, Error: "invalid_totp"));
            }

            _lastTotpStep[challenge.Account.Id] = step;
            _challenges.Remove(body.ChallengeId);
            return Results.Ok(Authenticate(challenge.Account, challenge.Hwid));
        }
    }

    public IResult Refresh(RefreshBody body)
    {
        lock (_gate)
        {
            if (TakeSession(body.RefreshToken) is not { } session)
                return Results.Json(new { error = "invalid_refresh_token" }, statusCode: StatusCodes.Status401Unauthorized);
            var renewed = Open(session.Account);
            return Results.Ok(new TokenPair(renewed.Access, renewed.Refresh, (int)AccessLifetime.TotalSeconds));
        }
    }

    public IResult Logout(RefreshBody body)
    {
        lock (_gate)
        {
            return TakeSession(body.RefreshToken) is null
                ? Results.Json(new { error = "invalid_refresh_token" }, statusCode: StatusCodes.Status401Unauthorized)
                : Results.Ok(new { ok = true });
        }
    }

    public IResult LoginToken(HttpRequest request, LoginTokenBody body, StubOptions options)
    {
        string? access = null;
        var header = request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) access = header["Bearer ".Length..].Trim();
        lock (_gate)
        {
            if (access is null || !_byAccess.TryGetValue(access, out var session) ||
                session.AccessExpires < DateTimeOffset.UtcNow)
                return Results.Json(new { error = "invalid_access_token" }, statusCode: StatusCodes.Status401Unauthorized);
        }
        if (string.IsNullOrWhiteSpace(body.GameAccount))
            return Results.BadRequest(new { error = "game_account_required" });
        // A fresh one-time password for the game login server each time.
        return Results.Ok(new LoginTokenAnswer(body.GameAccount.Trim(), NewToken(12),
            options.LoginServerHost, options.LoginServerPort));
    }

    private LoginAnswer Authenticate(StubAccount account, string? hwid)
    {
        // A PC that signed in to this account before is trusted more than a new one.
        if (!_knownHwids.TryGetValue(account.Id, out var known)) _knownHwids[account.Id] = known = new();
        var trust = string.IsNullOrEmpty(hwid) ? 0 : known.Contains(hwid) ? 100 : 50;
        if (!string.IsNullOrEmpty(hwid)) known.Add(hwid);
        var session = Open(account);
        return new LoginAnswer("authenticated", session.Access, session.Refresh,
            new Profile(account.Id, account.Login), trust);
    }

    private Session Open(StubAccount account)
    {
        var now = DateTimeOffset.UtcNow;
        var session = new Session
        {
            Account = account, Access = NewToken(32), Refresh = NewToken(32),
            AccessExpires = now + AccessLifetime, RefreshExpires = now + RefreshLifetime
        };
        _byAccess[session.Access] = session;
        _byRefresh[session.Refresh] = session;
        return session;
    }

    // Removes the session of a valid refresh token (its access token stops working too).
    private Session? TakeSession(string? refresh)
    {
        if (string.IsNullOrEmpty(refresh) || !_byRefresh.Remove(refresh, out var session)) return null;
        _byAccess.Remove(session.Access);
        return session.RefreshExpires < DateTimeOffset.UtcNow ? null : session;
    }

    private static string NewToken(int bytes) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<AuthStore>();
        app.MapPost("/api/auth/login", (LoginBody body) => store.Login(body));
        app.MapPost("/api/auth/totp", (TotpBody body) => store.ConfirmTotp(body));
        app.MapPost("/api/auth/refresh", (RefreshBody body) => store.Refresh(body));
        app.MapPost("/api/auth/logout", (RefreshBody body) => store.Logout(body));
        app.MapPost("/api/game/login-token", (HttpRequest request, LoginTokenBody body, StubOptions options) =>
            store.LoginToken(request, body, options));
    }
}
