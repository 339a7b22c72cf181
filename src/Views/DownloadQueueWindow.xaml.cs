/*
 * Displays a DownloadQueue and adds no download logic of its own: each button forwards to a
 * callback supplied by the owner. The list binds straight to queue.Entries. The owner pushes the
 * rest in through Refresh: the available games, which buttons are enabled, and the retry
 * predicate, which is also stamped onto each entry.
 */
using System.Windows;
using Talmerel.Models;
using Talmerel.Services;

namespace Talmerel.Views;

public partial class DownloadQueueWindow : ThemedWindow
{
    private readonly DownloadQueue queue;
    private readonly Action<GameManifest> add;
    private readonly Action updateAll;
    private readonly Action cancel;
    private readonly Action<DownloadQueueEntry> remove;
    private readonly Action<DownloadQueueEntry> retry;
    /// <summary>
    /// Defaults to refusing, so Retry does nothing until the first Refresh supplies a predicate.
    /// </summary>
    private Func<DownloadQueueEntry, bool> canRetry = _ => false;

    public DownloadQueueWindow(DownloadQueue queue, Action<GameManifest> add, Action updateAll,
        Action<DownloadQueueEntry> remove, Action<DownloadQueueEntry> retry, Action cancel)
    {
        InitializeComponent();
        this.queue = queue;
        this.add = add;
        this.updateAll = updateAll;
        this.remove = remove;
        this.retry = retry;
        this.cancel = cancel;
        EntriesList.ItemsSource = queue.Entries;
    }

    public void Refresh(List<GameManifest> games, bool updatesAvailable, bool cancellable,
        Func<DownloadQueueEntry, bool> canRetry)
    {
        // Keeps the selection by Id because the new list may hold different objects. If that Id is
        // gone, the first game is chosen, or nothing when the list is empty.
        var selected = (GameSelector.SelectedItem as GameManifest)?.Id;
        GameSelector.ItemsSource = games;
        GameSelector.SelectedItem = games.FirstOrDefault(g => g.Id == selected) ?? games.FirstOrDefault();
        AddButton.IsEnabled = games.Count > 0;
        UpdateAll.IsEnabled = updatesAvailable;
        CancelCurrent.IsEnabled = cancellable;
        EmptyText.Visibility = queue.Entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        this.canRetry = canRetry;
        foreach (var entry in queue.Entries) entry.SetRetryAllowed(canRetry(entry));
    }

    private void Add_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (GameSelector.SelectedItem is GameManifest g) add(g);
    }

    private void UpdateAll_Click(object sender, System.Windows.RoutedEventArgs e) => updateAll();

    private void Remove_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Row buttons carry their entry in Tag; the sender is assumed to be a Button.
        if (((System.Windows.Controls.Button)sender).Tag is DownloadQueueEntry entry) remove(entry);
    }

    private void Retry_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The predicate is checked again at click time, so a stale per-entry flag cannot trigger a
        // retry.
        if (((System.Windows.Controls.Button)sender).Tag is DownloadQueueEntry entry && canRetry(entry)) retry(entry);
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) => cancel();
}
