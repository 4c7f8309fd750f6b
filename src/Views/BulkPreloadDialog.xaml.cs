/*
 * Lets the user tick which items to preload and confirm the choice. The constructor copies the
 * given items into an ObservableCollection bound to the list. The select-all and select-none
 * buttons set IsSelected on every entry, and SelectedItems reads the ticked entries back once the
 * dialog has returned true.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityPack.Installer.Helpers;
using CommunityPack.Installer.Localization;
using CommunityPack.Installer.ViewModels;

namespace CommunityPack.Installer.Views;

public partial class BulkPreloadDialog
{
    public BulkPreloadDialog(IEnumerable<BulkPreloadItemViewModel> items)
    {
        InitializeComponent();
        // The items are copied into a new collection, so later changes to the caller's sequence do
        // not reach the dialog.
        ModulesList.ItemsSource = new ObservableCollection<BulkPreloadItemViewModel>(items);
        WindowChrome.EnableDrag(this, DialogTitleBar);
        SourceInitialized += (_, _) => WindowNativeHelper.ApplyDialogChrome(this);
    }

    /// <summary>
    /// Builds a fresh list on each read. If ItemsSource is not the collection set in the
    /// constructor, the result is an empty list rather than null.
    /// </summary>
    public IReadOnlyList<BulkPreloadItemViewModel> SelectedItems =>
        ModulesList.ItemsSource is ObservableCollection<BulkPreloadItemViewModel> list
            ? list.Where(i => i.IsSelected).ToList()
            : new List<BulkPreloadItemViewModel>();

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (ModulesList.ItemsSource is ObservableCollection<BulkPreloadItemViewModel> list)
        {
            foreach (var item in list)
            {
                item.IsSelected = true;
            }
        }
    }

    private void SelectNone_Click(object sender, RoutedEventArgs e)
    {
        if (ModulesList.ItemsSource is ObservableCollection<BulkPreloadItemViewModel> list)
        {
            foreach (var item in list)
            {
                item.IsSelected = false;
            }
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // With nothing ticked, the dialog stays open after the message, so OK only returns true
        // when at least one item is selected.
        if (SelectedItems.Count == 0)
        {
            MessageBox.Show(this, LocText.T("Bulk.NoSelection"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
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
}
