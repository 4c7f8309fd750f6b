/*
 * Offers to open the server's site in the default browser; with a blank URL the button is disabled
 * and the handler returns without acting.
 */
using System.Diagnostics;
using System.Windows;

namespace CommunityPack.Installer.Views;

public partial class PurchaseLicenseDialog : Window
{
    private readonly string _serverUrl;

    public PurchaseLicenseDialog(string serverUrl)
    {
        InitializeComponent();
        _serverUrl = serverUrl;
        OpenSiteButton.IsEnabled = !string.IsNullOrWhiteSpace(serverUrl);
    }

    void OpenSite_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_serverUrl))
        {
            return;
        }

        // With UseShellExecute the shell opens the URL with its registered handler instead of
        // running it as a program.
        Process.Start(new ProcessStartInfo(_serverUrl) { UseShellExecute = true });
    }

    void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
