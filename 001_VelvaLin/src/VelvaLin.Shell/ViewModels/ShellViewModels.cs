using VelvaLin.Shell.Models;

namespace VelvaLin.Shell.ViewModels;

/// <summary>Страница шелла. <see cref="ShellPage.Article"/> — внутренняя, не в диапазоне <see cref="ShellTab"/>.</summary>
public enum ShellPage
{
    Home,
    About,
    Creators,
    NewPlayers,
    PatchNotes,
    Article,
}
