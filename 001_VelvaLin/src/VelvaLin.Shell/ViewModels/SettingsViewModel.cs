/*
 * Settings page state with two sets of values: committed fields that the rest of the shell reads,
 * and draft properties that the page binds to. Edits change only the draft until SaveCommand runs
 * Save, which commits the integration flags, then the launch settings, and then raises Saved.
 * Apply ends with ResetDraft, so after a commit the draft matches the committed values again. The
 * language values are kept to "ru" or "en", and the speed limit to 1..100, whether they arrive
 * through a draft setter or through Apply.
 */
namespace VelvaLin.Shell.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelvaLin.Shell.Localization;
using VelvaLin.Shell.Models;
using VelvaLin.Shell.Services;
using VelvaLin.Updater.Install;
using Microsoft.Win32;
using System;

/// <summary>
/// Settings page state. Edits go to a draft that is committed on Save.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
	/// <summary>
	/// Committed values until Apply or ApplyIntegration replaces them; the constructor's ResetDraft
	/// copies these defaults into the draft.
	/// </summary>
	private string gamePath = @"C:\Games\Light of Elcardia";
	private string language = "en";
	private string gameLanguage = "en";
	private bool speedLimitEnabled;
	private int speedLimitMBps = 20;
	private AfterLaunchAction afterLaunch = AfterLaunchAction.MinimizeToTray;
	private bool desktopShortcut;
	private bool startMenuShortcut;
	private bool autostart;

	// Edit draft
	private string draftGamePath = string.Empty;
	private string draftLanguage = "en";
	private string draftGameLanguage = "en";
	private bool draftSpeedLimitEnabled;
	private int draftSpeedLimitMBps = 20;
	private AfterLaunchAction draftAfterLaunch;
	private bool draftDesktopShortcut;
	private bool draftStartMenuShortcut;
	private bool draftAutostart;

	public SettingsViewModel()
	{
		this.BrowseCommand = new RelayCommand(this.Browse);
		this.SaveCommand = new RelayCommand(this.Save);
		// Cancel only raises Closed and leaves the draft as it is; a caller that wants the edits
		// discarded must call ResetDraft.
		this.CancelCommand = new RelayCommand(() => this.Closed?.Invoke(this, EventArgs.Empty));
		// A null command parameter becomes "en"; the DraftLanguage setter then maps any other
		// value except "ru" to "en" as well.
		this.SetDraftLanguageCommand = new RelayCommand<string>(l => this.DraftLanguage = l ?? "en");
		this.SetDraftGameLanguageCommand = new RelayCommand<string>(l => this.DraftGameLanguage = l ?? "en");
		// Only the label text depends on the UI language, so only that property is re-raised.
		Loc.Instance.LanguageChanged += (_, _) => this.OnPropertyChanged(nameof(this.DraftSpeedLimitLabel));
		this.ResetDraft();
	}

	// Applied (committed)
	public string GamePath => this.gamePath;
	public string Language => this.language;
	public string GameLanguage => this.gameLanguage;
	public bool SpeedLimitEnabled => this.speedLimitEnabled;
	public int SpeedLimitMBps => this.speedLimitMBps;
	public AfterLaunchAction AfterLaunch => this.afterLaunch;
	public bool DesktopShortcut => this.desktopShortcut;
	public bool StartMenuShortcut => this.startMenuShortcut;
	public bool Autostart => this.autostart;

	// Draft (live edit)
	public string DraftGamePath
	{
		get => this.draftGamePath;
		// Null becomes an empty string, so Save's Trim call never meets null.
		set => this.SetProperty(ref this.draftGamePath, value ?? string.Empty);
	}
	public string DraftLanguage
	{
		get => this.draftLanguage;
		// Any value other than "ru" is stored as "en", so "de", null or "" all become "en".
		set => this.SetProperty(ref this.draftLanguage, value == "ru" ? "ru" : "en");
	}
	public string DraftGameLanguage
	{
		get => this.draftGameLanguage;
		set => this.SetProperty(ref this.draftGameLanguage, value == "ru" ? "ru" : "en");
	}
	public bool DraftSpeedLimitEnabled
	{
		get => this.draftSpeedLimitEnabled;
		// The label reads the enabled flag, so it is re-raised only when the flag actually
		// changes.
		set { if (this.SetProperty(ref this.draftSpeedLimitEnabled, value)) this.OnPropertyChanged(nameof(this.DraftSpeedLimitLabel)); }
	}
	public int DraftSpeedLimitMBps
	{
		get => this.draftSpeedLimitMBps;
		// The stored value is kept to 1..100; 0 becomes 1 and 250 becomes 100.
		set => this.SetProperty(ref this.draftSpeedLimitMBps, Math.Clamp(value, 1, 100));
	}
	public string DraftSpeedLimitLabel => Loc.Instance.Get(
		this.draftSpeedLimitEnabled ? "s_limit" : "s_unlimited");
	public AfterLaunchAction DraftAfterLaunch
	{
		get => this.draftAfterLaunch;
		set => this.SetProperty(ref this.draftAfterLaunch, value);
	}
	public bool DraftDesktopShortcut
	{
		get => this.draftDesktopShortcut;
		set => this.SetProperty(ref this.draftDesktopShortcut, value);
	}
	public bool DraftStartMenuShortcut
	{
		get => this.draftStartMenuShortcut;
		set => this.SetProperty(ref this.draftStartMenuShortcut, value);
	}
	public bool DraftAutostart
	{
		get => this.draftAutostart;
		set => this.SetProperty(ref this.draftAutostart, value);
	}

	public RelayCommand BrowseCommand { get; }
	public RelayCommand SaveCommand { get; }
	public RelayCommand CancelCommand { get; }
	public RelayCommand<string> SetDraftLanguageCommand { get; }
	public RelayCommand<string> SetDraftGameLanguageCommand { get; }

	public event EventHandler? Saved;
	public event EventHandler? Closed;

	/// <summary>
	/// Copies the committed settings into the draft.
	/// </summary>
	public void ResetDraft()
	{
		// Each value is copied through its setter, so change notifications fire and the language
		// and clamp rules apply.
		this.DraftGamePath = this.gamePath;
		this.DraftLanguage = this.language;
		this.DraftGameLanguage = this.gameLanguage;
		this.DraftSpeedLimitEnabled = this.speedLimitEnabled;
		this.DraftSpeedLimitMBps = this.speedLimitMBps;
		this.DraftAfterLaunch = this.afterLaunch;
		this.DraftDesktopShortcut = this.desktopShortcut;
		this.DraftStartMenuShortcut = this.startMenuShortcut;
		this.DraftAutostart = this.autostart;
	}

	/// <summary>
	/// Commits launch settings and resets the draft to them.
	/// </summary>
	public void Apply(string gamePath, string language, string gameLanguage, bool speedLimitEnabled, int speedLimitMBps, AfterLaunchAction afterLaunch)
	{
		this.gamePath = gamePath;
		// Apply repeats the draft setters' rules, so callers outside the page get the same
		// normalisation.
		this.language = language == "ru" ? "ru" : "en";
		this.gameLanguage = gameLanguage == "ru" ? "ru" : "en";
		this.speedLimitEnabled = speedLimitEnabled;
		this.speedLimitMBps = Math.Clamp(speedLimitMBps, 1, 100);
		this.afterLaunch = afterLaunch;
		// An empty property name tells bindings that every property may have changed.
		this.OnPropertyChanged(string.Empty);
		// Any unsaved draft edit is overwritten here, including the shortcut and autostart flags,
		// which are copied from the committed fields.
		this.ResetDraft();
	}

	/// <summary>
	/// Commits the interface language alone; the rest of the draft keeps its unsaved edits.
	/// </summary>
	public void ApplyLanguage(string language)
	{
		this.language = language == "ru" ? "ru" : "en";
		this.OnPropertyChanged(nameof(this.Language));
		// Only the language draft is touched, so other pending edits survive.
		this.DraftLanguage = this.language;
	}

	/// <summary>
	/// Commits shortcut/autostart settings and copies them into the draft.
	/// </summary>
	public void ApplyIntegration(bool desktopShortcut, bool startMenuShortcut, bool autostart)
	{
		this.desktopShortcut = desktopShortcut;
		this.startMenuShortcut = startMenuShortcut;
		this.autostart = autostart;
		this.OnPropertyChanged(nameof(this.DesktopShortcut));
		this.OnPropertyChanged(nameof(this.StartMenuShortcut));
		this.OnPropertyChanged(nameof(this.Autostart));
		this.DraftDesktopShortcut = desktopShortcut;
		this.DraftStartMenuShortcut = startMenuShortcut;
		this.DraftAutostart = autostart;
	}

	private void Save()
	{
		// This must run before Apply: Apply's ResetDraft copies the committed shortcut and
		// autostart flags into the draft. If it ran first, the draft edits would be replaced by
		// the old values before they are committed.
		this.ApplyIntegration(this.draftDesktopShortcut, this.draftStartMenuShortcut, this.draftAutostart);
		// The path is trimmed before it is committed, so " C:\Games " is stored as "C:\Games".
		this.Apply(
			this.draftGamePath.Trim(),
			this.draftLanguage,
			this.draftGameLanguage,
			this.draftSpeedLimitEnabled,
			this.draftSpeedLimitMBps,
			this.draftAfterLaunch);
		// Saved is raised only after both commits and the draft reset have finished.
		this.Saved?.Invoke(this, EventArgs.Empty);
	}

	private void Browse()
	{
		var dlg = new OpenFolderDialog { Title = Loc.Instance.Get("s_path") };
		// The dialog opens at the draft path only when that path names an existing folder.
		if (!string.IsNullOrWhiteSpace(this.draftGamePath) && System.IO.Directory.Exists(this.draftGamePath)) {
			dlg.InitialDirectory = this.draftGamePath;
		}
		// ShowDialog returns a nullable bool; null is treated the same as a cancel.
		if (dlg.ShowDialog().GetValueOrDefault()) {
			// The chosen folder goes through ClientFolder.Resolve and only changes the draft, not
			// the committed path.
			this.DraftGamePath = ClientFolder.Resolve(dlg.FolderName);
		}
	}
}
