/*
 * Builds and shows a flyout, anchored to an owner control, that edits the song's section list:
 * reorder, rename, change role, set length in bars, add and delete. Edits go through
 * ProjectService or change the section object directly, and each one then rebuilds every row from
 * the current section list and raises StructureChanged. A set of section ids records which names
 * count as typed by the user, so a role change renames a section only while it still carries an
 * automatic role-based name. The constructor seeds that set once by matching each existing name
 * against the automatic naming pattern.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Genre.Model;
using Tortarix.Projects;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Song.Arrangement;

internal sealed class SectionStructureFlyout
{
    private readonly Control _owner;
    private readonly ProjectService _projectService;
    /// <summary>
    /// Ids of sections whose names are treated as user-chosen; filled in the constructor, added to
    /// on rename and removed from on delete, and kept across repeated Show calls because it lives
    /// on the instance.
    /// </summary>
    private readonly HashSet<string> _manuallyNamed = new();

    public SectionStructureFlyout(Control owner, ProjectService projectService)
    {
        _owner = owner;
        _projectService = projectService;

        // Classification runs only here, so sections added later through the add button start
        // outside the set and are treated as auto-named.
        foreach (var section in projectService.Project.Structure.Sections)
        {
            if (!IsAutoName(section.Name, section.Role))
                _manuallyNamed.Add(section.Id);
        }
    }

    public event Action? StructureChanged;

    /// <summary>
    /// Each call builds a new flyout and attaches it to the owner.
    /// </summary>
    public void Show()
    {
        StackPanel? listPanel = null;

        // Local function so that row callbacks can call it again; listPanel is assigned before the
        // first call, which is what makes the null-forgiving access hold.
        void RebuildRows()
        {
            listPanel!.Children.Clear();
            var sections = _projectService.Project.Structure.Sections;
            for (int i = 0; i < sections.Count; i++)
            {
                // Rows capture their index and the total count when built, so every change must
                // rebuild all rows to keep the arrow buttons and enabled states in step with the
                // list.
                var row = BuildSectionRow(sections[i], i, sections.Count,
                    () =>
                    {
                        RebuildRows();
                        StructureChanged?.Invoke();
                    });
                listPanel.Children.Add(row);
            }
        }

        listPanel = new StackPanel { Spacing = 6 };
        RebuildRows();

        var addButton = new Button
        {
            Content = "+ Add Section",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.Parse(KiwiPalette.Active.Accent)),
            Background = Brushes.Transparent,
            Margin = new Avalonia.Thickness(0, 4, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
        };

        addButton.Click += (_, _) =>
        {
            // New sections always start as Verse, and the name is computed before AddSection, so
            // the count excludes the new section: with two Verses already present it is named
            // "Verse 3".
            var newRole = SectionRole.Verse;
            var name = BuildAutoName(newRole);
            _projectService.AddSection(name, newRole, 4);
            RebuildRows();
            StructureChanged?.Invoke();
        };

        var content = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    Text = "Song Structure",
                    Foreground = new SolidColorBrush(Color.Parse(KiwiPalette.Active.TextPrimary)),
                    FontSize = 15,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 0, 0, 4),
                },
                new ScrollViewer
                {
                    Content = listPanel,
                    MaxHeight = 400,
                },
                addButton,
            },
        };

        var flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
        };

        // Inner border carries the inset glow and padding; it is nested inside the outer border,
        // which supplies the tile background and the outline.
        var border = new Border
        {
            BoxShadow = KiwiBackgrounds.SkinTileInsetGlow,
            Background = Brushes.Transparent,
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(12),
            Child = content,
        };

        flyout.Content = new Border
        {
            Background = KiwiBackgrounds.SkinTile,
            BorderBrush = new SolidColorBrush(Color.Parse(KiwiPalette.Active.Border)),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(8),
            Child = border,
        };

        // The flyout must be attached before ShowAttachedFlyout can find and open it.
        FlyoutBase.SetAttachedFlyout(_owner, flyout);
        FlyoutBase.ShowAttachedFlyout(_owner);
    }

    /// <summary>
    /// Counts sections that currently have the role; zero gives the bare role name, otherwise count
    /// plus one is appended. When called from a role change, the role is assigned first, so the
    /// count includes the section itself: one other Chorus gives a count of 2 and the name "Chorus
    /// 3".
    /// </summary>
    private string BuildAutoName(SectionRole role)
    {
        var roleName = FormatRoleName(role);
        var sameRoleCount = _projectService.Project.Structure.Sections
            .Count(s => s.Role == role);
        return sameRoleCount > 0 ? $"{roleName} {sameRoleCount + 1}" : roleName;
    }

    private Control BuildSectionRow(SectionRegion section, int index, int totalCount, Action onChanged)
    {
        var moveUpButton = new Button
        {
            Content = "▲",
            FontSize = 11,
            Padding = new Avalonia.Thickness(4, 2),
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.Parse(KiwiPalette.Active.TextSecondary)),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = index > 0,
        };
        // The captured index stays valid only because onChanged rebuilds the rows after each move.
        moveUpButton.Click += (_, _) =>
        {
            _projectService.MoveSection(index, index - 1);
            onChanged();
        };

        var moveDownButton = new Button
        {
            Content = "▼",
            FontSize = 11,
            Padding = new Avalonia.Thickness(4, 2),
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.Parse(KiwiPalette.Active.TextSecondary)),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = index < totalCount - 1,
        };
        moveDownButton.Click += (_, _) =>
        {
            _projectService.MoveSection(index, index + 1);
            onChanged();
        };

        var arrowStack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { moveUpButton, moveDownButton },
        };

        var nameBox = new TextBox
        {
            Text = section.Name,
            Width = 100,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Rename is committed on focus loss; blank or whitespace-only input and unchanged text are
        // ignored, and any accepted rename marks the section as manual, even if the new text looks
        // automatic.
        nameBox.LostFocus += (_, _) =>
        {
            var newName = nameBox.Text?.Trim();
            if (!string.IsNullOrEmpty(newName) && newName != section.Name)
            {
                section.Name = newName;
                _manuallyNamed.Add(section.Id);
                onChanged();
            }
        };

        // Enter moves focus away from the box, which raises LostFocus and so commits the rename
        // through the handler above.
        nameBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                moveUpButton.Focus();
                e.Handled = true;
            }
        };

        var roleCombo = new KiwiComboBox
        {
            Width = 110,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Items are added in enum order, so the position found by Array.IndexOf over the same
        // values is also the item's index.
        foreach (var role in Enum.GetValues<SectionRole>())
            roleCombo.Items.Add(new ComboBoxItem { Content = FormatRoleName(role), Tag = role });
        var currentRoleIndex = Array.IndexOf(Enum.GetValues<SectionRole>(), section.Role);
        // Selection is set before the handler is attached, so the initial selection does not run
        // the role-change logic.
        if (currentRoleIndex >= 0)
            roleCombo.SelectedIndex = currentRoleIndex;

        roleCombo.SelectionChanged += (_, _) =>
        {
            // The role != section.Role check ignores reselecting the current role.
            if (roleCombo.SelectedItem is ComboBoxItem { Tag: SectionRole role } && role != section.Role)
            {
                section.Role = role;
                if (!_manuallyNamed.Contains(section.Id))
                {
                    // Only auto-named sections follow their role; the text box is updated here
                    // because the row is otherwise rebuilt only after onChanged.
                    section.Name = BuildAutoName(role);
                    nameBox.Text = section.Name;
                }
                onChanged();
            }
        };

        // Length is limited to 1 through 64 bars.
        var barsStepper = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 64,
            Value = section.LengthBars,
            Increment = 1,
            FormatString = "0",
            Width = 100,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        barsStepper.ValueChanged += (_, _) =>
        {
            // A null value falls back to the current length and so changes nothing; the decimal is
            // truncated to a whole number of bars.
            var barsValue = (int)(barsStepper.Value ?? section.LengthBars);
            if (barsValue != section.LengthBars)
            {
                _projectService.SetSectionLength(section, barsValue);
                onChanged();
            }
        };

        var barsLabel = new TextBlock
        {
            Text = "bars",
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.Parse(KiwiPalette.Active.TextSecondary)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(2, 0, 0, 0),
        };

        // Disabled when one section is left, so the list cannot be emptied from this flyout.
        var deleteButton = new Button
        {
            Content = "×",
            FontSize = 15,
            Padding = new Avalonia.Thickness(4, 0),
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.Parse(KiwiPalette.Active.Poor)),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = totalCount > 1,
        };
        deleteButton.Click += (_, _) =>
        {
            // The id is dropped so the manual-name set holds no entry for a removed section.
            _manuallyNamed.Remove(section.Id);
            _projectService.RemoveSection(section);
            onChanged();
        };

        var rowPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                arrowStack,
                nameBox,
                roleCombo,
                barsStepper,
                barsLabel,
                deleteButton,
            },
        };

        return new Border
        {
            Background = new SolidColorBrush(Color.Parse(KiwiPalette.Active.SurfaceRaised)),
            CornerRadius = new Avalonia.CornerRadius(6),
            Padding = new Avalonia.Thickness(6, 4),
            Child = rowPanel,
        };
    }

    /// <summary>
    /// Only PreChorus gets a display form different from its enum name.
    /// </summary>
    private static string FormatRoleName(SectionRole role) =>
        role switch
        {
            SectionRole.PreChorus => "Pre-Chorus",
            _ => role.ToString(),
        };

    /// <summary>
    /// A name counts as automatic when it is the formatted role name or the raw enum name, alone or
    /// followed by a space and an integer. For PreChorus, "Pre-Chorus", "Pre-Chorus 2", "PreChorus"
    /// and "PreChorus 3" match, while "Pre-Chorus A" does not; for other roles the two forms are
    /// the same, so the later checks repeat the earlier ones.
    /// </summary>
    private static bool IsAutoName(string name, SectionRole role)
    {
        var expected = FormatRoleName(role);
        if (name == expected)
            return true;

        if (name.StartsWith(expected + " ", StringComparison.Ordinal)
            && int.TryParse(name.AsSpan(expected.Length + 1), out _))
            return true;

        var rawRole = role.ToString();
        if (name == rawRole)
            return true;

        if (name.StartsWith(rawRole + " ", StringComparison.Ordinal)
            && int.TryParse(name.AsSpan(rawRole.Length + 1), out _))
            return true;

        return false;
    }
}
