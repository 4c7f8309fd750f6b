/*
 * Asks the user to confirm uninstalling a named module; the caller reads DialogResult, which
 * Confirm sets to true and Cancel to false.
 */
using CommunityPack.Installer.Localization;
using System.Windows;
using System.Windows.Controls;

namespace CommunityPack.Installer.Views;

public partial class ModuleUninstallConfirmDialog : Window
{
    public ModuleUninstallConfirmDialog(string moduleTitle)
    {
        InitializeComponent();
        Title = LocText.T("Uninstall.Title");
        BodyTitle.Text = LocText.T("Uninstall.ConfirmTitle", moduleTitle);
        BodyText.Text = LocText.T("Uninstall.Body");

        Helpers.WindowChrome.EnableDrag(this, DialogTitleBar);
        // Native chrome is applied on SourceInitialized because the window handle exists only from
        // that point.
        SourceInitialized += (_, _) => Helpers.WindowNativeHelper.ApplyDialogChrome(this);
    }

    void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
