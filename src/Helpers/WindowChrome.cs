// WPF-only: uses System.Windows; the Linux test project leaves this file out.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CommunityPack.Installer.Helpers;

/// <summary>
/// The installer's windows are borderless (WindowStyle="None"), so they have no system caption to
/// drag; their own title bar element takes that role.
/// </summary>
public static class WindowChrome
{
    /// <summary>
    /// Dragging <paramref name="dragArea"/> with the left button moves <paramref name="window"/>.
    /// Buttons on the bar handle their own clicks, so those never start a drag.
    /// </summary>
    public static void EnableDrag(Window window, UIElement dragArea)
    {
        // A border with no background is not hit-tested, so presses on its empty part would pass
        // through it.
        if (dragArea is Border { Background: null } border)
        {
            border.Background = Brushes.Transparent;
        }

        dragArea.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws when the button is no longer down (a click already released
            // before the handler ran).
            if (e.ButtonState != MouseButtonState.Pressed)
            {
                return;
            }

            try
            {
                window.DragMove();
            }
            catch (InvalidOperationException)
            {
                // Released mid-call: there is nothing to move.
            }
        };
    }
}
