/*
 * Defines the JSON shapes exchanged with the sign-in endpoints and the in-app result of a
 * successful sign-in. System.Text.Json maps each property to the name in its JsonPropertyName
 * attribute, so renaming a C# property keeps the wire format and editing an attribute string
 * changes it. Request types mark every field required, so callers must set them all when
 * constructing. Response types default strings to empty or null, so a field missing from a reply
 * leaves a default value in place. HwidPayload.From copies a fingerprint into request form field
 * by field, and AuthResult is what the shell receives after login, TOTP confirmation or refresh.
 */
using System.Text.Json.Serialization;

namespace VelvaLin.Auth.Models;

/// <summary>Тело запроса POST /api/auth/login.</summary>
public sealed class LoginRequest
{
    [JsonPropertyName("login")]
    public required string Login { get; init; }

    [JsonPropertyName("password")]
    public required string Password { get; init; }

    /// <summary>
    /// Sent as a nested JSON object under "hwid", not as flat top-level fields.
    /// </summary>
    [JsonPropertyName("hwid")]
    public required HwidPayload Hwid { get; init; }
}

/// <summary>Fingerprint HWID, передаваемый при входе.</summary>
public sealed class HwidPayload
{
    [JsonPropertyName("strict")]
    public string Strict { get; init; } = string.Empty;

    [JsonPropertyName("loose")]
    public string Loose { get; init; } = string.Empty;

    [JsonPropertyName("mac")]
    public string Mac { get; init; } = string.Empty;

    [JsonPropertyName("gateway_mac")]
    public string GatewayMac { get; init; } = string.Empty;

    /// <summary>
    /// The only nullable fingerprint field. Every other field defaults to an empty string when not
    /// set.
    /// </summary>
    [JsonPropertyName("wifi_ssid")]
    public string? WifiSsid { get; init; }

    [JsonPropertyName("machine_guid")]
    public string MachineGuid { get; init; } = string.Empty;

    /// <summary>Отпечаток в виде для запросов (вход, игровой токен).</summary>
    public static HwidPayload From(VelvaLin.Core.Services.HwidService.HwidFingerprint hwid) => new()
    {
        Strict      = hwid.Strict,
        Loose       = hwid.Loose,
        Mac         = hwid.Mac,
        GatewayMac  = hwid.GatewayMac,
        WifiSsid    = hwid.WifiSsid,
        MachineGuid = hwid.MachineGuid
    };
}

/// <summary>Ответ POST /api/auth/login. step = "authenticated" или "totp_required".</summary>
public sealed class LoginResponse
{
    /// <summary>
    /// Empty when the reply lacks "step", so a comparison against either documented step value
    /// fails.
    /// </summary>
    [JsonPropertyName("step")]
    public string Step { get; init; } = string.Empty;

    [JsonPropertyName("access_token")]
    public string? AccessToken { get; init; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; init; }

    [JsonPropertyName("profile")]
    public LoginProfile? Profile { get; init; }

    /// <summary>
    /// An absent score deserializes as 0.
    /// </summary>
    [JsonPropertyName("trust_score")]
    public int TrustScore { get; init; }

    [JsonPropertyName("challenge_id")]
    public string? ChallengeId { get; init; }
}

/// <summary>Профиль мастер-аккаунта из ответа входа.</summary>
public sealed class LoginProfile
{
    /// <summary>Идентификатор мастер-аккаунта.</summary>
    [JsonPropertyName("id")]
    public long Id { get; init; }
}

/// <summary>Игровой аккаунт пользователя.</summary>
public sealed class GameAccount
{
    [JsonPropertyName("login")]
    public string Login { get; init; } = string.Empty;

    [JsonPropertyName("online")]
    public bool IsOnline { get; init; }

    [JsonPropertyName("trusted_pc")]
    public bool TrustedPc { get; init; }

    /// <summary>
    /// May be empty. ShellViewModel then falls back to Login, then to the typed login, when it
    /// builds the signed-in name.
    /// </summary>
    [JsonPropertyName("display_name")]
    public string DisplayName { get; init; } = string.Empty;
}

/// <summary>Тело запроса POST /api/auth/totp: код второго шага входа.</summary>
public sealed class TotpRequest
{
    /// <summary>
    /// The challenge id taken from LoginResponse.ChallengeId, sent back together with the user's
    /// code.
    /// </summary>
    [JsonPropertyName("challenge_id")]
    public required string ChallengeId { get; init; }

    [JsonPropertyName("code")]
    public required string Code { get; init; }
}

/// <summary>Тело запроса POST /api/auth/refresh.</summary>
public sealed class RefreshRequest
{
    [JsonPropertyName("refresh_token")]
    public required string RefreshToken { get; init; }
}

/// <summary>Ответ POST /api/auth/refresh: новая пара токенов.</summary>
public sealed class RefreshApiResponse
{
    /// <summary>
    /// Both tokens are nullable, so a reply without them deserializes to nulls that the caller must
    /// check.
    /// </summary>
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; init; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; init; }
}

/// <summary>Тело запроса POST /api/auth/logout.</summary>
public sealed class LogoutRequest
{
    [JsonPropertyName("refresh_token")]
    public required string RefreshToken { get; init; }
}

/// <summary>Результат успешной авторизации, возвращаемый из AuthService.</summary>
public sealed class AuthResult
{
    public required string             AccessToken    { get; init; }
    public required string             RefreshToken   { get; init; }
    /// <summary>
    /// A string, whereas LoginProfile.Id is a long, so building this result from a login reply
    /// needs a conversion.
    /// </summary>
    public required string             MasterId       { get; init; }
    /// <summary>
    /// May be empty. ShellViewModel takes only the first entry and copes with none.
    /// </summary>
    public required List<GameAccount>  GameAccounts   { get; init; }

    /// <summary>Запомнить сессию между запусками лаунчера.</summary>
    public bool RememberMe { get; init; }
}
