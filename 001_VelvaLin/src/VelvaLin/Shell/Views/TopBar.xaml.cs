using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using VelvaLin.Shell.ViewModels;

namespace VelvaLin.Shell.Views;

/// <summary>
/// Window chrome: minimize, maximize and close buttons, plus the sign-in and language
/// dropdowns.
/// </summary>
public partial class TopBar : UserControl
{
    const double DropdownRaise = 4;

    public TopBar()
    {
        InitializeComponent();
        AttachDropdown(SignInPopup, SignInAnchor, SignInToggle, SignInCard);
        AttachDropdown(LangPopup, LangAnchor, LangToggle, LangCard);
        DataContextChanged += OnDataContextChanged;
    }

    ShellViewModel? _viewModel;

    // PasswordBox не связывается с моделью: пароль передаётся из кода.
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null) _viewModel.Password = PasswordInput.Password;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribe from the previous model so a replaced DataContext no longer clears this box.
        if (_viewModel is not null) _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel = e.NewValue as ShellViewModel;
        if (_viewModel is not null) _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    // Модель очистила пароль (вход или выход) — очищаем и поле.
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ShellViewModel.Password) || _viewModel is null) return;
        // PropertyChanged may be raised off the UI thread. PasswordInput can only be touched on
        // its dispatcher, so the handler re-posts itself there.
        if (!Dispatcher.CheckAccess()) { _ = Dispatcher.InvokeAsync(() => OnViewModelPropertyChanged(sender, e)); return; }
        // Only an emptied model value is pushed to the box. The length check avoids a redundant
        // Clear, which would raise PasswordChanged again.
        if (_viewModel.Password.Length == 0 && PasswordInput.Password.Length > 0) PasswordInput.Clear();
    }

    // Язык выбран — карточка закрывается.
    private void OnLanguageClick(object sender, RoutedEventArgs e) => LangToggle.IsChecked = false;

    // Keeps each dropdown aligned to its anchor and carries keyboard focus into the card
    // and back to the toggle when it was opened from the keyboard.
    void AttachDropdown(Popup popup, FrameworkElement anchor, ToggleButton toggle, FrameworkElement card)
    {
        // Each AttachDropdown call captures its own flag, so the two dropdowns track focus
        // independently.
        var restoreFocus = false;
        anchor.SizeChanged += (_, _) => AlignDropdown(popup, anchor, card);

        popup.Opened += (_, _) =>
        {
            AlignDropdown(popup, anchor, card);
            restoreFocus = toggle.IsKeyboardFocused && InputManager.Current.MostRecentInputDevice is KeyboardDevice;
            if (restoreFocus)
            {
                _ = Dispatcher.InvokeAsync(() => card.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)), System.Windows.Threading.DispatcherPriority.Input);
            }
        };

        // Return focus to the toggle only if the dropdown was opened from the keyboard.
        popup.Closed += (_, _) =>
        {
            // Focus cannot land on a hidden toggle.
            if (restoreFocus && toggle.IsVisible)
            {
                _ = Dispatcher.InvokeAsync(() => toggle.Focus(), System.Windows.Threading.DispatcherPriority.Input);
            }

            restoreFocus = false;
        };

        // Enter closes the dropdown.
        card.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && popup.IsOpen)
            {
                // SetCurrentValue keeps any binding on IsOpen in place instead of overwriting it
                // with a local value.
                popup.SetCurrentValue(Popup.IsOpenProperty, false);
                e.Handled = true;
            }
        };
    }

    // Right-aligns the card with the anchor and raises it by DropdownRaise, compensating
    // for the margin of the popup's child.
    static void AlignDropdown(Popup popup, FrameworkElement anchor, FrameworkElement card)
    {
        Thickness childMargin = popup.Child is FrameworkElement { Margin: var margin } ? margin : default;
        // Width is NaN when not set explicitly, so the laid-out width is used instead.
        var cardWidth = double.IsNaN(card.Width) ? card.ActualWidth : card.Width;
        // Example: anchor 40 wide, card 200, margin left 8 gives 40 - 200 - 8 = -168, so the
        // card's right edge meets the anchor's.
        popup.HorizontalOffset = anchor.ActualWidth - cardWidth - childMargin.Left;
        // Example: anchor 32 high, margin top 8 gives 32 - 4 - 8 = 20, so the card starts at 28
        // and overlaps the anchor by 4.
        popup.VerticalOffset = anchor.ActualHeight - DropdownRaise - childMargin.Top;
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window is not null)
        {
            SystemCommands.MinimizeWindow(window);
        }
    }

    private void OnMaximizeClick(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window is null)
        {
            return;
        }

        if (window.WindowState == WindowState.Maximized)
        {
            SystemCommands.RestoreWindow(window);
        }
        else
        {
            SystemCommands.MaximizeWindow(window);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window is not null)
        {
            SystemCommands.CloseWindow(window);
        }
    }
}
