using VelvaLin.Auth.Models;

namespace VelvaLin.Auth.Services;

/// <summary>Контракт сервиса авторизации лаунчера.</summary>
public interface IAuthService
{
    /// <summary>
    /// Выполняет вход пользователя. Если на аккаунте включён TOTP, метод бросает
    /// <see cref="TotpRequiredException"/> и UI обязан затем вызвать
    /// <see cref="ConfirmTotpAsync"/> с кодом пользователя.
    /// </summary>
    /// <exception cref="TotpRequiredException">Требуется TOTP-подтверждение.</exception>
    /// <exception cref="VelvaLin.Auth.Exceptions.AuthException">Ошибка авторизации.</exception>
    Task<AuthResult> LoginAsync(string login, string password, bool rememberMe, CancellationToken ct = default);

    /// <summary>
    /// Подтверждает вход кодом TOTP. <paramref name="challengeId"/> берётся из
    /// <see cref="TotpRequiredException.ChallengeId"/>.
    /// </summary>
    Task<AuthResult> ConfirmTotpAsync(string challengeId, string code, bool rememberMe, CancellationToken ct = default);

    /// <summary>Обновляет токены по refresh_token.</summary>
    /// <exception cref="VelvaLin.Auth.Exceptions.TokenExpiredException">Refresh не подошёл, нужен повторный вход.</exception>
    Task<AuthResult> RefreshAsync(string refreshToken, CancellationToken ct = default);

    /// <summary>Выполняет выход на бэке и очищает локальное хранилище токенов.</summary>
    Task LogoutAsync(CancellationToken ct = default);
}
