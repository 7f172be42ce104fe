using System.Text.Json.Serialization;

namespace VelvaLin.Game.Models;

/// <summary>
/// Ответ на <see cref="LoginTokenRequest"/>: учётные данные и адрес сервера входа.
/// </summary>
public sealed class LoginTokenResponse
{
    /// <summary>
    /// Логин для входа в игру.
    /// </summary>
    [JsonPropertyName("game_login")] public string GameLogin { get; init; } = string.Empty;
    /// <summary>
    /// Пароль для входа в игру.
    /// </summary>
    [JsonPropertyName("game_pass")] public string GamePass { get; init; } = string.Empty;
    /// <summary>
    /// Empty when the response omits login_server_host.
    /// </summary>
    [JsonPropertyName("login_server_host")] public string LoginServerHost { get; init; } = string.Empty;
    /// <summary>
    /// 2106 is used only when the response has no "port" field; an explicit value in the JSON
    /// replaces it.
    /// </summary>
    [JsonPropertyName("port")] public int Port { get; init; } = 2106;
}
