using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace VelvaLin.Views;

/// <summary>
/// Заставка запуска. Модели представления нет: <see cref="App"/> ведёт её методами —
/// статус, прогресс, ошибка подключения с «Повторить»/«Закрыть» и блок поддержки.
/// </summary>
public partial class SplashWindow : Window
{
    private TaskCompletionSource<bool>? _error;

    public SplashWindow()
    {
        InitializeComponent();
        // Закрытие окна на ошибке подключения — тот же ответ, что и «Закрыть».
        Closed += (_, _) => _error?.TrySetResult(false);
    }

    /// <summary>Игрок нажал «Написать в поддержку».</summary>
    public event EventHandler? SupportRequested;

    /// <summary>Строка статуса.</summary>
    public void SetStatus(string text) => OnUi(() => StatusText.Text = text);

    /// <summary>Определённый прогресс: <paramref name="value"/> из <paramref name="maximum"/>.</summary>
    public void SetProgress(double value, double maximum) => OnUi(() =>
    {
        Progress.IsIndeterminate = false;
        Progress.Maximum = maximum;
        Progress.Value = value;
    });

    /// <summary>Неопределённый прогресс.</summary>
    public void SetIndeterminate() => OnUi(() => Progress.IsIndeterminate = true);

    /// <summary>Показывает блок поддержки с подсказкой.</summary>
    public void ShowSupport(string hint) => OnUi(() =>
    {
        HintText.Text = hint;
        SupportPanel.Visibility = Visibility.Visible;
    });

    /// <summary>Подсказка блока поддержки. Вызывается и из фонового потока.</summary>
    public void SetHint(string text) => OnUi(() => HintText.Text = text);

    /// <summary>Пока заявка уходит, кнопка поддержки недоступна.</summary>
    public void SetSupportBusy(bool busy) => OnUi(() =>
    {
        SupportButton.IsEnabled = !busy;
        SupportSpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    });

    /// <summary>
    /// Показывает ошибку с «Повторить» и «Закрыть».
    /// </summary>
    /// <returns>true — «Повторить»; false — «Закрыть» или окно закрыто.</returns>
    public Task<bool> ShowErrorAsync(string message)
    {
        _error?.TrySetResult(false);
        var error = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _error = error;
        ErrorText.Text = message;
        ErrorPanel.Visibility = Visibility.Visible;
        Progress.Visibility = Visibility.Collapsed;
        if (IsVisible) RetryButton.Focus();
        return error.Task;
    }

    private void OnRetryClick(object sender, RoutedEventArgs e)
    {
        ErrorPanel.Visibility = Visibility.Collapsed;
        Progress.Visibility = Visibility.Visible;
        Progress.IsIndeterminate = true;
        _error?.TrySetResult(true);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => _error?.TrySetResult(false);

    private void OnSupportClick(object sender, RoutedEventArgs e) => SupportRequested?.Invoke(this, EventArgs.Empty);

    // Окно без рамки перетаскивается за любое место.
    private void OnDragMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void OnUi(Action action)
    {
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.BeginInvoke(action);
    }
}
