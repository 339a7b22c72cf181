/*
 * Shows a modal confirmation with caller-supplied heading, text and button label. Confirm sets
 * DialogResult true and Cancel sets it false, which closes a window opened with ShowDialog. A
 * destructive action paints the confirm button red, and initial focus lands on Cancel.
 */
using System.Windows;
using System.Windows.Media;

namespace Talmerel.Views;

public partial class ConfirmationWindow : ThemedWindow
{
    public ConfirmationWindow(string heading, string message, string action, bool destructive = false)
    {
        InitializeComponent();
        HeadingText.Text = heading;
        MessageText.Text = message;
        ConfirmAction.Content = action;
        if (destructive)
        {
            ConfirmAction.Background = new SolidColorBrush(Color.FromRgb(172, 55, 55));
            ConfirmAction.Foreground = Brushes.White;
        }
        Loaded += (_, _) => CancelAction.Focus();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) { DialogResult = true; }
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
}
