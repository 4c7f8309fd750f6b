/*
 * Prompts for a device identifier, optionally prefilled, and shows a warning that falls back to a
 * localized license text when none is passed in.
 */
using System.Windows;
using CommunityPack.Installer.Helpers;
using CommunityPack.Installer.Localization;
using CommunityPack.Installer.Services;

namespace CommunityPack.Installer.Views;

public partial class DeviceIdPromptDialog
{
    public DeviceIdPromptDialog(string? initialDeviceId = null, string? warningText = null)
    {
        InitializeComponent();
        DeviceIdBox.Text = initialDeviceId ?? "";
        WarningText.Text = warningText ?? LocText.T("Preload.InternetLicenseWarning");
        WindowChrome.EnableDrag(this, DialogTitleBar);
        SourceInitialized += (_, _) => WindowNativeHelper.ApplyDialogChrome(this);
    }

    /// <summary>
    /// The text is trimmed on every read, so leading or trailing spaces typed by the user reach
    /// neither the validation nor the caller.
    /// </summary>
    public string DeviceId => DeviceIdBox.Text.Trim();

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // An identifier that fails the LicenseService check shows a warning and keeps the dialog
        // open.
        if (!LicenseService.IsLicenseIdentifier(DeviceId))
        {
            MessageBox.Show(this, LocText.T("DevId.Invalid"), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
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
