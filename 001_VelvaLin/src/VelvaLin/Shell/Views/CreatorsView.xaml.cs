using System.Windows.Controls;

namespace VelvaLin.Shell.Views;

// Представление creators-view.jsx; разметка целиком в XAML.
public partial class CreatorsView : UserControl
{
    public CreatorsView() => InitializeComponent();
}
