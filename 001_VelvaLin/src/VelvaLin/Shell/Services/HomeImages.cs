/*
 * Exposes two home-page illustrations as image sources, and every read of either property calls
 * ShellImages.Load again.
 */
using VelvaLin.Shell.Services;

namespace VelvaLin.Shell.Views;

// Иллюстрации главной страницы из ресурсов оболочки.
public static class HomeImages
{
    public static System.Windows.Media.ImageSource? Chest => ShellImages.Load("art-chest.jpg", 0);

    public static System.Windows.Media.ImageSource? Support => ShellImages.Load("art-support.png", 0);
}
