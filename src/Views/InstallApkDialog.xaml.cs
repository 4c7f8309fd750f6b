/*
 * A modal window that collects a de-duplicated list of existing .apk paths from a file picker or
 * from files dropped onto a drop zone. Both input routes feed AddApkFiles, which filters and
 * normalises paths into the observable collection bound to the list. The caller shows the dialog,
 * checks that DialogResult is true, then reads SelectedApkPaths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using CommunityPack.Installer.Helpers;

namespace CommunityPack.Installer.Views;

public partial class InstallApkDialog : Window
{
    private readonly ObservableCollection<string> _apkPaths = new();

    public InstallApkDialog()
    {
        InitializeComponent();
        // Binding the observable collection makes adds and removes appear in the list without a
        // manual refresh.
        ApkList.ItemsSource = _apkPaths;
        
        WindowChrome.EnableDrag(this, DialogTitleBar);

        // The native chrome is applied on SourceInitialized because the window handle exists only
        // from that point.
        SourceInitialized += (_, _) => WindowNativeHelper.ApplyDialogChrome(this);
    }

    /// <summary>
    /// Returns a snapshot copy, so later edits to the dialog's list don't reach the caller.
    /// </summary>
    public IReadOnlyList<string> SelectedApkPaths 
        => _apkPaths.ToList();

    private void AddFiles_Click(object sender, RoutedEventArgs e)
        => PickApkFiles();

    private void DropZone_Click(object sender, MouseButtonEventArgs e)
        => PickApkFiles();

    private void PickApkFiles()
    {
        var dialog = new OpenFileDialog
        {
            Title = Localization.LocText.T("Apk.ChooseTitle"),
            Filter = "Android APK (*.apk)|*.apk",
            Multiselect = true,
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != true) return;
        AddApkFiles(dialog.FileNames);
    }

    private void DropZone_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            // The highlight set here is reset by DragLeave and Drop.
            DropZone.BorderBrush = DropZoneActiveBorder;
        }
        else
            e.Effects = DragDropEffects.None;

        e.Handled = true;
    }

    private void DropZone_DragLeave(object sender, DragEventArgs e)
        => DropZone.BorderBrush = DropZoneDefaultBorder;

    private void DropZone_Drop(object sender, DragEventArgs e)
    {
        DropZone.BorderBrush = DropZoneDefaultBorder;

        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            AddApkFiles(files);
    }

    private void AddApkFiles(IEnumerable<string> paths)
    {
        var added = 0;
        foreach (var path in paths)
        {
            if (!path.EndsWith(".apk", StringComparison.OrdinalIgnoreCase))
                continue;

            // Normalising to a full path makes relative and absolute forms of one file equal for
            // the duplicate check, which also ignores case, so C:\A.apk and c:\a.APK count once.
            var full = System.IO.Path.GetFullPath(path);
            if (!System.IO.File.Exists(full))
                continue;

            if (_apkPaths.Contains(full, StringComparer.OrdinalIgnoreCase))
                continue;

            _apkPaths.Add(full);
            added++;
        }

        // The notice appears only when every path was rejected, duplicates included; dropping two
        // .txt files gives added 0 and Any true, while empty input shows nothing.
        if (added == 0 && paths.Any())
            MessageBox.Show(this, Localization.LocText.T("Apk.OnlyApk"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first because removing items changes SelectedItems during
        // enumeration.
        foreach (var item in ApkList.SelectedItems.Cast<string>().ToList())
            _apkPaths.Remove(item);
    }

    private void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (_apkPaths.Count == 0)
        {
            MessageBox.Show(this, Localization.LocText.T("Apk.AddAtLeastOne"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// The brushes are shared by all dialog instances; DragOver switches to the active one.
    /// </summary>
    private static readonly System.Windows.Media.Brush DropZoneDefaultBorder
        = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 64, 80));

    private static readonly System.Windows.Media.Brush DropZoneActiveBorder
        = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(63, 224, 203));
}
