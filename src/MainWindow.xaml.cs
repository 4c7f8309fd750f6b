/*
 * Sets up the main window: a draggable title bar, native chrome, a title that follows the current
 * language, and an activity log that scrolls to its newest entry. Each handler checks DataContext
 * for a MainViewModel and does nothing otherwise. On close, the language subscription is removed
 * and a disposable DataContext is disposed.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityPack.Installer.Helpers;
using CommunityPack.Installer.Localization;
using CommunityPack.Installer.ViewModels;
using CommunityPack.Installer.Views;

namespace CommunityPack.Installer;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        WindowChrome.EnableDrag(this, TitleBar);

        // Native chrome needs the window handle, which exists only once SourceInitialized has
        // fired.
        SourceInitialized += (_, _) => WindowNativeHelper.ApplyMainWindowChrome(this);
        Loaded += OnLoaded;
        Loc.Instance.LanguageChanged += OnLanguageChanged;
        Closed += (_, _) =>
        {
            // Loc.Instance holds this window through the event, so unsubscribing here lets the
            // window be collected.
            Loc.Instance.LanguageChanged -= OnLanguageChanged;
            if (DataContext is IDisposable disposable)
            {
                disposable.Dispose();
            }
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            ApplyWindowTitle(vm);
            vm.LogEntries.CollectionChanged += OnLogEntriesChanged;
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            ApplyWindowTitle(vm);
        }
    }

    private void ApplyWindowTitle(MainViewModel vm)
    {
        var prefix = LocText.T("Main.Title");
        // Example: version "10.5" gives "<prefix> — Flyme 10.5". A null or empty version leaves
        // only the prefix.
        Title = string.IsNullOrEmpty(vm.PackInfo.FlymeTargetVersion)
            ? prefix
            : $"{prefix} — Flyme {vm.PackInfo.FlymeTargetVersion}";
    }

    private void OnLogEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Items[^1] would throw on an empty list, for example after the log is cleared.
        if (ActivityLogList.Items.Count == 0)
        {
            return;
        }

        ActivityLogList.ScrollIntoView(ActivityLogList.Items[^1]!);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Donate_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.ShowDonateCommand.Execute(null);
        }
    }

    private void ConnectionHelp_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ConnectionHelpDialog { Owner = this };
        dialog.ShowDialog();
    }
}
