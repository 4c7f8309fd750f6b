/*
 * Asks for confirmation in two steps before removing everything. The first Continue press swaps in
 * the second step's texts, and only the second press closes the dialog with a true result. Cancel
 * at either step returns false.
 */
using System.Windows;
using CommunityPack.Installer.Helpers;
using CommunityPack.Installer.Localization;

namespace CommunityPack.Installer.Views;

public partial class DealerTripConfirmDialog
{
    private int _step;

    public DealerTripConfirmDialog()
    {
        InitializeComponent();
        WindowChrome.EnableDrag(this, DialogTitleBar);
        SourceInitialized += (_, _) => WindowNativeHelper.ApplyDialogChrome(this);
        ShowStep(1);
    }

    /// <summary>
    /// Any step other than 1 shows the second-step texts. The step is stored so
    /// ContinueButton_Click knows which press this is.
    /// </summary>
    private void ShowStep(int step)
    {
        _step = step;
        if (step == 1)
        {
            StepTitle.Text = LocText.T("Dealer.Step1");
            StepBody.Text = LocText.T("Dealer.Warning");
            ContinueButton.Content = LocText.T("Dealer.Continue");
        }
        else
        {
            StepTitle.Text = LocText.T("Dealer.Step2");
            StepBody.Text = LocText.T("Dealer.Confirm");
            ContinueButton.Content = LocText.T("Dealer.RemoveAll");
        }
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        if (_step == 1)
        {
            ShowStep(2);
        }
        else
        {
            DialogResult = true;
            Close();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
