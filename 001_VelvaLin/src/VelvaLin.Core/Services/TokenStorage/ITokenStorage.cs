namespace VelvaLin.Core.Services.TokenStorage;

/// <summary>
/// Контракт защищённого хранилища refresh-токена.
/// </summary>
public interface ITokenStorage
{
    /// <summary>Зашифровывает и сохраняет refresh-токен на диск.</summary>
    void Save(string refreshToken);

    /// <summary>Расшифровывает и возвращает refresh-токен. Null — если нет сохранённого или файл невалиден.</summary>
    string? Load();

    /// <summary>Удаляет файл токена с диска.</summary>
    void Clear();
}
