using System.Windows.Controls;

namespace VelvaLin.Shell.Views;

/// <summary>
/// Notice shown while an update is in progress.
/// </summary>
public partial class UpdateNotice : UserControl
{
    public UpdateNotice()
    {
        InitializeComponent();
    }
}
