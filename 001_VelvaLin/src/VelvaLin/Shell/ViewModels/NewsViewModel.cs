/*
 * Builds item view models for two lists. Featured holds the first three items in source order. All
 * holds only the patch notes, newest first, or every item when there are no patch notes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using VelvaLin.Shell.Localization;
using VelvaLin.Shell.Models;
using VelvaLin.Shell.Services;

namespace VelvaLin.Shell.ViewModels;

public sealed class NewsViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public ObservableCollection<NewsItemViewModel> Featured { get; } = new();
    public ObservableCollection<NewsItemViewModel> All { get; } = new();

    public NewsViewModel(IEnumerable<NewsItem> items)
    {
        Replace(items);
    }

    public void Replace(IEnumerable<NewsItem> items)
    {
        var all = items.Select(i => new NewsItemViewModel(i)).ToList();
        var patch = all.Where(v => v.Item.IsPatchNote).ToList();

        Featured.Clear();
        foreach (var card in all.Take(3))
            Featured.Add(card);

        All.Clear();
        // Featured may therefore hold items that All lacks.
        foreach (var card in (patch.Count > 0 ? patch : all).OrderByDescending(v => v.Item.Date))
            All.Add(card);
    }

    /// <summary>
    /// Searches All first, then falls back to Featured for featured items that are not patch notes.
    /// </summary>
    public NewsItemViewModel? Find(string id) => All.FirstOrDefault(n => n.Id == id) ?? Featured.FirstOrDefault(n => n.Id == id);
}
