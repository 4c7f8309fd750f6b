/*
 * Lists backup files so the user can choose which to restore, each wrapped in a checkable item
 * that starts selected. Confirm closes with DialogResult true only once the risk checkbox is
 * ticked and at least one file is selected; the caller then reads SelectedEntries for the chosen
 * backup entries.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityPack.Installer.Models;
using CommunityPack.Installer.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace CommunityPack.Installer.Views;

public partial class RestoreConfirmDialog : Window
{
    private readonly ObservableCollection<RestoreConfirmItem> _items;
    public RestoreConfirmDialog(IEnumerable<BackupFileStatus> files)
    {
        InitializeComponent();
        // The items are built once here; the select all and select none buttons and each checkbox
        // change these same objects, which SelectedEntries reads.
        _items = new ObservableCollection<RestoreConfirmItem>(
            files.Select(f => new RestoreConfirmItem { Status = f }));
        FilesList.ItemsSource = _items;

        Helpers.WindowChrome.EnableDrag(this, DialogTitleBar);
        SourceInitialized += (_, _) => Helpers.WindowNativeHelper.ApplyDialogChrome(this);
    }

    /// <summary>
    /// Builds a new list on every read, keeping the order in which the files were passed in.
    /// </summary>
    public IReadOnlyList<BackupEntry> SelectedEntries => _items
        .Where(i => i.IsSelected)
        .Select(i => i.Status.Entry)
        .ToList();

    void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _items)
        {
            item.IsSelected = true;
        }
    }

    void SelectNone_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _items)
        {
            item.IsSelected = false;
        }
    }

    void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so comparing with true also rejects the indeterminate null
        // state.
        if (ConfirmCheck.IsChecked != true)
        {
            MessageBox.Show(this, LocText.T("Restore.ConfirmRisks"), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (SelectedEntries.Count == 0)
        {
            MessageBox.Show(this, LocText.T("Restore.SelectAtLeastOne"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
        Close();
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

public partial class RestoreConfirmItem : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected = true;

    public required BackupFileStatus Status { get; init; }
    public string Label => Status.Entry.Label;
}
