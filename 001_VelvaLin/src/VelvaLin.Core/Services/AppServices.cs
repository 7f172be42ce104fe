using VelvaLin.Auth.Services;
using VelvaLin.Core.Services.ApiClient;
using VelvaLin.Core.Services.ConfigStore;
using VelvaLin.Core.Services.HwidService;
using VelvaLin.Core.Services.SelfUpdater;
using VelvaLin.Core.Services.TokenStorage;
using VelvaLin.Game.Services;
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Composition;
using VelvaLin.Updater.Exceptions;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Options;
using Serilog;

namespace VelvaLin.Core.Services;


/// <summary>
/// Глобальный service locator: App инициализирует, окна читают.
/// </summary>
public static class AppServices
{
    private static IApiClient? _apiClient;
    private static IAuthService? _authService;
    private static ITokenStorage? _tokenStorage;
    private static IGameLauncher? _gameLauncher;
    private static ISelfUpdater? _selfUpdater;
    private static IHwidService? _hwidService;
    private static UpdaterServices? _updater;

    /// <summary>
    /// <see cref="ApiClient.IApiClient"/> — все вызовы сервера лаунчера.
    /// </summary>
    public static IApiClient ApiClient =>
        _apiClient ?? throw new InvalidOperationException("AppServices.Initialize() не вызван.");
    /// <summary>
    /// Сценарии аккаунта: вход, обновление токенов и выход.
    /// </summary>
    public static IAuthService AuthService =>
        _authService ?? throw new InvalidOperationException("AppServices.Initialize() не вызван.");
    /// <summary>
    /// Место хранения refresh-токена.
    /// <see cref="ITokenStorage.Load"/> читает, что сохранили до этого.
    /// </summary>
    public static ITokenStorage TokenStorage =>
        _tokenStorage ?? throw new InvalidOperationException("AppServices.Initialize() не вызван.");
    /// <summary>
    /// Запуск игрового клиента.
    /// </summary>
    public static IGameLauncher GameLauncher =>
        _gameLauncher ?? throw new InvalidOperationException("AppServices.Initialize() не вызван.");
    /// <summary>
    /// Обновление самого лаунчера.
    /// </summary>
    public static ISelfUpdater SelfUpdater =>
        _selfUpdater ?? throw new InvalidOperationException("AppServices.Initialize() не вызван.");
    /// <summary>
    /// Вычисление аппаратного идентификатора машины.
    /// </summary>
    public static IHwidService HwidService =>
        _hwidService ?? throw new InvalidOperationException("AppServices.Initialize() не вызван.");
    /// <summary>
    /// Полный состав апдейтера клиента: ядро, хранилище состояния и результат сборки.
    /// <see cref="UpdaterServices.Updater"/> — обновление клиента, а
    /// <see cref="UpdaterServices.ConfigurationErrors"/> объясняет причину его отсутствия.
    /// </summary>
    public static UpdaterServices Updater =>
        _updater ?? throw new InvalidOperationException("AppServices.Initialize() не вызван.");

    /// <summary>Загружает настройки и создаёт сервисы лаунчера и апдейтера.</summary>
    public static void Initialize()
    {
        // Settings are loaded before any service is built, because the game launcher below
        // receives ConfigStore.Instance.
        ConfigStore.ConfigStore.Instance.Load();

        // The fields are assigned in dependency order: the api client, token storage and HWID
        // service must exist before the auth service and game launcher that take them.
        _apiClient = new ApiClient.ApiClient(Services.ApiClient.ApiClient.CreateHttpClient());
        _tokenStorage = DpapiTokenStorage.Instance;
        _hwidService = new HwidService.HwidService();
        _authService = new AuthService(_apiClient, _tokenStorage, _hwidService);
        _gameLauncher = new GameLauncher(_apiClient, ConfigStore.ConfigStore.Instance, _hwidService);

        // The updater must be created after _gameLauncher, since its process detector asks the
        // launcher whether the client is running.
        _updater = CreateUpdater(_gameLauncher);

        // Обновление самого лаунчера идёт по тем же зеркалам, что и обновление клиента,
        // и с той же политикой скачанных файлов.
        _selfUpdater = new SelfUpdater.SelfUpdater(
            () => _updater.GetOrderedMirrors()
                                .Select(m => m.BaseUri.ToString())
                                .ToList(),
            _updater.RemoteFiles);
    }

    /// <remarks>
    /// Настройки берутся из файла-перекрытия или из встроенного updater.json. Ошибка чтения
    /// или сборки не роняет лаунчер: она попадает в <see cref="UpdaterServices.ConfigurationErrors"/>
    /// и в лог.
    /// </remarks>
    private static UpdaterServices CreateUpdater(IGameLauncher gameLauncher)
    {
        // An override file, when present, fully replaces the embedded updater.json; the two are
        // never merged.
        var fileOverride = BundledConfig.OverridePath(UpdaterOptionsLoader.FileName);
        // This is used only in log messages to name where the bad settings came from.
        var source = fileOverride ?? "updater.json (встроенный)";

        UpdaterOptions options;
        string? configurationError = null;
        try
        {
            if (fileOverride is not null)
            {
                Log.Information("Апдейтер: настройки из {Path} (перекрывают встроенные)", fileOverride);
                options = UpdaterOptionsLoader.Load(fileOverride);
            }
            else
            {
                var embedded = BundledConfig.ReadEmbedded(UpdaterOptionsLoader.FileName);
                // A missing embedded resource yields default options and records no configuration
                // error here; whether that counts as configured is left to the composition.
                options = embedded is not null
                    ? UpdaterOptionsLoader.Parse(embedded)
                    : new UpdaterOptions();
            }
        }
        catch (UpdaterConfigurationException ex)
        {
            Log.Error(ex, "Апдейтер: некорректный {Path} — апдейтер не настроен", source);
            options = new UpdaterOptions();
            configurationError = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Апдейтер: не удалось прочитать {Path} — апдейтер не настроен", source);
            options = new UpdaterOptions();
            configurationError = $"не удалось прочитать updater.json: {ex.Message}";
        }

        UpdaterServices services;
        try
        {
            services = UpdaterComposition.Create(
                options,
                UpdaterPaths.Default(),
                new GameProcessDetector(gameLauncher),
                requestDecorators: null,
                fileUrlResolver: null,
                timeProvider: null,
                innerHandler: null);
        }
        catch (Exception ex)
        {
            // Несобранный апдейтер — не повод ронять лаунчер: обновление просто сообщит об ошибке.
            Log.Error(ex, "Апдейтер: не удалось создать компоненты");
            var error = $"апдейтер не удалось запустить: {ex.Message}";
            // Any configuration error goes first and the composition error second, so the root
            // cause is listed before the consequence.
            return new UpdaterServices
            {
                Updater = new UnavailableGameUpdater(error),
                StateStore = new InMemoryStateStore(),
                Options = options,
                ConfigurationErrors = configurationError is null ? [error] : [configurationError, error],
            };
        }

        // The read error is placed ahead of the composition's own errors, matching the order used
        // in the failure branch above.
        if (configurationError is not null)
        {
            // with — чтобы не потерять MirrorRanking, RemoteFiles и прочее, собранное композицией.
            services = services with
            {
                ConfigurationErrors = [configurationError, .. services.ConfigurationErrors],
            };
        }

        // When not configured, each error is logged separately so none is hidden behind the first.
        if (services.IsConfigured)
        {
            Log.Information(
                "Апдейтер настроен: зеркал {Count} ({Mirrors}), манифест {Manifest}, формат {Format}",
                options.Mirrors.Count,
                string.Join(", ", options.Mirrors.Select(m => m.Name)),
                options.ManifestUrl,
                options.ManifestFormat);
        }
        else
        {
            foreach (var error in services.ConfigurationErrors)
                Log.Error("Апдейтер не настроен: {Error}", error);
        }

        return services;
    }

    /// <summary>
    /// Апдейтер, который не удалось собрать: любое обновление сразу завершается ошибкой.
    /// </summary>
    private sealed class UnavailableGameUpdater(string message) : IGameUpdater
    {
        /// <summary>
        /// Progress is never reported and ct is ignored; the task is already completed when
        /// returned.
        /// </summary>
        public Task<UpdateResult> UpdateAsync(
            UpdateRequest request, IProgress<UpdateProgress>? progress, CancellationToken ct)
            => Task.FromResult(new UpdateResult
            {
                Outcome = UpdateOutcome.Failed,
                ErrorMessage = message,
            });
    }

    /// <summary>Состояние держится только в памяти.</summary>
    private sealed class InMemoryStateStore : IJsonFileStore<UpdaterState>
    {
        /// <summary>
        /// State is lost on restart. Load returns the same instance, so changes made to it without
        /// Save are still seen by the next Load.
        /// </summary>
        private UpdaterState _state = new();
        public string FilePath => string.Empty;

        public UpdaterState Load() => _state;
        public void Save(UpdaterState value) => _state = value;
    }
}

/// <summary>
/// Реализация <see cref="IGameProcessDetector"/> для апдейтера: спрашивает <see cref="IGameLauncher"/>.
/// </summary>
public sealed class GameProcessDetector : IGameProcessDetector
{
    private readonly IGameLauncher _launcher;

    public GameProcessDetector(IGameLauncher launcher)
    {
        _launcher = launcher;
    }

    /// <summary>
    /// Delegates to the launcher, so what counts as running is decided by
    /// IGameLauncher.IsClientRunning.
    /// </summary>
    public bool IsGameRunning(string clientDirectory) => _launcher.IsClientRunning(clientDirectory);
}
