namespace VelvaLin.Shell.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using VelvaLin.Shell.Controls;
using VelvaLin.Shell.Localization;
using VelvaLin.Shell.Models;
using VelvaLin.Shell.Services;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// One realm, localised for the rail and the detail page.
/// </summary>
public sealed class ServerViewModel : ObservableObject
{
	private ServerStatus status;
	private LocalizedText? statusMessage;
	private ImageSource? art;
	private double artPositionX;
	private double artPositionY;
	private VelvaLin.Core.Services.Content.LauncherContent.ServerInfo? overrideInfo;
	private string? overrideArtUrl;

	public ServerViewModel(ServerInfo info, ServerStatus status = ServerStatus.Online)
	{
		this.Info = info;
		this.status = status;
		this.art = ShellImages.Load(info.ArtImage, 1600);
		(this.artPositionX, this.artPositionY) = CoverImage.ParseCssPosition(info.ArtPosition);
		Loc.Instance.LanguageChanged += (_, _) => this.OnPropertyChanged(string.Empty);
	}

	public ServerInfo Info { get; }
	public string Id => this.Info.Id;
	public string Name => this.Info.Name;

	public ServerStatus Status
	{
		get => this.status;
		set
		{
			if (this.SetProperty(ref this.status, value)) {
				this.OnPropertyChanged(nameof(this.IsOnline));
				this.OnPropertyChanged(nameof(this.StatusLabel));
				this.OnPropertyChanged(nameof(this.StatusChipLabel));
			}
		}
	}

	public bool IsOnline => this.status == ServerStatus.Online;

	/// <summary>
	/// Catalog-authored status text under the details header.
	/// Null = fall back to the generic Online/Maintenance/Offline label.
	/// </summary>
	public LocalizedText? StatusMessage
	{
		get => this.statusMessage;
		set
		{
			if (this.SetProperty(ref this.statusMessage, value)) {
				this.OnPropertyChanged(nameof(this.StatusMessageText));
			}
		}
	}

	public string? StatusMessageText => this.statusMessage?.Get(Loc.Instance.Language);

	/// <summary>
	/// Server art: the bundled image, or the catalog's art once downloaded.
	/// </summary>
	public ImageSource? Art
	{
		get => this.art;
		private set => this.SetProperty(ref this.art, value);
	}

	/// <summary>
	/// Art anchor from the catalog (CSS background-position), 0..1.
	/// </summary>
	public double ArtPositionX
	{
		get => this.artPositionX;
		private set => this.SetProperty(ref this.artPositionX, value);
	}

	public double ArtPositionY
	{
		get => this.artPositionY;
		private set => this.SetProperty(ref this.artPositionY, value);
	}

	public string Description
	{
		get
		{
			var text = this.overrideInfo?.Description.Get(Loc.Instance.Language);
			return string.IsNullOrEmpty(text) ? this.Info.Description.Get(Loc.Instance.Language) : text;
		}
	}

	public IReadOnlyList<string> Stats => Pick(this.overrideInfo?.Stats)
		?? this.Info.Stats.Select(s => s.Get(Loc.Instance.Language)).ToList();

	public IReadOnlyList<string> Tags => Pick(this.overrideInfo?.Tags)
		?? this.Info.Tags.Select(s => s.Get(Loc.Instance.Language)).ToList();

	/// <summary>
	/// API override in the current language. Falls back to the other one; null when
	/// both are empty.
	/// </summary>
	private static IReadOnlyList<string>? Pick(Core.Services.Content.LauncherContent.Lists? lists)
	{
		if (lists == null) {
			return null;
		}
		var primary = Loc.Instance.IsRussian ? lists.Ru : lists.En;
		var alt = Loc.Instance.IsRussian ? lists.En : lists.Ru;
		return primary.Count > 0 ? primary : alt.Count > 0 ? alt : null;
	}

	/// <summary>
	/// Applies the catalog entry: description over the bundled one, art url swapped in
	/// and downloaded, stats/tags as bilingual lists.
	/// </summary>
	public void ApplyInfo(Core.Services.Content.LauncherContent.ServerInfo? info)
	{
		this.overrideInfo = info;
		(this.ArtPositionX, this.ArtPositionY) = CoverImage.ParseCssPosition(
			!string.IsNullOrEmpty(info?.ArtPosition) ? info.ArtPosition : this.Info.ArtPosition);
		var url = info?.Art;
		if (url != this.overrideArtUrl) {
			this.overrideArtUrl = url;
			if (url == null) {
				this.Art = ShellImages.Load(this.Info.ArtImage, 1600);
			} else {
				_ = this.LoadArtAsync(url);
			}
		}
		this.OnPropertyChanged(nameof(this.Description));
		this.OnPropertyChanged(nameof(this.Stats));
		this.OnPropertyChanged(nameof(this.Tags));
	}

	private async Task LoadArtAsync(string url)
	{
		var image = await RemoteImages.LoadAsync(url, 1600);
		if (image != null && url == this.overrideArtUrl) {
			Application.Current?.Dispatcher.Invoke(() => this.Art = image);
		}
	}

	public string StatusLabel => Loc.Instance.Get(StatusKey(this.status));
	public string StatusChipLabel => Loc.Instance.Get("srv_" + StatusKey(this.status));

	internal static string StatusKey(ServerStatus s) => s switch {
		ServerStatus.Maintenance => "maintenance",
		ServerStatus.Offline => "offline",
		_ => "online"
	};
}
