using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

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
    }

    // Keeps each dropdown aligned to its anchor and carries keyboard focus into the card
    // and back to the toggle when it was opened from the keyboard.
    void AttachDropdown(Popup popup, FrameworkElement anchor, ToggleButton toggle, FrameworkElement card)
    {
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
                popup.SetCurrentValue(Popup.IsOpenProperty, false);
                e.Handled = true;
            }
        };
    }

    // Right-aligns the card with the anchor and raises it by DropdownRaise, compensating
    // for the margin of the popup's child.
    static void AlignDropdown(Popup popup, FrameworkElement anchor, FrameworkElement card)
    {
        Thickness stepClear = popup.Child is FrameworkElement { Margin: var margin } ? margin : default;
        var cardWidth = double.IsNaN(card.Width) ? card.ActualWidth : card.Width;
        popup.HorizontalOffset = anchor.ActualWidth - cardWidth - stepClear.Left;
        popup.VerticalOffset = anchor.ActualHeight - DropdownRaise - stepClear.Top;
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
