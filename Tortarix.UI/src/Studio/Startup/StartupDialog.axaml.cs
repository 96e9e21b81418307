/*
 * Runs the launch window, which shows recent projects, a file picker and a new-project panel, and
 * stores the user's choice in Result before closing. Double-tapping a recent entry, picking a file
 * and the panel's ProjectCreated event each set Result and then call Close, so a window closed any
 * other way leaves Result null. On a first launch an experience toggle is shown, and its answer
 * sets Experience, the panel's arrangement mode and the hint text together.
 */
namespace Tortarix.UI.Studio.Startup;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Tortarix.Projects;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Studio.Projects;

/// <summary>
/// What the first window does on launch — pick a recent project, open another,
/// or start a new one — and, on a first run, the question that decides the first
/// look of the app.
/// </summary>
public partial class StartupDialog : Window
{
	/// <summary>For the designer only.</summary>
	public StartupDialog()
	{
	}

	internal StartupDialog(
		GenreEntry[] genres,
		KeyEntry[] keys,
		List<RecentProjectEntry> recentProjects,
		bool isFirstLaunch,
		ArrangementMode currentMode)
	{
		AvaloniaXamlLoader.Load(this);
		this.Background = KiwiBackgrounds.SkinTile;

		this.SetupRecentPanel(recentProjects);

		// Mode is set before Initialize. On a first launch SetupExperienceQuestion then overrides
		// it with Sections, so currentMode only holds when the question is not shown.
		var panel = this.FindControl<NewProjectPanel>("ProjectPanel")!;
		panel.Mode = currentMode;

		if (isFirstLaunch)
			this.SetupExperienceQuestion(panel);

		panel.Initialize(genres, keys, 120);
		panel.ProjectCreated += this.OnProjectCreated;
	}

	/// <summary>Which project the app should open — null and the window simply closed.</summary>
	public StartupResult? Result { get; private set; }

	/// <summary>The answer to the question, or null when the question wasn't shown.</summary>
	internal StartingExperience? Experience { get; private set; }

	async void OnOpenOther(object? sender, RoutedEventArgs e)
	{
		var files = await this.StorageProvider.OpenFilePickerAsync(new()
		{
			Title = "Open Project",
			AllowMultiple = false,
			FileTypeFilter =
			[
				new("Tortarix Project") { Patterns = ["*.ksz", "*.kseq"] },
			],
		});
		if (files.Count == 0)
			return; // the picker was closed

		// Only the first file is used. A picked file yields the same StartupOpenRecent type as a
		// recent entry.
		this.Result = new StartupOpenRecent(files[0].Path.LocalPath);
		this.Close();
	}

	void OnProjectCreated(NewProjectResult result)
	{
		this.Result = new StartupNewProject(result);
		this.Close();
	}

	void OnRecentDoubleTapped(object? sender, TappedEventArgs e)
	{
		// A double-tap with no selected entry is ignored, and the window stays open.
		if (this.FindControl<ListBox>("RecentList")!.SelectedItem is not RecentProjectEntry entry)
			return;

		this.Result = new StartupOpenRecent(entry.FullPath);
		this.Close();
	}

	void SetupExperienceQuestion(NewProjectPanel panel)
	{
		// These defaults match toggle index 0, so Experience and Mode agree before the user clicks
		// anything.
		this.Experience = StartingExperience.NewToMusicSoftware;
		panel.Mode = ArrangementMode.Sections;

		var toggle = new KiwiToggleGroup();
		toggle.SetItems(["No, I'm new to this", "Yes, I've used a DAW"]);
		// Index 0 gives NewToMusicSoftware with Sections, and any other index gives
		// UsedMusicSoftware with FreeForm, so index 1 selects FreeForm.
		toggle.SelectionChanged += index =>
		{
			this.Experience = index == 0
				? StartingExperience.NewToMusicSoftware
				: StartingExperience.UsedMusicSoftware;
			panel.Mode = index == 0 ? ArrangementMode.Sections : ArrangementMode.FreeForm;
			this.UpdateExperienceHint();
		};
		this.FindControl<ContentControl>("ExperienceToggleHost")!.Content = toggle;
		this.FindControl<Border>("ExperiencePanel")!.IsVisible = true;
		this.UpdateExperienceHint();
	}

	/// <summary>
	/// Any value other than NewToMusicSoftware, including null, shows the free-form hint.
	/// </summary>
	void UpdateExperienceHint() =>
		this.FindControl<TextBlock>("ExperienceHint")!.Text =
			this.Experience == StartingExperience.NewToMusicSoftware
				? "Your genre sets up sections and instrument tracks to fill in, and the arrangement opens as a grid of sections."
				: "Your genre sets tempo, key and the feel the generators work from. The timeline starts empty and free-form — you add the tracks.";

	void SetupRecentPanel(List<RecentProjectEntry> entries)
	{
		// With no recent projects the panel is hidden and the grid's first column is set to zero
		// width, so the star column takes the whole width.
		if (entries.Count == 0)
		{
			this.FindControl<Border>("RecentPanel")!.IsVisible = false;
			this.FindControl<Grid>("RootGrid")!.ColumnDefinitions =
				new("0,*");
			return;
		}

		var list = this.FindControl<ListBox>("RecentList")!;
		list.ItemsSource = entries;
		KiwiStyle.ApplyListItemSelectionStyles(list);
	}
}
