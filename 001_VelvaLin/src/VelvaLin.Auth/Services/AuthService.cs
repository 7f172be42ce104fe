using System.Net;
using VelvaLin.Auth.Exceptions;
using VelvaLin.Auth.Models;
using VelvaLin.Core.Services.ApiClient;
using VelvaLin.Core.Services.HwidService;
using VelvaLin.Core.Services.TokenStorage;

namespace VelvaLin.Auth.Services;

/// <summary>
/// Сервис авторизации: вход по паролю, TOTP, refresh и logout.
///
/// Бэкенд (/api/auth/login) возвращает <see cref="LoginResponse"/> либо сразу
/// <c>step = "authenticated"</c> с JWT, либо <c>step = "totp_required"</c> с challenge_id.
/// Во втором случае сервис кидает <see cref="TotpRequiredException"/>, и UI должен
/// показать форму ввода TOTP; после ввода нужно вызвать <see cref="ConfirmTotpAsync"/>.
/// </summary>
public sealed class AuthService : IAuthService
{
    private readonly IApiClient      _api;
    private readonly ITokenStorage   _tokenStorage;
    private readonly IHwidService    _hwidService;

    // Запомнить ли сессию: задаётся при входе; refresh без входа в этом запуске идёт от сохранённого токена.
    private bool _rememberMe = true;

    // Refresh-токен текущей сессии: без «запомнить» его нет в хранилище, а выход должен его отозвать.
    private string? _refreshToken;

    public AuthService(IApiClient api, ITokenStorage tokenStorage, IHwidService hwidService)
    {
        _api          = api;
        _tokenStorage = tokenStorage;
        _hwidService  = hwidService;
    }

    public async Task<AuthResult> LoginAsync(string login, string password, bool rememberMe,
        CancellationToken ct = default)
    {
        // The hardware fingerprint is collected fresh for every login and sent with the
        // credentials.
        var hwid = await _hwidService.CollectAsync();

        var req = new LoginRequest
        {
            Login    = login,
            Password = password,
            Hwid     = HwidPayload.From(hwid)
        };

        // Only 401, 403 and 429 are translated. Other API errors reach the caller unchanged.
        var resp = await PostAuthAsync<LoginRequest>("/api/auth/login", req, ct);

        switch (resp.Step)
        {
            case "authenticated":
                return HandleAuthenticated(resp, rememberMe);

            case "totp_required":
                // challenge_id обязателен в этом шаге; если бэк его не прислал — структурированная ошибка.
                var challengeId = resp.ChallengeId
                    ?? throw new InvalidOperationException(
                        "backend вернул totp_required без challenge_id");
                // Nothing is stored at this point. Tokens and the remember-me flag are set only
                // when ConfirmTotpAsync succeeds.
                throw new TotpRequiredException(challengeId);

            default:
                throw new AuthException($"Неизвестный шаг авторизации: {resp.Step}");
        }
    }

    public async Task<AuthResult> ConfirmTotpAsync(string challengeId, string code,
        bool rememberMe, CancellationToken ct = default)
    {
        var req = new TotpRequest { ChallengeId = challengeId, Code = code };

        var resp = await PostAuthAsync<TotpRequest>("/api/auth/totp", req, ct);

        // Any step other than "authenticated" is reported as a wrong code, including a repeated
        // "totp_required".
        if (resp.Step != "authenticated")
        {
            throw new AuthException("Неверный TOTP-код. Попробуйте ещё раз.", "invalid_totp");
        }

        return HandleAuthenticated(resp, rememberMe);
    }

    public async Task<AuthResult> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        try
        {
            var req = new RefreshRequest { RefreshToken = refreshToken };
            var resp = await _api.PostAsync<RefreshRequest, RefreshApiResponse>(
                "/api/auth/refresh", req, ct);

            // A response missing either token is handled like a rejected refresh, and the caller
            // must log in again.
            if (resp.AccessToken is null || resp.RefreshToken is null)
                throw new TokenExpiredException();

            // Сразу обновляем токен в ApiClient, чтобы следующие запросы шли с новым аксесс-токеном.
            _api.SetAccessToken(resp.AccessToken);
            // The new refresh token is kept in memory so that logout can revoke it even when it is
            // not persisted.
            _refreshToken = resp.RefreshToken;

            // Сохраняем обновлённый refresh в защищённом хранилище — только если сессию просили запомнить.
            if (_rememberMe)
                _tokenStorage.Save(resp.RefreshToken);

            return new AuthResult
            {
                AccessToken  = resp.AccessToken,
                RefreshToken = resp.RefreshToken,
                MasterId     = string.Empty,  // refresh-ответ не возвращает профиль
                GameAccounts = new List<GameAccount>(),
                RememberMe   = _rememberMe
            };
        }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Сервер отверг refresh — очищаем хранилище и кидаем TokenExpiredException.
            _tokenStorage.Clear();
            throw new TokenExpiredException();
        }
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // Any failure here is swallowed, cancellation included. The finally block always drops the
        // access token and the stored refresh token.
        try
        {
            // The in-memory token comes first because a session without "remember me" never keeps
            // it in storage. The stored token covers a session restored without a login in this
            // run.
            var refresh = _refreshToken ?? _tokenStorage.Load();
            if (!string.IsNullOrEmpty(refresh))
            {
                var req = new LogoutRequest { RefreshToken = refresh };
                await _api.PostAsync("/api/auth/logout", req, ct);
            }
            // Если refresh нет — просто сбрасываем локально.
        }
        catch
        {
            // Ошибки от бэка не должны блокировать фактический выход.
        }
        finally
        {
            _api.ClearToken();
            _tokenStorage.Clear();
        }
    }

    /// <summary>
    /// POST входа/TOTP: отказы бэкенда переводятся в исключения авторизации —
    /// 401 → неверные данные (на шаге TOTP — неверный код), 403 → блокировка, 429 → лимит попыток.
    /// </summary>
    private async Task<LoginResponse> PostAuthAsync<TRequest>(string path, TRequest req, CancellationToken ct)
    {
        try
        {
            return await _api.PostAsync<TRequest, LoginResponse>(path, req, ct);
        }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            // On the TOTP step a 401 means a wrong code, not wrong credentials, so the user stays
            // on the code form.
            if (req is TotpRequest)
                throw new AuthException("Неверный TOTP-код. Попробуйте ещё раз.", "invalid_totp");
            throw new InvalidCredentialsException();
        }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new AccountBannedException(ex.Reason);
        }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // When the server sends no retry delay, the user is told to wait 60 seconds.
            throw new RateLimitException(ex.RetryAfterSeconds ?? 60);
        }
    }

    private AuthResult HandleAuthenticated(LoginResponse resp, bool rememberMe)
    {
        // These checks run before any state changes, so an incomplete response leaves the current
        // tokens and storage untouched. Profile is required because MasterId comes from it.
        if (resp.AccessToken is null || resp.RefreshToken is null || resp.Profile is null)
        {
            throw new AuthException("Неполный ответ от сервера авторизации.");
        }

        _api.SetAccessToken(resp.AccessToken);
        // The remember-me choice is recorded only after a complete response. RefreshAsync later
        // reuses it to decide whether to persist the rotated token.
        _rememberMe = rememberMe;
        _refreshToken = resp.RefreshToken;

        if (rememberMe)
        {
            _tokenStorage.Save(resp.RefreshToken);
        }
        else
        {
            // Прежняя запомненная сессия не должна восстановиться при следующем запуске.
            _tokenStorage.Clear();
        }

        return new AuthResult
        {
            AccessToken  = resp.AccessToken,
            RefreshToken = resp.RefreshToken,
            MasterId     = resp.Profile.Id.ToString(),
            GameAccounts = new List<GameAccount>(),
            RememberMe   = rememberMe
        };
    }
}

/// <summary>
/// Бросается <see cref="AuthService.LoginAsync"/>, когда сервер ответил
/// <c>step = totp_required</c>. UI ловит это и переключает форму в состояние TOTP-ввода,
/// после чего вызывает <see cref="AuthService.ConfirmTotpAsync"/>.
/// </summary>
public sealed class TotpRequiredException : Exception
{
    public TotpRequiredException(string challengeId)
        : base("Требуется код двухфакторной аутентификации.")
    {
        ChallengeId = challengeId;
    }

    public string ChallengeId { get; }
}
