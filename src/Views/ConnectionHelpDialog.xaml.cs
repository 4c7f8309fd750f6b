/*
 * Shows connection help with an optional video and a contacts picture, both read from an app/help
 * folder under the application's base directory once the window has loaded. A play button toggles
 * the video between playing and paused and swaps its label to match. Closing the window stops
 * playback.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Controls;
using CommunityPack.Installer.Helpers;
using CommunityPack.Installer.Localization;

namespace CommunityPack.Installer.Views;

public partial class ConnectionHelpDialog
{
    /// <summary>
    /// Tracks whether CoverVideo is playing, because PlayVideoButton_Click decides whether to play
    /// or pause from this flag alone.
    /// </summary>
    private bool _videoPlaying;

    public ConnectionHelpDialog()
    {
        InitializeComponent();
        WindowChrome.EnableDrag(this, DialogTitleBar);
        SourceInitialized += (_, _) => WindowNativeHelper.ApplyDialogChrome(this);
        Loaded += OnLoaded;
        Closed += (_, _) =>
        {
            CoverVideo.Stop();
            _videoPlaying = false;
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var helpDir = Path.Combine(AppContext.BaseDirectory, "app", "help");
        var videoPath = Path.Combine(helpDir, "help_cover_removal.mp4");
        var contactsPath = Path.Combine(helpDir, "help_adb_contacts.jpg");

        // A missing file is skipped and its control is left without a source. When the video is
        // missing, the play button does nothing.
        if (File.Exists(videoPath))
        {
            CoverVideo.Source = new Uri(videoPath, UriKind.Absolute);
        }

        if (File.Exists(contactsPath))
        {
            ContactsImage.Source = new BitmapImage(new Uri(contactsPath, UriKind.Absolute));
        }
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Opens the link with the shell's default handler and marks the event handled so the
        // window does not try to navigate itself.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void PlayVideoButton_Click(object sender, RoutedEventArgs e)
    {
        if (CoverVideo.Source == null)
        {
            return;
        }

        if (_videoPlaying)
        {
            CoverVideo.Pause();
            _videoPlaying = false;
            PlayVideoButton.Content = LocText.T("Help.PlayVideo");
        }
        else
        {
            CoverVideo.Play();
            _videoPlaying = true;
            PlayVideoButton.Content = LocText.T("Help.PauseVideo");
        }
    }
}
