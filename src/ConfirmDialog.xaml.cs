/*
 * Modal confirmation window with a yes/no form (Ask) and a three-button form (Choose). Each click
 * handler stores a nullable choice and closes the window, and the static helper reads that field
 * once ShowDialog returns. Closing without a button leaves the choice null, which Ask reports as
 * false.
 */
using System.Windows;

namespace Scany;

/// <summary>Окно подтверждения в фирменном стиле вместо системного MessageBox.</summary>
public partial class ConfirmDialog : Window
{
    private bool? _choice;

    public ConfirmDialog(string title, string message)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        // Ask starts focus on No. In Choose, this handler runs first, and the later Loaded handler
        // then moves focus to Yes.
        Loaded += (_, _) => NoButton.Focus();
    }

    public static bool Ask(Window? owner, string title, string message)
    {
        var dialog = new ConfirmDialog(title, message);
        Place(dialog, owner);
        dialog.ShowDialog();
        return dialog._choice == true;
    }

    /// <summary>Трёхкнопочный выбор: первая кнопка, вторая, "Отмена" (null).</summary>
    public static bool? Choose(Window? owner, string title, string message, string first, string second)
    {
        var dialog = new ConfirmDialog(title, message);
        // Choose reuses the same layout: it swaps the icon and its colours from theme resources,
        // makes the first option the primary default button, turns the second into a ghost button
        // that no longer cancels, and shows Cancel as the Escape target that returns null.
        dialog.IconBox.Background = (System.Windows.Media.Brush)dialog.FindResource("AccentSoft");
        dialog.IconText.Text = "\uE7C3";
        dialog.IconText.Foreground = (System.Windows.Media.Brush)dialog.FindResource("AccentText");
        dialog.YesButton.Style = (Style)dialog.FindResource("PrimaryButton");
        dialog.YesButton.Content = first;
        dialog.YesButton.IsDefault = true;
        dialog.NoButton.Style = (Style)dialog.FindResource("GhostButton");
        dialog.NoButton.Content = second;
        dialog.NoButton.Height = 40;
        dialog.NoButton.IsDefault = false;
        dialog.NoButton.IsCancel = false;
        dialog.CancelButton.Visibility = Visibility.Visible;
        dialog.CancelButton.IsCancel = true;
        dialog.Loaded += (_, _) => dialog.YesButton.Focus();
        Place(dialog, owner);
        dialog.ShowDialog();
        return dialog._choice;
    }

    private static void Place(ConfirmDialog dialog, Window? owner)
    {
        // A hidden owner cannot anchor the dialog, so the dialog is centred on screen instead.
        if (owner != null && owner.IsVisible)
        {
            dialog.Owner = owner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }

    private void Yes_Click(object sender, RoutedEventArgs e)
    {
        _choice = true;
        Close();
    }

    private void No_Click(object sender, RoutedEventArgs e)
    {
        _choice = false;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _choice = null;
        Close();
    }

    private void Box_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
