using System.Windows.Controls;

namespace VelvaLin.Shell.Views;

// Страница «Авторам контента»; разметка целиком в XAML.
public partial class CreatorsView : UserControl
{
    /// <summary>
    /// Only InitializeComponent is needed; no events are wired in code.
    /// </summary>
    public CreatorsView() => InitializeComponent();
}
