using System;
using System.Windows;
using System.Windows.Controls;
using VelvaLin.Shell.Services;

namespace VelvaLin.Shell.Views;

// Статья записи: переключается в корневом представлении шелла, не наложением.
public partial class ArticleView : UserControl
{
    public ArticleView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    // Для навигации с клавиатуры: при открытии фокус получает кнопка «Назад».
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // После Loaded разметка ещё не построена до конца, поэтому перекладываем установку фокуса на очередь.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The view may have been switched away or the button hidden before this queued call
            // runs, so focus is set only if both are still in place.
            if (IsLoaded && BackButton.IsVisible) BackButton.Focus();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // Ссылка записи открывается в браузере по умолчанию.
    private void OnLinkClick(object sender, RoutedEventArgs e)
    {
        // A missing or non-string Tag means the click does nothing.
        if ((sender as FrameworkElement)?.Tag is string url) ExternalLinks.OpenUrl(url);
    }
}
