namespace VelvaLin.Core.Services.ApiClient;

/// <summary>Контракт HTTP-клиента для взаимодействия с бэкендом VelvaLin.</summary>
public interface IApiClient
{
    /// <summary>
    /// Выполняет GET-запрос и десериализует ответ.
    /// Автоматически прикладывает заголовок Authorization, если установлен аксесс-токен.
    /// </summary>
    Task<T> GetAsync<T>(string path, CancellationToken ct = default);

    /// <summary>
    /// Выполняет POST-запрос с телом и десериализует ответ.
    /// Автоматически прикладывает заголовок Authorization, если установлен аксесс-токен.
    /// </summary>
    Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest body, CancellationToken ct = default);

    /// <summary>
    /// Выполняет POST-запрос без ожидания тела ответа.
    /// Используется для операций вроде logout, где нужен лишь статус.
    /// </summary>
    Task PostAsync<TRequest>(string path, TRequest body, CancellationToken ct = default);

    /// <summary>Устанавливает аксесс-токен для всех последующих запросов.</summary>
    void SetAccessToken(string token);

    /// <summary>Очищает сохранённый аксесс-токен (после разлогина).</summary>
    void ClearToken();
}
