/*
 * Holds an observable list of games and downloads them one at a time through a delegate passed to
 * RunAsync, recording each outcome on its entry. Add refuses a game that is already pending or
 * running and refuses everything after Stop. Remove takes only pending entries, and Retry swaps a
 * failed or cancelled entry for a new one. RunAsync picks the first pending entry on every pass,
 * so entries added during a run are still processed. Stop cancels the pending entries, and the
 * loop ends after the current game. Changed is raised after each mutation.
 */
using System.ComponentModel;
using Talmerel.Models;

namespace Talmerel.Services;

public sealed class DownloadQueueEntry : INotifyPropertyChanged
{
    public GameManifest Game { get; }
    public string Name => Game.Name;
    public QueueState State { get; private set; }
    /// <summary>
    /// Failed and any state not listed show the error label.
    /// </summary>
    public string Label => State switch
    {
        QueueState.Pending => "PENDIENTE",
        QueueState.Running => "EN CURSO",
        QueueState.Completed => "COMPLETADO",
        QueueState.Cancelled => "CANCELADO",
        _ => "ERROR"
    };

    public string Message { get; private set; } = "Pendiente";
    public event PropertyChangedEventHandler? PropertyChanged;
    public DownloadQueueEntry(GameManifest game) { Game = game; }
    /// <summary>
    /// The event fires only when the value actually changes.
    /// </summary>
    public void SetRetryAllowed(bool value)
    {
        if (CanRetry == value) { return; }
        CanRetry = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanRetry)));
    }
    public bool CanRetry { get; private set; }
    internal void Set(QueueState state, string message)
    {
        State = state;
        Message = message;
        // A null property name tells bindings that every property changed, so State, Label and
        // Message refresh together.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
}

public sealed class DownloadQueue
{
    public System.Collections.ObjectModel.ObservableCollection<DownloadQueueEntry> Entries { get; } = [];
    private bool stopping;
    public bool IsRunning { get; private set; }
    public event Action? Changed;
    public bool Add(GameManifest game)
    {
        // The pattern reads as State is (Pending or Running), so completed, failed or cancelled
        // entries for the same game do not block a new one.
        if (stopping || Entries.Any(e => e.Game.Id == game.Id && e.State is QueueState.Pending or QueueState.Running)) { return false; }
        Entries.Add(new DownloadQueueEntry(game));
        Changed?.Invoke();
        return true;
    }
    public bool Remove(DownloadQueueEntry entry)
    {
        if (entry.State != QueueState.Pending) { return false; }
        bool removed = Entries.Remove(entry);
        Changed?.Invoke();
        return removed;
    }
    /// <summary>
    /// Add runs first, so if the game is already queued or the queue is stopping, the old entry
    /// stays in place. The new entry goes to the end and uses the current manifest.
    /// </summary>
    public bool Retry(DownloadQueueEntry entry, GameManifest current)
    {
        if (entry.State is not (QueueState.Failed or QueueState.Cancelled) || !Entries.Contains(entry)) { return false; }
        if (!Add(current)) { return false; }
        Entries.Remove(entry);
        Changed?.Invoke();
        return true;
    }
    /// <summary>
    /// Stop cannot be undone; the running entry is left alone and finishes through RunAsync.
    /// </summary>
    public void Stop()
    {
        stopping = true;
        foreach (DownloadQueueEntry entry in Entries.Where(e => e.State == QueueState.Pending)) { entry.Set(QueueState.Cancelled, "Cancelado al cerrar Talmerel."); }
        Changed?.Invoke();
    }
    /// <summary>
    /// A second call while a run is active returns at once. An exception from run marks that entry
    /// Failed with the exception message and does not end the loop.
    /// </summary>
    public async Task RunAsync(Func<GameManifest, Task<QueueResult>> run)
    {
        if (IsRunning || stopping) { return; }
        IsRunning = true;
        try
        {
            while (!stopping)
            {
                DownloadQueueEntry? entry = Entries.FirstOrDefault(e => e.State == QueueState.Pending);
                if (entry is null) { break; }
                entry.Set(QueueState.Running, "Descargando, verificando o instalando…");
                Changed?.Invoke();
                QueueResult result;
                try { result = await run(entry.Game); }
                catch (Exception ex) { result = new(QueueState.Failed, ex.Message); }
                entry.Set(result.State, result.Message);
                Changed?.Invoke();
            }
        }
        finally { IsRunning = false; Changed?.Invoke(); }
    }
}

public record QueueResult(QueueState State, string Message);
