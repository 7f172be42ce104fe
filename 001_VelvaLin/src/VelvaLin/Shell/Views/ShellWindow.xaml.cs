using System;
using System.Windows;
using VelvaLin.Shell.Controls;
using VelvaLin.Shell.Localization;
using VelvaLin.Shell.Models;
using VelvaLin.Shell.Services;
using VelvaLin.Shell.ViewModels;

namespace VelvaLin.Views;

/// <summary>
/// Главное окно лаунчера: своя рамка (TopBar), страницы, нижняя панель и наложения.
/// Заголовок «VelvaLin» не переводится: по нему повторный запуск находит окно.
/// </summary>
public partial class ShellWindow : Window
{
    /// <summary>Развёрнутое окно без рамки выходит за край экрана на толщину рамки.</summary>
    private static readonly Thickness MaximizedInset = new(7);

    private readonly ShellViewModel _viewModel;
    private TrayIcon? _tray;

    public ShellWindow(ShellViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        UpdateLanguage();
        Loc.Instance.LanguageChanged += OnLanguageChanged;
        LauncherWebPage.Unavailable += OnWebPageUnavailable;
        viewModel.AfterLaunchRequested += OnAfterLaunchRequested;
        SizeChanged += (_, _) => ShellLayout.SetIsCompact(this, ActualWidth < ShellLayout.CompactWidthThreshold);
        StateChanged += (_, _) => Root.Margin = WindowState == WindowState.Maximized ? MaximizedInset : new Thickness(0);
        Closed += OnClosed;
    }

    /// <summary>Прячет окно в трей; клик по значку возвращает его.</summary>
    public void ShowInTray()
    {
        if (_tray is null)
        {
            _tray = new TrayIcon(Environment.ProcessPath, Title);
            _tray.Click += (_, _) => RestoreAndFocus();
        }

        _tray.Visible = true;
        Hide();
    }

    /// <summary>Возвращает окно из трея, скрытого или свёрнутого состояния и выводит вперёд.</summary>
    public void RestoreAndFocus()
    {
        if (_tray is not null) _tray.Visible = false;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        BringToFront();
    }

    /// <summary>Выводит окно на передний план.</summary>
    public void BringToFront()
    {
        Activate();
        Topmost = true;
        Topmost = false;
    }

    private void OnLanguageChanged(object? sender, EventArgs e) => UpdateLanguage();

    private void UpdateLanguage() => ShellLayout.SetIsRussian(this, Loc.Instance.IsRussian);

    // После запуска игры — в трей или закрыться, как выбрано в настройках.
    private void OnAfterLaunchRequested(object? sender, AfterLaunchAction action)
    {
        switch (action)
        {
            case AfterLaunchAction.MinimizeToTray:
                ShowInTray();
                break;
            case AfterLaunchAction.Close:
                Close();
                break;
        }
    }

    // WebView2 не встал — вместо встроенной страницы текстовая.
    private void OnWebPageUnavailable(object? sender, EventArgs e)
    {
        WebPageHost.Visibility = Visibility.Collapsed;
        WebFallback.Visibility = Visibility.Visible;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        Loc.Instance.LanguageChanged -= OnLanguageChanged;
        LauncherWebPage.Unavailable -= OnWebPageUnavailable;
        _viewModel.AfterLaunchRequested -= OnAfterLaunchRequested;
        _tray?.Dispose();
        _tray = null;
        _viewModel.Shutdown();
    }
}
