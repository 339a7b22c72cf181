/*
 * Lets the user pick one release from a list and shows its date and notes; selecting index 0 in
 * the constructor fills the view with the first entry.
 */
using System.Collections.Generic;
using Talmerel.Models;

namespace Talmerel.Views;

public partial class ReleaseNotesWindow : ThemedWindow
{
    public ReleaseNotesWindow(string product, IReadOnlyList<ReleaseNotesEntry> entries)
    {
        InitializeComponent();
        Title = product + " — Notas de versión";
        ProductText.Text = product;
        ReleaseSelector.ItemsSource = entries;
        ReleaseSelector.SelectedIndex = 0;
    }

    private void ReleaseSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores selection changes that leave no entry selected.
        if (ReleaseSelector.SelectedItem is not ReleaseNotesEntry entry) return;
        ReleaseDateText.Text = entry.DateLabel;
        NotesText.Text = entry.Text;
        // Each newly chosen entry starts at the top rather than at the previous scroll offset.
        NotesText.ScrollToHome();
    }

    private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
}
