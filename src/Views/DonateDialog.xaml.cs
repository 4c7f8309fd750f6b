/*
 * Shows a donation prompt. One button opens a fixed donation page in the default browser through
 * the shell, and the other closes the window.
 */
using System.Diagnostics;
using System.Windows;

namespace CommunityPack.Installer.Views;

public partial class DonateDialog
{
    private const string DonateUrl = "https://pay.donate.example/p/00000000";

    public DonateDialog()
    {
        InitializeComponent();
    }

    private void OpenBrowser_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo(DonateUrl) { UseShellExecute = true });
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
