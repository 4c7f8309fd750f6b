/*
 * A WPF dialog that shows one module's title, description, background colour and a carousel of
 * images and videos, builds an option picker from the detail's type, and runs the chosen options
 * through an injected execute delegate. The constructor builds the media, options, purchase label
 * and toolbar buttons in that order. RunButton_Click checks the license, the install flag, a
 * running install and the global InstallSessionGate, then collects options with GetSelectedOptions
 * and passes them to RunInstallAsync. RunInstallAsync opens a non-modal ExecutionDialog whose log
 * sink, progress sink and cancellation token feed the delegate. _installTask is shared with
 * OnDialogClosed, which waits for it before disposing the module lease.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityPack.Installer.Helpers;
using CommunityPack.Installer.Localization;
using CommunityPack.Installer.Models;
using CommunityPack.Installer.Services;

namespace CommunityPack.Installer.Views;

/// <summary>模组说明 / 选项 / 执行。</summary>
public partial class ModuleDetailDialog : Window
{
    private readonly ModuleTileModel _tile;
    private readonly ModuleDetailModel _detail;
    /// <summary>
    /// Receives the tile, the selected options, log and progress sinks, and a cancellation token;
    /// RunInstallAsync supplies the last three from its ExecutionDialog.
    /// </summary>
    private readonly Func<ModuleTileModel, IReadOnlyList<ModuleOptionModel>, IProgress<GcpcmdLog>, IProgress<GcpcmdProgress>, CancellationToken, Task> _execute;
    private readonly bool _canInstall;
    private readonly bool _requiresProLicense;
    private readonly string? _installBlockedReason;
    private readonly Action? _onPurchaseLicense;
    private readonly Func<Task>? _onPreload;
    private readonly bool _canPreload;
    private readonly Func<Task<bool>>? _onClearCache;
    private readonly bool _canClearCache;
    private readonly Func<Task>? _onUninstall;
    private readonly bool _canUninstall;
    /// <summary>
    /// Disposed only in OnDialogClosed, after any running install has finished.
    /// </summary>
    private readonly MaterializedModuleLease? _moduleLease;
    /// <summary>
    /// Starts empty, so ShowMedia and DetailVideo_MediaEnded treat the carousel as absent until
    /// BuildMediaUi fills it.
    /// </summary>
    private IReadOnlyList<ModuleDetailMediaItem> _mediaItems = [];
    /// <summary>
    /// Set only for the "localeTz" type; BuildLocaleTzOption returns an empty list while either
    /// combo is null.
    /// </summary>
    private ComboBox? _localeCombo;
    private ComboBox? _timezoneCombo;
    private int _mediaIndex;
    /// <summary>
    /// The most recently started install. RunButton_Click refuses another while it is incomplete,
    /// and OnDialogClosed awaits it.
    /// </summary>
    private Task? _installTask;

    public ModuleDetailDialog(
        ModuleTileModel tile,
        ModuleDetailModel detail,
        Func<ModuleTileModel, IReadOnlyList<ModuleOptionModel>, IProgress<GcpcmdLog>, IProgress<GcpcmdProgress>, CancellationToken, Task> execute,
        bool canInstall = true,
        bool requiresProLicense = false,
        string? installBlockedReason = null,
        Action? onPurchaseLicense = null,
        MaterializedModuleLease? moduleLease = null,
        Func<Task>? onPreload = null,
        bool canPreload = false,
        Func<Task<bool>>? onClearCache = null,
        bool canClearCache = false,
        Func<Task>? onUninstall = null,
        bool canUninstall = false)
    {
        InitializeComponent();
        _tile = tile;
        _detail = detail;
        _execute = execute;
        _canInstall = canInstall;
        _requiresProLicense = requiresProLicense;
        _installBlockedReason = installBlockedReason;
        _onPurchaseLicense = onPurchaseLicense;
        _onPreload = onPreload;
        _canPreload = canPreload;
        _onClearCache = onClearCache;
        _canClearCache = canClearCache;
        _onUninstall = onUninstall;
        _canUninstall = canUninstall;
        _moduleLease = moduleLease;
        ModuleTitleHelper.ApplyTo(HeaderTitle, detail.LocalizedTitle);
        Title = detail.LocalizedTitle;
        DescriptionText.Text = detail.LocalizedDescription;
        try
        {
            // If DialogColor cannot be converted to a brush, the exception is swallowed and the
            // background keeps its XAML value.
            Background = (Brush)new BrushConverter().ConvertFromString(detail.DialogColor)!;
        }
        catch
        {
            // 默认背景
        }

        WindowChrome.EnableDrag(this, DialogTitleBar);
        SourceInitialized += (_, _) => WindowNativeHelper.ApplyDialogChrome(this);
        Closed += OnDialogClosed;
        BuildMediaUi();
        BuildOptionsUi();
        // Must run after BuildOptionsUi, because both set RunButton.Content; in the other order
        // the options label would replace the purchase label.
        ApplyPurchaseMode();
        ApplyToolbarButtons();
    }

    /// <summary>顶栏按钮跟随 manifest 与已安装状态。</summary>
    private void ApplyToolbarButtons()
    {
        // Each button needs both its manifest flag and a callback; a flag without a callback
        // leaves the button hidden.
        if (_canPreload && _onPreload is not null)
        {
            PreloadButton.Visibility = Visibility.Visible;
        }

        if (_canClearCache && _onClearCache is not null)
        {
            ClearCacheButton.Visibility = Visibility.Visible;
        }

        if (_canUninstall && _onUninstall is not null)
        {
            UninstallButton.Visibility = Visibility.Visible;
        }
    }

    private async void PreloadButton_Click(object sender, RoutedEventArgs e)
    {
        if (_onPreload is null)
        {
            return;
        }

        // Disabling the button blocks a second click while the callback is awaited; the finally
        // re-enables it even if the callback throws.
        PreloadButton.IsEnabled = false;
        try
        {
            await _onPreload();
            // After a preload the clear-cache button is shown whenever a callback exists, even
            // when _canClearCache was false.
            if (_onClearCache is not null)
            {
                ClearCacheButton.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            PreloadButton.IsEnabled = true;
        }
    }

    private async void ClearCacheButton_Click(object sender, RoutedEventArgs e)
    {
        if (_onClearCache is null)
        {
            return;
        }

        ClearCacheButton.IsEnabled = false;
        try
        {
            // Hidden only when the callback reports success; a false result leaves it visible so
            // the user can retry.
            if (await _onClearCache())
            {
                ClearCacheButton.Visibility = Visibility.Collapsed;
            }
        }
        finally
        {
            ClearCacheButton.IsEnabled = true;
        }
    }

    private async void UninstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (_onUninstall is null)
        {
            return;
        }

        UninstallButton.IsEnabled = false;
        try
        {
            await _onUninstall();
        }
        finally
        {
            UninstallButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Waits for a running install before disposing the lease, so the lease outlives the install
    /// that is using it. Exceptions from the install are ignored here.
    /// </summary>
    private async void OnDialogClosed(object? sender, EventArgs e)
    {
        // Stops and detaches the video so playback does not continue after the window closes.
        StopCurrentMedia();
        if (_installTask is not null)
        {
            try
            {
                await _installTask;
            }
            catch
            {
            }
        }

        _moduleLease?.Dispose();
    }

    private void ApplyPurchaseMode()
    {
        if (!_requiresProLicense)
        {
            return;
        }

        // Only the label changes here; RunButton_Click checks the same flag and calls the purchase
        // callback instead of installing.
        RunButton.Content = LocText.T("Detail.PurchaseLicense");
    }

    private void BuildMediaUi()
    {
        // Media entries take priority; only when there are none are the plain Images paths wrapped
        // as Image items.
        _mediaItems = _detail.Media.Count > 0
            ? _detail.Media
            : _detail.Images.Select(path => new ModuleDetailMediaItem { Path = path, Kind = ModuleDetailMediaKind.Image }).ToList();
        if (_mediaItems.Count == 0)
        {
            return;
        }

        MediaHost.Visibility = Visibility.Visible;
        // Prev/next navigation appears only for two or more items, matching the counter update in
        // ShowMedia.
        MediaNav.Visibility = _mediaItems.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        _mediaIndex = 0;
        ShowMedia(_mediaIndex);
    }

    private void ShowMedia(int index)
    {
        if (_mediaItems.Count == 0)
        {
            return;
        }

        StopCurrentMedia();
        // Wraps the index in both directions, which lets Prev and Next add or subtract one freely.
        // With 3 items, -1 gives ((-1 % 3) + 3) % 3 = 2, and 3 gives 0.
        _mediaIndex = ((index % _mediaItems.Count) + _mediaItems.Count) % _mediaItems.Count;
        var item = _mediaItems[_mediaIndex];
        if (item.Kind == ModuleDetailMediaKind.Video)
        {
            DetailImage.Visibility = Visibility.Collapsed;
            DetailVideo.Visibility = Visibility.Visible;
            // Path must be an absolute URI or an absolute file path; otherwise the Uri constructor
            // throws.
            DetailVideo.Source = new Uri(item.Path, UriKind.Absolute);
            DetailVideo.Position = TimeSpan.Zero;
            DetailVideo.Play();
        }
        else
        {
            DetailVideo.Visibility = Visibility.Collapsed;
            DetailImage.Visibility = Visibility.Visible;
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the bitmap does not keep reading
            // from the file afterwards.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(item.Path, UriKind.Absolute);
            bitmap.EndInit();
            DetailImage.Source = bitmap;
        }

        if (_mediaItems.Count > 1)
        {
            MediaCounter.Text = $"{_mediaIndex + 1} / {_mediaItems.Count}";
        }
    }

    private void StopCurrentMedia()
    {
        DetailVideo.Stop();
        DetailVideo.Source = null;
    }

    private void PrevMedia_Click(object sender, RoutedEventArgs e) => ShowMedia(_mediaIndex - 1);

    private void NextMedia_Click(object sender, RoutedEventArgs e) => ShowMedia(_mediaIndex + 1);

    /// <summary>
    /// Advances to the next item when a video ends, wrapping to the first. With a single item the
    /// video just stops.
    /// </summary>
    private void DetailVideo_MediaEnded(object sender, RoutedEventArgs e)
    {
        if (_mediaItems.Count <= 1)
        {
            return;
        }

        ShowMedia(_mediaIndex + 1);
    }

    /// <summary>
    /// The type string picks the UI. An unrecognised type adds no controls and keeps the XAML
    /// button text, and GetSelectedOptions then returns an empty list.
    /// </summary>
    private void BuildOptionsUi()
    {
        OptionsPanel.Children.Clear();
        if (_detail.Type == "localeTz")
        {
            BuildLocaleTzUi();
            RunButton.Content = LocText.T("Detail.Apply");
            return;
        }

        // A "single" type with exactly one option gets no controls, only a button labelled with
        // that option's name. With any other count it falls through and builds nothing, yet
        // GetSelectedOptions still returns the first option.
        if (_detail.Type == "single" && _detail.Options.Count == 1)
        {
            RunButton.Content = _detail.Options[0].LocalizedName;
            RunButton.Tag = _detail.Options[0];
            return;
        }

        if (_detail.Type == "choice")
        {
            var panel = new StackPanel();
            var first = true;
            foreach (var opt in _detail.Options)
            {
                var rb = new RadioButton
                {
                    Content = MakeOptionContent(opt.LocalizedName, opt.LocalizedDescription),
                    Tag = opt,
                    // Built before the panel groups them, so only one may start checked: the
                    // default, else the first.
                    IsChecked = opt.IsDefault || (first && !_detail.Options.Any(o => o.IsDefault)),
                    VerticalContentAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 6, 0, 10)
                };
                panel.Children.Add(rb);
                first = false;
            }

            OptionsPanel.Children.Add(panel);
            RunButton.Content = LocText.T("Detail.Run");
            return;
        }

        if (_detail.Type == "multi")
        {
            // Keeps only the first default in each exclusive group checked, comparing group names
            // case-insensitively. For example, defaults in "Theme" and then "theme" leave the
            // second unchecked.
            var usedExclusiveGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var opt in _detail.Options)
            {
                var isDefault = opt.IsDefault;
                if (isDefault && !string.IsNullOrWhiteSpace(opt.ExclusiveGroup)
                    && !usedExclusiveGroups.Add(opt.ExclusiveGroup))
                {
                    isDefault = false;
                }

                var cb = new CheckBox
                {
                    Content = MakeOptionContent(opt.LocalizedName, opt.LocalizedDescription),
                    Tag = opt,
                    IsChecked = isDefault,
                    VerticalContentAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 6, 0, 10)
                };
                if (!string.IsNullOrWhiteSpace(opt.ExclusiveGroup))
                {
                    // The handler is attached after IsChecked is set in the initializer, so
                    // building the boxes never triggers it.
                    cb.Checked += ExclusiveOption_Checked;
                }

                OptionsPanel.Children.Add(cb);
            }

            RunButton.Content = LocText.T("Detail.RunSelected");
        }
    }

    /// <summary>
    /// Makes an exclusive group behave like radio buttons: checking one box unchecks every other
    /// checked box with the same group name. Unchecking does not raise Checked, so this does not
    /// recurse.
    /// </summary>
    private void ExclusiveOption_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: ModuleOptionModel opt }
            || string.IsNullOrWhiteSpace(opt.ExclusiveGroup))
        {
            return;
        }

        foreach (var child in OptionsPanel.Children.OfType<CheckBox>())
        {
            if (ReferenceEquals(child, sender))
            {
                continue;
            }

            if (child.Tag is not ModuleOptionModel other
                || !string.Equals(other.ExclusiveGroup, opt.ExclusiveGroup, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (child.IsChecked == true)
            {
                child.IsChecked = false;
            }
        }
    }

    /// <summary>
    /// The name is shown bold; the description line is added only when it is not blank.
    /// </summary>
    private static StackPanel MakeOptionContent(string name, string description)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = name, FontSize = 14, FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrWhiteSpace(description))
        {
            panel.Children.Add(new TextBlock
            {
                Text = description,
                FontSize = 11,
                Opacity = 0.75,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0)
            });
        }

        return panel;
    }

    private void BuildLocaleTzUi()
    {
        OptionsPanel.Children.Add(MakeLabel(LocText.T("Detail.Locale")));
        // Preselects the entry marked IsDefault, else the first entry, else nothing.
        _localeCombo = MakeCombo(_detail.Locales.Select(l => (l.Id, l.Label)).ToList(), _detail.Locales.FirstOrDefault(l => l.IsDefault)?.Id ?? _detail.Locales.FirstOrDefault()?.Id);
        OptionsPanel.Children.Add(_localeCombo);
        OptionsPanel.Children.Add(MakeLabel(LocText.T("Detail.Timezone"), new Thickness(0, 12, 0, 0)));
        _timezoneCombo = MakeCombo(
            _detail.Timezones.Select(t => (t.Id, t.Label)).ToList(),
            _detail.Timezones.FirstOrDefault(t => t.IsDefault)?.Id ?? _detail.Timezones.FirstOrDefault()?.Id);
        OptionsPanel.Children.Add(_timezoneCombo);
    }

    private static TextBlock MakeLabel(string text, Thickness? margin = null) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        Margin = margin ?? new Thickness(0, 0, 0, 6)
    };

    /// <summary>
    /// If selectedId is missing or not found, index 0 is selected; an empty list leaves
    /// SelectedIndex at -1.
    /// </summary>
    private static ComboBox MakeCombo(IReadOnlyList<(string Id, string Label)> items, string? selectedId)
    {
        var combo = new ComboBox { Margin = new Thickness(0, 0, 0, 4), Padding = new Thickness(6, 4, 6, 4) };
        foreach (var (id, label) in items)
        {
            combo.Items.Add(new ComboItem(id, label));
        }

        if (selectedId is not null)
        {
            for (var i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboItem item && item.Id == selectedId)
                {
                    combo.SelectedIndex = i;
                    break;
                }
            }
        }

        if (combo.SelectedIndex < 0 && combo.Items.Count > 0)
        {
            combo.SelectedIndex = 0;
        }

        return combo;
    }

    /// <summary>
    /// Reads the picker back according to the type. Every branch returns an empty list when nothing
    /// is usable, and RunButton_Click treats that as "select at least one".
    /// </summary>
    private IReadOnlyList<ModuleOptionModel> GetSelectedOptions()
    {
        if (_detail.Type == "localeTz")
        {
            return BuildLocaleTzOption();
        }

        if (_detail.Type == "single")
        {
            return _detail.Options.Take(1).ToList();
        }

        if (_detail.Type == "choice")
        {
            // The radio buttons sit inside the nested StackPanel added by BuildOptionsUi, not
            // directly in OptionsPanel.
            var rb = OptionsPanel.Children.OfType<StackPanel>().SelectMany(p => p.Children.OfType<RadioButton>()).FirstOrDefault(r => r.IsChecked == true);
            return rb?.Tag is ModuleOptionModel opt ? [opt] : [];
        }

        // For the multi type (and any unrecognised type), returns the checked boxes in panel
        // order. OrderBy is stable, and false sorts before true, so RunLast options move to the
        // end: [A(RunLast), B, C] becomes [B, C, A].
        return OptionsPanel.Children.OfType<CheckBox>()
            .Where(cb => cb.IsChecked == true)
            .Select(cb => cb.Tag as ModuleOptionModel)
            .Where(o => o is not null)
            .Cast<ModuleOptionModel>()
            .OrderBy(o => o.RunLast)
            .ToList();
    }

    /// <summary>
    /// Builds one synthetic option from the two combo selections. It returns an empty list if
    /// either combo has no selection or ScriptPath is blank.
    /// </summary>
    private IReadOnlyList<ModuleOptionModel> BuildLocaleTzOption()
    {
        if (_localeCombo?.SelectedItem is not ComboItem locale
            || _timezoneCombo?.SelectedItem is not ComboItem tz
            || string.IsNullOrWhiteSpace(_detail.ScriptPath))
        {
            return [];
        }

        return
        [
            new ModuleOptionModel
            {
                Id = "locale-tz",
                Name = $"{locale.Label} · {tz.Label}",
                Description = $"{locale.Id} / {tz.Id}",
                ScriptPath = _detail.ScriptPath,
                LocaleTag = locale.Id,
                TimezoneId = tz.Id
            }
        ];
    }

    /// <summary>
    /// Checks run in a fixed order: purchase mode, install permission, this dialog's own running
    /// install, then any install session elsewhere. Options are collected only after all of these
    /// pass.
    /// </summary>
    private async void RunButton_Click(object sender, RoutedEventArgs e)
    {
        if (_requiresProLicense)
        {
            _onPurchaseLicense?.Invoke();
            return;
        }

        if (!_canInstall)
        {
            System.Windows.MessageBox.Show(_installBlockedReason ?? LocText.T("Detail.Unavailable"), HeaderTitle.Text, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (_installTask is not null && !_installTask.IsCompleted)
        {
            System.Windows.MessageBox.Show(this, LocText.T("Common.InstallInProgress"), HeaderTitle.Text, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (InstallSessionGate.IsBusy)
        {
            System.Windows.MessageBox.Show(this, LocText.T("Common.InstallInProgress"), HeaderTitle.Text, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var options = GetSelectedOptions();
        if (options.Count == 0)
        {
            System.Windows.MessageBox.Show(this, LocText.T("Detail.SelectAtLeastOne"), HeaderTitle.Text, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The task is stored before awaiting, so a second click and OnDialogClosed can both see it
        // while it runs.
        _installTask = RunInstallAsync(options);
        await _installTask;
    }

    private async Task RunInstallAsync(IReadOnlyList<ModuleOptionModel> options)
    {
        RunButton.IsEnabled = false;
        var execDlg = new ExecutionDialog(_detail.LocalizedTitle)
        {
            Owner = this
        };
        // Show is non-modal, so this dialog keeps handling events while the install runs.
        execDlg.Show();
        try
        {
            await _execute(_tile, options, execDlg.LogProgress, execDlg.ProgressReporter, execDlg.CancellationToken);
            execDlg.MarkCompleted();
        }
        catch (Exception ex)
        {
            // Failures are reported inside the execution dialog rather than rethrown, so the task
            // awaited by the click and close handlers completes normally.
            execDlg.ReportError(UserFacingError.Format(ex));
        }
        finally
        {
            // Re-enables the button from the flags rather than from its earlier state.
            RunButton.IsEnabled = _canInstall && !_requiresProLicense;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The combo displays ToString, so it shows Label while Id is what BuildLocaleTzOption stores.
    /// </summary>
    private sealed class ComboItem
    {
        public ComboItem(string id, string label)
        {
            Id = id;
            Label = label;
        }

        public string Id { get; }

        public string Label { get; }

        public override string ToString() => Label;
    }
}
