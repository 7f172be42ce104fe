namespace VelvaLin.Shell.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using VelvaLin.Shell.Localization;
using VelvaLin.Shell.Models;
using VelvaLin.Shell.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// One home-feed post, localised for the current UI language. A language change
/// recomputes the texts.
/// </summary>
public sealed class NewsItemViewModel : ObservableObject
{
	/// <summary>
	/// 3-letter month names for the card footer. Index = month - 1.
	/// </summary>
	private static readonly string[] MonthsEnShort = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN",
		"JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
	private static readonly string[] MonthsRuShort = { "ЯНВ", "ФЕВ", "МАР", "АПР", "МАЙ", "ИЮН",
		"ИЮЛ", "АВГ", "СЕН", "ОКТ", "НОЯ", "ДЕК" };
	private static readonly string[] MonthsEnLong = { "January", "February", "March", "April",
		"May", "June", "July", "August", "September", "October", "November", "December" };
	/// <summary>
	/// Genitive forms, because they follow the day number.
	/// </summary>
	private static readonly string[] MonthsRuLong = { "января", "февраля", "марта", "апреля",
		"мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря" };

	private ImageSource? image;

	public NewsItemViewModel(NewsItem item)
	{
		Item = item;
		this.image = ShellImages.Load(item.Image, 1000);
		if (item.ImageUrl != null) {
			// The task is not awaited, so the constructor returns with the bundled image already
			// set.
			_ = this.LoadRemoteImageAsync(item.ImageUrl);
		}
		// An empty property name tells WPF bindings that every property changed, so all localised
		// texts and dates refresh after a language switch.
		Loc.Instance.LanguageChanged += (_, _) => this.OnPropertyChanged(string.Empty);
	}

	public NewsItem Item { get; }
	public string Id => this.Item.Id;

	/// <summary>
	/// Card image: the bundled one first, swapped for the downloaded one once loaded.
	/// </summary>
	public ImageSource? Image
	{
		get => this.image;
		private set => this.SetProperty(ref this.image, value);
	}

	public string? Link => this.Item.Link?.Get(Loc.Instance.Language);

	/// <summary>
	/// Downloads the card image and swaps it in once loaded. The card
	/// keeps the bundled image until then.
	/// </summary>
	private async Task LoadRemoteImageAsync(string url)
	{
		var image = await RemoteImages.LoadAsync(url, 1000);
		if (image != null) {
			// The continuation after the await may not run on the UI thread, so the setter is
			// marshalled to the dispatcher. With no application, the download is discarded.
			Application.Current?.Dispatcher.Invoke(() => this.Image = image);
		}
	}

	public string Category => this.Item.Category.Get(Loc.Instance.Language);
	public string Title => this.Item.Title.Get(Loc.Instance.Language);

	/// <summary>
	/// "9 JAN 2026": the card footer.
	/// </summary>
	public string DateShort => FormatShort(this.Item.Date, Loc.Instance.IsRussian);

	/// <summary>
	/// "9 января 2026": the reader header.
	/// </summary>
	public string DateLong => FormatLong(this.Item.Date, Loc.Instance.IsRussian);
	/// <summary>
	/// Builds a new list on every read.
	/// </summary>
	public IReadOnlyList<string> Paragraphs =>
		this.Item.Body.Select(p => p.Get(Loc.Instance.Language)).ToList();

	/// <summary>
	/// Month is 1–12, so the index is 0–11: 2026-01-09 gives "9 JAN 2026".
	/// </summary>
	internal static string FormatShort(DateOnly d, bool ru) =>
		$"{d.Day} {(ru ? MonthsRuShort : MonthsEnShort)[d.Month - 1]} {d.Year}";

	internal static string FormatLong(DateOnly d, bool ru) =>
		$"{d.Day} {(ru ? MonthsRuLong : MonthsEnLong)[d.Month - 1]} {d.Year}";
}
