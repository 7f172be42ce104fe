using System.Net;
using VelvaLin.Auth.Exceptions;
using VelvaLin.Auth.Services;
using VelvaLin.Core.Services.HwidService;
using VelvaLin.Core.Services.TokenStorage;
using Xunit;

namespace VelvaLin.Tests;

/// <summary>Sign-in through AuthService over ApiClient, as AppServices wires them.</summary>
public sealed class CoreAuthTests
{
    /// <summary>
    /// The shape of a finished sign-in as the backend sends it; the profile id 7 is what MasterId
    /// "7" is checked against.
    /// </summary>
    private static object Authenticated(string access, string refresh) => new
    {
        step = "authenticated", access_token = access, refresh_token = refresh, profile = new { id = 7 }, trust_score = 50,
    };

    private static AuthService Service(FakeBackend backend, MemoryTokenStorage storage) =>
        new(backend.Client(), storage, new HwidService());

    [Fact]
    public async Task SignIn_Refresh_SignOut()
    {
        // Each route answers once here, so Requests[0], [1] and [2] are login, refresh and logout
        // in call order.
        var backend = new FakeBackend()
            .On("POST /api/auth/login", HttpStatusCode.OK, Authenticated("a1", "r1"))
            .On("POST /api/auth/refresh", HttpStatusCode.OK, new { access_token = "a2", refresh_token = "r2" })
            .On("POST /api/auth/logout", HttpStatusCode.OK, new { ok = true });
        var storage = new MemoryTokenStorage();
        var auth = Service(backend, storage);

        var result = await auth.LoginAsync("hero", "secret", rememberMe: true);
        Assert.Equal("7", result.MasterId);
        Assert.Equal("r1", storage.Load());
        var login = backend.Requests[0].Body!;
        Assert.Contains("\"login\":\"hero\"", login);
        // Only the key is checked, not its value.
        Assert.Contains("\"strict\":", login);

        var refreshed = await auth.RefreshAsync(storage.Load()!);
        Assert.Equal("a2", refreshed.AccessToken);
        Assert.Equal("r2", storage.Load());
        // The refresh call must carry the access token from login (a1); the logout below must
        // carry the one from refresh (a2).
        Assert.Equal("a1", backend.Requests[1].Bearer);

        await auth.LogoutAsync();
        Assert.Contains("\"refresh_token\":\"r2\"", backend.Requests[2].Body);
        Assert.Equal("a2", backend.Requests[2].Bearer);
        Assert.Null(storage.Load());
    }

    [Fact]
    public async Task Totp_SecondStep_WithoutRememberMe_NothingIsStoredEvenAfterRefresh_AndSignOutRevokesIt()
    {
        // Only the code 123456 completes the second step. Any other code gets totp_required again,
        // which the service must turn into AuthException "invalid_totp".
        var backend = new FakeBackend()
            .On("POST /api/auth/login", HttpStatusCode.OK, new { step = "totp_required", challenge_id = "c9" })
            .On("POST /api/auth/totp", body => FakeBackend.Json(HttpStatusCode.OK,
                body!.Value.GetProperty("code").GetString() == "123456"
                    ? Authenticated("a1", "r1")
                    : new { step = "totp_required", challenge_id = "c9" }))
            .On("POST /api/auth/refresh", HttpStatusCode.OK, new { access_token = "a2", refresh_token = "r2" })
            .On("POST /api/auth/logout", HttpStatusCode.OK, new { ok = true });
        var storage = new MemoryTokenStorage();
        // Filled first, so the null at the end shows the earlier token was removed, not just left
        // unwritten.
        storage.Save("remembered-earlier");
        var auth = Service(backend, storage);

        var totp = await Assert.ThrowsAsync<TotpRequiredException>(() => auth.LoginAsync("hero", "secret", false));
        Assert.Equal("c9", totp.ChallengeId);

        var wrong = await Assert.ThrowsAsync<AuthException>(() => auth.ConfirmTotpAsync("c9", "000000", false));
        Assert.Equal("invalid_totp", wrong.Code);

        var result = await auth.ConfirmTotpAsync("c9", "123456", rememberMe: false);
        Assert.False(result.RememberMe);
        var refreshed = await auth.RefreshAsync(result.RefreshToken);
        Assert.False(refreshed.RememberMe);
        Assert.Null(storage.Load());

        await auth.LogoutAsync();
        // Nothing is stored, yet logout still has to send the refreshed token r2, so the service
        // keeps it in memory.
        Assert.Contains(backend.Requests, r => r.Route == "POST /api/auth/logout" && r.Body!.Contains("\"refresh_token\":\"r2\""));
    }

    /// <summary>
    /// Status, raw body, and the Code the exception must carry. The 403 body also has a reason and
    /// the 429 case relies on Retry-After.
    /// </summary>
    public static TheoryData<HttpStatusCode, string, string> Refusals => new()
    {
        { HttpStatusCode.Unauthorized, """{"error":"invalid_credentials"}""", "invalid_credentials" },
        { HttpStatusCode.Forbidden, """{"error":"account_banned","reason":"cheats"}""", "account_banned" },
        { HttpStatusCode.TooManyRequests, """{"error":"rate_limited"}""", "rate_limited" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task Login_Refused_MapsToAuthExceptions(HttpStatusCode status, string body, string code)
    {
        var backend = new FakeBackend().On("POST /api/auth/login", _ =>
        {
            var response = new HttpResponseMessage(status) { Content = new StringContent(body) };
            // Sent with every refusal, but only RateLimitException is checked for it (30 seconds).
            response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(30));
            return response;
        });
        var storage = new MemoryTokenStorage();

        var ex = await Assert.ThrowsAnyAsync<AuthException>(() => Service(backend, storage).LoginAsync("hero", "bad", true));

        Assert.Equal(code, ex.Code);
        if (ex is AccountBannedException banned) Assert.Equal("cheats", banned.Reason);
        if (ex is RateLimitException limited) Assert.Equal(30, limited.RetryAfterSeconds);
        // No refusal may leave a token stored, even with rememberMe true.
        Assert.Null(storage.Load());
    }

    [Fact]
    public async Task Refresh_Expired_ClearsStorage()
    {
        // A 401 on refresh must become TokenExpiredException and empty the storage.
        var backend = new FakeBackend().On("POST /api/auth/refresh", HttpStatusCode.Unauthorized, new { error = "invalid_refresh_token" });
        var storage = new MemoryTokenStorage();
        storage.Save("old");

        await Assert.ThrowsAsync<TokenExpiredException>(() => Service(backend, storage).RefreshAsync("old"));
        Assert.Null(storage.Load());
    }
}

/// <summary>Token storage of the test (DPAPI exists only on Windows).</summary>
internal sealed class MemoryTokenStorage : ITokenStorage
{
    private string? _token;
    public void Save(string refreshToken) => _token = refreshToken;
    public string? Load() => _token;
    public void Clear() => _token = null;
}
