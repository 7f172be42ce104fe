namespace VelvaLin.Auth.Exceptions;

/// <summary>Базовое исключение модуля авторизации VelvaLin.</summary>
public class AuthException : Exception
{
    public AuthException(string message, string? code = null)
        : base(message)
    {
        Code = code;
    }

    /// <summary>Машинный код ошибки (например, "invalid_credentials").</summary>
    public string? Code { get; }
}

/// <summary>Неверные данные для входа.</summary>
public sealed class InvalidCredentialsException : AuthException
{
    public InvalidCredentialsException()
        : base("Неверный логин или пароль.", "invalid_credentials") { }
}

/// <summary>Аккаунт заблокирован администратором.</summary>
public sealed class AccountBannedException : AuthException
{
    /// <param name="reason">Причина блокировки из ответа сервера, если он её сообщил.</param>
    public AccountBannedException(string? reason = null)
        : base(reason is null ? "Аккаунт заблокирован." : $"Аккаунт заблокирован: {reason}", "account_banned")
    {
        Reason = reason;
    }

    /// <summary>Причина блокировки, если доступна.</summary>
    public string? Reason { get; }
}

/// <summary>Превышен лимит попыток входа.</summary>
public sealed class RateLimitException : AuthException
{
    /// <param name="retryAfterSeconds">Через сколько секунд можно повторить вход.</param>
    public RateLimitException(int retryAfterSeconds)
        : base($"Слишком много попыток входа. Повторите через {retryAfterSeconds} с.", "rate_limited")
    {
        RetryAfterSeconds = retryAfterSeconds;
    }

    /// <summary>Секунды до разблокировки.</summary>
    public int RetryAfterSeconds { get; }
}

/// <summary>
/// Исключение, указывающее, что сессия истекла и требуется повторный вход.
/// </summary>
public sealed class TokenExpiredException : AuthException
{
    public TokenExpiredException()
        : base("Сессия истекла. Войдите заново.", "token_expired") { }
}
