/*
 * Code-behind that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace VelvaLin.Shell.Views;

public partial class DevPanel : UserControl
{
    public DevPanel() => InitializeComponent();
}
