namespace VelvaLin.Core.Services.HwidService;

/// <summary>
/// Сервис сбора аппаратного ID (HWID) машины.
/// </summary>
public interface IHwidService
{
    /// <summary>
    /// Асинхронно собирает все 6 полей HWID-фингерпринта.
    /// </summary>
    Task<HwidFingerprint> CollectAsync();
}
