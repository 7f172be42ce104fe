using System.Text.Json.Serialization;

namespace VelvaLin.Game.Models;

/// <summary>
/// Запрос учётных данных для входа в игру по игровому аккаунту и HWID.
/// </summary>
public sealed class LoginTokenRequest
{
    [JsonPropertyName("game_account")] public string GameAccount { get; init; } = string.Empty;
    /// <summary>
    /// Typed object, so System.Text.Json writes the runtime shape of whatever is assigned.
    /// </summary>
    [JsonPropertyName("hwid")] public object Hwid { get; init; } = new();
}
