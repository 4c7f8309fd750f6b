/*
 * Shows the progress of one long-running run. The caller hands LogProgress, ProgressReporter and
 * CancellationToken to the work and ends the run with MarkCompleted or ReportError. Log lines go
 * both to the on-screen list and to the persisted log, tagged with the dialog title, except
 * download byte-count lines, which only update the status text. Every UI change goes through the
 * Dispatcher.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using CommunityPack.Installer.Helpers;
using CommunityPack.Installer.Localization;
using CommunityPack.Installer.Models;
using CommunityPack.Installer.Services;

namespace CommunityPack.Installer.Views;

public partial class ExecutionDialog
{
    /// <summary>
    /// Cancelled in OnClosed but not disposed: the run still going reads CancellationToken after the
    /// window closes, and a disposed source would throw there instead of showing the cancel.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly string _logPrefix;

    public ExecutionDialog(string title)
    {
        InitializeComponent();
        ModuleTitleHelper.ApplyTo(HeaderTitle, title);
        Title = title;
        // For a title of "Install" the prefix is "[Install]". It is put in front of every
        // persisted line so that entries from different runs can be told apart.
        _logPrefix = $"[{title}]";
        LogLines = new ObservableCollection<ActivityLogEntry>();
        LogList.ItemsSource = LogLines;
        LogProgress = new Progress<GcpcmdLog>(OnLog);
        ProgressReporter = new Progress<GcpcmdProgress>(OnProgress);
        WindowChrome.EnableDrag(this, DialogTitleBar);
        SourceInitialized += (_, _) => WindowNativeHelper.ApplyDialogChrome(this);
        PersistLog(LogLevel.Info, LocText.T("Exec.Start"));
    }

    public ObservableCollection<ActivityLogEntry> LogLines { get; }

    public CancellationToken CancellationToken => _cts.Token;

    public IProgress<GcpcmdLog> LogProgress { get; }

    public IProgress<GcpcmdProgress> ProgressReporter { get; }

    private void OnLog(GcpcmdLog log)
    {
        // Byte-count updates replace the status text only. They are neither added to the list nor
        // persisted.
        if (IsDownloadByteProgress(log.Message))
        {
            Dispatcher.Invoke(() =>
            {
                if (!string.IsNullOrWhiteSpace(log.Message))
                {
                    StatusText.Text = log.Message;
                }
            });
            return;
        }

        PersistLog(log.Level, log.Message);

        Dispatcher.Invoke(() =>
        {
            LogLines.Add(new ActivityLogEntry { Level = log.Level, Message = log.Message });
            if (LogList.Items.Count > 0)
            {
                LogList.ScrollIntoView(LogList.Items[^1]);
            }
        });
    }

    private void OnProgress(GcpcmdProgress p)
    {
        Dispatcher.Invoke(() =>
        {
            // A report without a percentage leaves the bar as it is, including an indeterminate
            // state, and can only change the status message.
            if (p.Percent.HasValue)
            {
                ProgressBar.IsIndeterminate = false;
                ProgressBar.Value = p.Percent.Value;
            }

            if (!string.IsNullOrWhiteSpace(p.Message))
            {
                StatusText.Text = p.Message;
            }
        });
    }

    private void PersistLog(LogLevel level, string message)
    {
        var prefixed = $"{_logPrefix} {message}";
        var activityLog = ActivityLogService.Current;
        // Falls back to the installer file log when no activity log service is current, so lines
        // are persisted either way.
        if (activityLog != null)
        {
            activityLog.Add(level, prefixed);
        }
        else
        {
            InstallerFileLog.Write(level, prefixed);
        }
    }

    private static bool IsDownloadByteProgress(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        var prefix = LocText.T("Exec.DownloadingPrefix");
        // For example, the localized downloading prefix followed by "12 MB / 40 MB" matches here.
        // The same prefix without " / " or " · " is logged as a normal line.
        return message.StartsWith(prefix, StringComparison.Ordinal)
            && (message.Contains(" / ", StringComparison.Ordinal)
                || message.Contains(" · ", StringComparison.Ordinal));
    }

    public void MarkCompleted()
    {
        Dispatcher.Invoke(() =>
        {
            ProgressBar.IsIndeterminate = false;
            ProgressBar.Value = 100;
            StatusText.Text = LocText.T("Exec.Done");
            StatusText.Foreground = (Brush)FindResource("TextPrimary");
            CancelButton.Visibility = Visibility.Collapsed;
            CloseButton.IsEnabled = true;
        });
        PersistLog(LogLevel.Ok, LocText.T("Exec.Done"));
    }

    public void ReportError(string message)
    {
        Dispatcher.Invoke(() =>
        {
            // Routing the message through OnLog puts it in both the list and the persisted log,
            // like any other error line.
            OnLog(new GcpcmdLog { Level = LogLevel.Error, Message = message });
            StatusText.Text = LocText.T("Exec.Error");
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x52, 0x52));
            CancelButton.Visibility = Visibility.Collapsed;
            CloseButton.IsEnabled = true;
        });
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Hiding the button prevents a second press. The status keeps the cancelling text until
        // MarkCompleted or ReportError replaces it.
        _cts.Cancel();
        CancelButton.Visibility = Visibility.Collapsed;
        StatusText.Text = LocText.T("Exec.Cancelling");
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing the window by any route also cancels the run. Cancelling again after the Cancel
        // button was pressed has no further effect.
        _cts.Cancel();
        base.OnClosed(e);
    }
}
