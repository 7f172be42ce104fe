/*
 * Hosts an embedded launcher page in a WebView2 composition control, showing either an https
 * address or an HTML fragment wrapped in a branded page. Loaded runs InitAsync, which creates or
 * reuses a shared browser environment, locks down the browser settings, maps a virtual host to a
 * local fonts folder, hooks the navigation events and then calls Reload. Changes to Html or Url
 * also call Reload, which does nothing until setup has finished. Reload sets a loading flag, and
 * OnNavigationStarting uses it to let the initial load through while cancelling later navigations.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Serilog;
using VelvaLin.Shell.Services;

namespace VelvaLin.Shell.Controls;

/// <summary>
/// Встроенная страница лаунчера: брендовый HTML или https-адрес через
/// WebView2 Composition — без скриптов, с брендовыми шрифтами из локальной
/// папки и прозрачным фоном.
/// </summary>
public sealed class LauncherWebPage : Grid
{
    /// <summary>
    /// Changing either property reloads the page; before initialisation the call is ignored, and
    /// InitAsync picks up the current values when it finishes.
    /// </summary>
    public static readonly DependencyProperty HtmlProperty =
        DependencyProperty.Register(nameof(Html), typeof(string), typeof(LauncherWebPage),
            new PropertyMetadata(null, static (d, _) => ((LauncherWebPage)d).Reload()));

    public static readonly DependencyProperty UrlProperty =
        DependencyProperty.Register(nameof(Url), typeof(string), typeof(LauncherWebPage),
            new PropertyMetadata(null, static (d, _) => ((LauncherWebPage)d).Reload()));

    /* Виртуальный хост, за которым лежит папка со шрифтами страниц. */
    private const string FontsHost = "launcher.local";

    /// <summary>
    /// Replaced rather than reused on every Unloaded, which is why the field is not readonly.
    /// </summary>
    private Microsoft.Web.WebView2.Wpf.WebView2CompositionControl _view = CreateView();

    /// <summary>
    /// Static, so every instance shares one environment task; the first InitAsync starts it and
    /// later ones await the same task.
    /// </summary>
    private static System.Threading.Tasks.Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment>? _environment;

    /// <summary>
    /// _ready is set only after setup succeeds and is cleared on Unloaded. _loading is set by
    /// Reload and cleared in NavigationCompleted, whether the load succeeded or not.
    /// </summary>
    private bool _ready;
    private bool _loading;

    public LauncherWebPage()
    {
        Children.Add(_view);
        Loaded += async (_, _) => await InitAsync();
        /* Выгрузка освобождает WebView2; на его место встаёт новый, и следующая загрузка поднимает страницу заново. */
        Unloaded += (_, _) =>
        {
            _view.Dispose();
            Children.Remove(_view);
            _view = CreateView();
            Children.Add(_view);
            _ready = false;
        };
    }

    private static Microsoft.Web.WebView2.Wpf.WebView2CompositionControl CreateView() => new()
    {
        DefaultBackgroundColor = System.Drawing.Color.Transparent,
    };

    public string? Html { get => (string?)GetValue(HtmlProperty); set => SetValue(HtmlProperty, value); }
    public string? Url { get => (string?)GetValue(UrlProperty); set => SetValue(UrlProperty, value); }

    /* Страница не встала (среда/контрол). */
    public static event EventHandler? Unavailable;

    private async System.Threading.Tasks.Task InitAsync()
    {
        // A repeated Loaded with no Unloaded in between does not attach a second set of handlers.
        if (_ready)
        {
            return;
        }

        try
        {
            _environment ??= CreateEnvironmentAsync();
            await _view.EnsureCoreWebView2Async(await _environment);

            var core = _view.CoreWebView2;
            var s = core.Settings;
            // The page runs without scripts, host messaging, dev tools, context menus, script
            // dialogs, zoom, browser shortcuts or autofill.
            s.IsScriptEnabled = false;
            s.IsWebMessageEnabled = false;
            s.AreDevToolsEnabled = false;
            s.AreDefaultContextMenusEnabled = false;
            s.AreDefaultScriptDialogsEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            // Serves the font files under the FontsHost name that the @font-face rules in Wrap
            // reference; FontsFolder copies any missing fonts to disk before the mapping is made.
            core.SetVirtualHostNameToFolderMapping(FontsHost, FontsFolder(),
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
            core.NavigationStarting += OnNavigationStarting;
            core.NavigationCompleted += (_, e) =>
            {
                _loading = false;
                if (!e.IsSuccess)
                {
                    Log.Warning("Страница лаунчера не загрузилась: {Status}", e.WebErrorStatus);
                }
            };
            core.NewWindowRequested += (_, e) =>
            {
                // Marking the request handled prevents a new browser window from opening; only a
                // user-initiated request is passed on to ExternalLinks.OpenUrl.
                e.Handled = true;
                if (e.IsUserInitiated)
                {
                    ExternalLinks.OpenUrl(e.Uri);
                }
            };
            /* Скачивания и запуск внешних схем со страницы отклоняются. */
            core.DownloadStarting += (_, e) =>
            {
                Log.Warning("Страница лаунчера: скачивание {Uri} отклонено", e.DownloadOperation.Uri);
                e.Cancel = true;
            };
            core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
            // Set before Reload, which returns early while _ready is false.
            _ready = true;
            Reload();
        }
        catch (Exception ex)
        {
            // Any failure during setup leaves _ready false, so Reload keeps ignoring property
            // changes. The static Unavailable event is raised with this instance as the sender.
            Log.Warning(ex, "WebView2 недоступен — встроенная страница");
            Unavailable?.Invoke(this, EventArgs.Empty);
        }
    }

    private static readonly string[] FontFiles =
    {
        "Manrope-Regular.ttf", "Manrope-Medium.ttf", "Manrope-SemiBold.ttf", "Manrope-Bold.ttf",
        "CormorantGaramond-Medium.ttf", "CormorantGaramond-SemiBold.ttf", "CormorantGaramond-Bold.ttf",
    };

    private static System.Threading.Tasks.Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> CreateEnvironmentAsync()
    {
        // Browser profile data is kept under the local application data folder; the null first
        // argument leaves the choice of runtime to WebView2.
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VelvaLin", "WebView2");
        return Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
            null, root,
            new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(
                // SmartScreen отключён: без проверочных запросов к серверам Microsoft
                additionalBrowserArguments: "--disable-features=msSmartScreenProtection"));
    }

    /// <summary>Загрузка https-адреса, иначе — обёрнутого HTML.</summary>
    private void Reload()
    {
        if (!_ready)
        {
            return;
        }

        _loading = true;
        // An address that is not an absolute https URI, such as an http one, is ignored and the
        // Html fragment is shown instead. Null Html wraps an empty body.
        if (!string.IsNullOrWhiteSpace(Url) && IsHttps(Url))
        {
            _view.CoreWebView2.Navigate(Url);
            return;
        }

        _view.CoreWebView2.NavigateToString(Wrap(Html ?? string.Empty));
    }

    /// <summary>
    /// Во время загрузки пропускаются https-редиректы, data:/about: и сам адрес
    /// страницы; остальные переходы отменяются, а начатые пользователем
    /// открываются во внешнем браузере.
    /// </summary>
    private void OnNavigationStarting(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
    {
        if (_loading)
        {
            // Once NavigationCompleted clears _loading, this whole check is skipped, so even a
            // link back to the same address is cancelled.
            bool allowed = (e.IsRedirected && IsHttps(e.Uri))
                || e.Uri.StartsWith("data:", StringComparison.Ordinal)
                || e.Uri.StartsWith("about:", StringComparison.Ordinal)
                || SameAsTarget(e.Uri);
            if (allowed)
            {
                return;
            }
        }

        // Cancelling before handing off keeps the embedded view on its own page; a navigation the
        // user did not start is dropped silently.
        e.Cancel = true;
        if (e.IsUserInitiated)
        {
            ExternalLinks.OpenUrl(e.Uri);
        }
    }

    /// <summary>
    /// Relative strings and any scheme other than https return false.
    /// </summary>
    internal static bool IsHttps(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Compares ignoring case and trailing slashes, so a target ending in '/' still matches the
    /// same address without it. When no Url is set, nothing matches.
    /// </summary>
    private bool SameAsTarget(string uri)
        => !string.IsNullOrWhiteSpace(Url) && string.Equals(uri.TrimEnd('/'), Url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Обёртка фрагмента в полную страницу на брендовом шрифте и прозрачном холсте.</summary>
    internal static string Wrap(string html) => $$"""
        <!doctype html>
        <html><head><meta charset="utf-8">
        <meta http-equiv="Content-Security-Policy" content="default-src 'none'; img-src https: data:; style-src 'unsafe-inline' https:; font-src https: data:; media-src https:">
        <style>
          @font-face { font-family: Manrope; src: url(https://{{FontsHost}}/Manrope-Regular.ttf); font-weight: 400; }
          @font-face { font-family: Manrope; src: url(https://{{FontsHost}}/Manrope-Medium.ttf); font-weight: 500; }
          @font-face { font-family: Manrope; src: url(https://{{FontsHost}}/Manrope-SemiBold.ttf); font-weight: 600; }
          @font-face { font-family: Manrope; src: url(https://{{FontsHost}}/Manrope-Bold.ttf); font-weight: 700; }
          @font-face { font-family: "Cormorant Garamond"; src: url(https://{{FontsHost}}/CormorantGaramond-Medium.ttf); font-weight: 500; }
          @font-face { font-family: "Cormorant Garamond"; src: url(https://{{FontsHost}}/CormorantGaramond-SemiBold.ttf); font-weight: 600; }
          @font-face { font-family: "Cormorant Garamond"; src: url(https://{{FontsHost}}/CormorantGaramond-Bold.ttf); font-weight: 700; }
          :root { color-scheme: dark; --bg: #0E0F12; --s1: #14161A; --s2: #1A1C21; --s3: #22252B; --line: rgba(255,255,255,.10);
                  --ink: #EEECE6; --dim: #A9A69E; --mute: #6F6D68; --gold: #C9A45C; --gold2: #E3C27F; }
          html, body { margin: 0; background: transparent; color: var(--ink); font: 14px/1.6 Manrope, "Segoe UI", sans-serif; }
          body { padding: 28px 32px; }
          h1, h2, h3 { font-family: "Cormorant Garamond", Georgia, serif; font-weight: 600; color: var(--gold2); line-height: 1.2; }
          a { color: var(--gold2); }
          img { max-width: 100%; }
          ::-webkit-scrollbar { width: 8px; } ::-webkit-scrollbar-thumb { background: #2B2E35; border-radius: 4px; }
        </style></head>
        <body>{{html}}</body></html>
        """;

    /// <summary>Шрифты страниц на диске — папка виртуального хоста.</summary>
    private static string FontsFolder()
    {
        // Runs on every InitAsync, and the folder is created if it is absent.
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VelvaLin", "webfonts");
        Directory.CreateDirectory(dir);
        foreach (string name in FontFiles)
        {
            string file = Path.Combine(dir, name);
            // Existing files are left as they are, so only missing fonts are copied from the
            // application resources.
            if (File.Exists(file))
            {
                continue;
            }

            try
            {
                var res = Application.GetResourceStream(
                    new Uri("pack://application:,,,/Assets/Fonts/" + name, UriKind.Absolute));
                if (res is not null)
                {
                    using var stream = res.Stream;
                    using var to = File.Create(file);
                    stream.CopyTo(to);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A font that cannot be written is skipped and logged at debug level. The folder
                // path is returned either way, so the page falls back to the later fonts in its
                // CSS font stacks.
                Log.Debug(ex, "Шрифт {Font} для страниц не выложен", name);
            }
        }

        return dir;
    }
}
