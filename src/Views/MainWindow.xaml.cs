/*
 * Runs the launcher's main window. It builds the services, restores the session, loads the private
 * catalogue through AccountService and shows one GameListItem per game, with statuses and details
 * for the selected one. Installs, repairs and "update all" go through DownloadQueue, whose loop
 * runs one install at a time and keeps its cancellation source in _currentDownload so StopQueue
 * and the queue window can cancel it. The flags _verifying, _loadingCatalog and _stoppingQueue
 * hold the game buttons, skip overlapping catalogue loads and stop a second close prompt. A timer
 * reloads the catalogue, and window placement and choices are saved to SettingsService when the
 * window closes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Talmerel.Controls;
using Talmerel.Models;
using Talmerel.Services;

namespace Talmerel.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The updater is built beside Talmerel's executable under this name.
    /// </summary>
    private const string UpdaterName = "Talmerel.Updater.exe";

    // SettingsService comes first: it creates the data folder that the others write into.
    private readonly SettingsService _settings = new();
    private readonly LogService _log = new();
    private readonly AccountService _account = new();
    private readonly HashService _hashes = new();
    private readonly GameLauncherService _launcher = new();
    private readonly ImageService _images = new();
    private readonly SystemService _system = new();
    private readonly DownloadQueue _queue = new();
    private readonly UpdateValidationService _validation = new();
    /// <summary>
    /// These four take other services as arguments, so they are built in the constructor once the
    /// field initializers have run.
    /// </summary>
    private readonly GameLibraryService _library;
    private readonly DownloadService _downloads;
    private readonly GameDownloadService _gameDownloads;
    private readonly LauncherUpdateService _updates;
    /// <summary>
    /// Ticks run on the UI thread and only reload the catalogue; RestartUpdateTimer sets the
    /// interval and starts it.
    /// </summary>
    private readonly DispatcherTimer _updateTimer = new();
    /// <summary>
    /// Kept parallel to GameList.Children so selection and statuses can be updated without walking
    /// the visual tree.
    /// </summary>
    private readonly List<GameListItem> _items = new();
    /// <summary>
    /// Null before the first load and after a refused session; a failing server leaves the previous
    /// value in place.
    /// </summary>
    private LauncherManifest? _manifest;
    /// <summary>
    /// Set only when the catalogue offers a launcher version that _updates reports as newer;
    /// ShowDetails reads its Mandatory flag.
    /// </summary>
    private LauncherUpdateManifest? _launcherUpdate;
    private GameManifest? _selected;
    /// <summary>
    /// Non-null only while the queue runs an install, so StopQueue and the queue window's cancel
    /// action reach the current download.
    /// </summary>
    private CancellationTokenSource? _currentDownload;
    private bool _verifying;
    private bool _loadingCatalog;
    private bool _stoppingQueue;

    /// <summary>
    /// With no catalogue the list is empty, so rendering, "update all" and announcements simply
    /// find nothing.
    /// </summary>
    private List<GameManifest> Games => _manifest?.Games ?? [];

    public MainWindow()
    {
        InitializeComponent();
        // Downloads are authorized by the account, and installs and launcher updates share the
        // same download and hash services.
        _library = new GameLibraryService(_settings);
        _downloads = new DownloadService(_account);
        _gameDownloads = new GameDownloadService(_library, _downloads, _hashes);
        _updates = new LauncherUpdateService(_downloads, _hashes, _log);
        AppSettings settings = _settings.Settings;
        Width = settings.WindowWidth;
        Height = settings.WindowHeight;
        // The saved position is used only when both coordinates were stored; otherwise the XAML
        // start location applies.
        if (settings.WindowLeft is double left && settings.WindowTop is double top)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        }
        if (settings.StartMaximized)
        {
            WindowState = WindowState.Maximized;
        }
        // A tick that lands during a load is dropped by the _loadingCatalog check rather than
        // queued.
        _updateTimer.Tick += async (_, _) => await LoadCatalogAsync();
        Loaded += async (_, _) => await StartAsync();
        Closing += Window_Closing;
    }

    private async Task StartAsync()
    {
        // When UpdateValidationService returns a token, the startup is confirmed before any
        // network work can fail.
        if (_validation.GetValidationToken() is { } token)
        {
            _validation.ConfirmSuccessfulStartup(token);
        }
        try
        {
            await _account.RestoreAsync();
        }
        // The catalogue that follows shows the connection state, so a failed restore is only logged.
        catch (Exception ex) when (ex is AccountException or OperationCanceledException)
        {
            _log.Warning("Session restore failed: " + ex.Message);
        }
        // Installed versions are read before the catalogue arrives, so the first render already
        // shows the right statuses.
        RefreshLibrary();
        // The tests show that a temporary password keeps the catalogue Offline, so the modal
        // change dialog runs before the load.
        if (_account.User?.MustChangePassword == true)
        {
            new AccountWindow(_account, "Cambia tu contraseña temporal antes de continuar.") { Owner = this }.ShowDialog();
        }
        await LoadCatalogAsync();
        // The timer starts only after the first load, so its first tick comes one full interval
        // later.
        RestartUpdateTimer();
    }

    private async Task LoadCatalogAsync()
    {
        // A timer tick that arrives while the catalogue is loading is skipped.
        if (_loadingCatalog)
        {
            return;
        }
        // Every caller runs on the UI thread, so the check and this assignment cannot interleave;
        // finally clears the flag even when a step throws.
        _loadingCatalog = true;
        SetConnection(ConnectionState.Connecting, "Conectando con el catálogo privado…");
        try
        {
            IPrivateCatalogLoader loader = _account;
            ManifestLoadResult result = await loader.LoadAsync();
            SetConnection(result.State, result.Message);
            // A refused session hides the private catalogue; a failing server keeps the last one.
            if (result.Manifest is not null || result.State == ConnectionState.Offline)
            {
                // Offline assigns null here, which empties the list; ServerUnavailable skips the
                // assignment and the old games stay shown.
                _manifest = result.Manifest;
            }
            // This runs before RenderGames because ShowDetails, reached through SelectGame, reads
            // _launcherUpdate to hold the buttons.
            ShowLauncherUpdate();
            RenderGames();
            // Updates are announced only for a freshly loaded catalogue and only while automatic
            // checks are on.
            if (result.Manifest is not null && _settings.Settings.AutomaticUpdateChecks)
            {
                AnnounceUpdates();
            }
        }
        finally
        {
            _loadingCatalog = false;
        }
    }

    private void SetConnection(ConnectionState state, string message)
    {
        ConnectionText.Text = message;
        // Offline falls through to gray, so for example a refused session shows gray and a server
        // failure shows red.
        ConnectionIndicator.Fill = new SolidColorBrush(state switch
        {
            ConnectionState.Online => Color.FromRgb(102, 187, 106),
            ConnectionState.Connecting => Color.FromRgb(255, 193, 7),
            ConnectionState.ServerUnavailable => Color.FromRgb(229, 57, 53),
            _ => Colors.Gray
        });
    }

    private void RefreshLibrary()
    {
        try
        {
            _library.RefreshKnownGames();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A library that cannot be read is reported but does not stop startup or the settings
            // dialog.
            ShowError("BIBLIOTECA", ex);
        }
    }

    private void RenderGames()
    {
        // Both collections are rebuilt on every load; the old items are dropped with their
        // GameSelected handlers.
        GameList.Children.Clear();
        _items.Clear();
        foreach (GameManifest game in Games)
        {
            GameListItem item = new(game);
            item.GameSelected += SelectGame;
            _items.Add(item);
            GameList.Children.Add(item);
            // Covers load without being awaited, and each item gets its image whenever that item's
            // load finishes.
            _ = ShowCoverAsync(item);
        }
        EmptyListText.Visibility = Games.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The current selection survives a reload by Id, then the last saved Id is tried, then the
        // first game; with no games the selection is null.
        string id = _selected?.Id ?? _settings.Settings.LastSelectedGameId;
        SelectGame(Games.FirstOrDefault(g => g.Id == id) ?? Games.FirstOrDefault());
    }

    private async Task ShowCoverAsync(GameListItem item)
    {
        if (await _images.GetImageAsync(item.Game.Cover) is { } image)
        {
            item.SetImage(image);
        }
    }

    private void SelectGame(GameManifest? game)
    {
        _selected = game;
        foreach (GameListItem item in _items)
        {
            // Items are built from the same Games list that SelectGame receives, so exactly one
            // item matches after a render.
            item.SetSelected(item.Game == game);
        }
        if (game is not null)
        {
            // The setting changes only in memory here and is written by the next Save, such as the
            // one made on closing.
            _settings.Settings.LastSelectedGameId = game.Id;
        }
        RefreshStatuses();
    }

    private string? InstalledVersion(GameManifest game) =>
        _library.KnownGames.TryGetValue(game.Id, out string? version) ? version : null;

    private bool UpdateAvailable(GameManifest game) =>
        game.HasDownload && InstalledVersion(game) is { } installed && installed != game.Version;

    private string GamePath(GameManifest game) => Path.Combine(_library.RootPath, game.Id);

    private static ReleaseNotesEntry NotesOf(GameManifest game) =>
        new(game.Version, game.ReleaseDate ?? "", game.ReleaseNotes ?? "", game.Name);

    private void RefreshStatuses()
    {
        foreach (GameListItem item in _items)
        {
            GameManifest game = item.Game;
            (string text, Color color) = InstalledVersion(game) is null
                ? game.HasDownload ? ("No instalado", Colors.Gray) : ("Sin descarga", Color.FromRgb(110, 110, 110))
                : UpdateAvailable(game) ? ("Actualización disponible", Color.FromRgb(255, 167, 38)) : ("Instalado", Color.FromRgb(102, 187, 106));
            item.SetStatus(text, color);
        }
        ShowDetails();
    }

    private void ShowDetails()
    {
        GameManifest? game = _selected;
        DetailsPanel.Visibility = game is null ? Visibility.Collapsed : Visibility.Visible;
        if (game is null)
        {
            return;
        }
        string? installed = InstalledVersion(game);
        GameTitle.Text = game.Name;
        GameDescription.Text = game.Description;
        VersionText.Text = "Versión " + game.Version;
        ReleaseDateText.Text = NotesOf(game).DateLabel;
        // BuildSize is in bytes; 5242880 shows as "Tamaño: 5 MB", and zero or less shows the size
        // as not stated.
        SizeText.Text = game.BuildSize > 0 ? $"Tamaño: {game.BuildSize / 1048576.0:0.#} MB" : "Tamaño no indicado";
        InstalledText.Text = installed is null ? "No instalado" : "Versión instalada: " + installed;
        // A mandatory launcher update holds every game action until Talmerel is updated.
        bool held = _verifying || _launcherUpdate?.Mandatory == true;
        // A mandatory update blocks Play only for an installed, outdated game; a fresh install is
        // not held by it.
        bool mandatoryPending = game.MandatoryUpdate && installed is not null && installed != game.Version;
        InstallButton.Content = installed is null ? "INSTALAR" : "ACTUALIZAR";
        // A null installed version also differs from the catalogue one, so this covers both a
        // first install and an update; reinstalling the same version goes through Repair.
        InstallButton.IsEnabled = !held && game.HasDownload && installed != game.Version;
        PlayButton.IsEnabled = !held && installed is not null && !mandatoryPending;
        VerifyButton.IsEnabled = !held && installed is not null;
        RepairButton.IsEnabled = !held && installed is not null && game.HasDownload;
        // Opening the folder changes no files, so it stays available during a verification or a
        // mandatory launcher update.
        OpenFolderButton.IsEnabled = installed is not null;
        GameNoticeText.Text = mandatoryPending ? "Esta actualización es obligatoria: instálala para poder jugar." : "";
    }

    private void ShowProgress(string name, DownloadProgressInfo progress)
    {
        ActivityProgress.Visibility = Visibility.Visible;
        // Without a known total the bar spins instead of showing Percentage.
        ActivityProgress.IsIndeterminate = progress.TotalBytes is null;
        ActivityProgress.Value = progress.Percentage;
        // 3145728 of 10485760 bytes at 1048576 bytes per second reads "3.0 MB de 10.0 MB · 1.0
        // MB/s", with the decimal separator of the current culture.
        ActivityText.Text = $"Descargando {name}: {progress.BytesDownloaded / 1048576.0:0.0} MB" +
            (progress.TotalBytes is long total ? $" de {total / 1048576.0:0.0} MB" : "") +
            $" · {progress.BytesPerSecond / 1048576.0:0.0} MB/s";
    }

    private void ShowError(string title, Exception ex)
    {
        _log.Error(title, ex);
        MessageBox.Show(this, ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private void Enqueue(GameManifest game)
    {
        // Only a refused Add is reported as a duplicate, and the running queue is then left
        // untouched.
        if (!_queue.Add(game))
        {
            ActivityText.Text = game.Name + " ya está en la cola de descargas.";
            return;
        }
        // The task is not awaited; outcomes come back through the QueueResult values and
        // ActivityText.
        _ = RunQueueAsync();
    }

    private void UpdateAll()
    {
        foreach (GameManifest game in Games.Where(UpdateAvailable))
        {
            // The Add results are ignored, so games already queued are skipped without a message.
            _queue.Add(game);
        }
        _ = RunQueueAsync();
    }

    private void Retry(DownloadQueueEntry entry)
    {
        // The retry uses the game as it now appears in the catalogue, so a newer version is
        // fetched; a game no longer listed is not retried.
        if (Games.FirstOrDefault(g => g.Id == entry.Game.Id) is { } current && _queue.Retry(entry, current))
        {
            _ = RunQueueAsync();
        }
    }

    /// <summary>
    /// A call while the queue already runs returns at once; the running loop takes the new entry.
    /// </summary>
    private Task RunQueueAsync() => _queue.RunAsync(async game =>
    {
        using CancellationTokenSource cancellation = new();
        // The field is cleared in finally before the using declaration disposes the source, so no
        // caller cancels a disposed source.
        _currentDownload = cancellation;
        try
        {
            await _gameDownloads.InstallAsync(game, new Progress<DownloadProgressInfo>(p => ShowProgress(game.Name, p)), cancellation.Token);
            ActivityText.Text = game.Name + " está instalado y listo para jugar.";
            return new QueueResult(QueueState.Completed, "Instalado correctamente.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a Cancelled result instead of being rethrown to the
            // queue loop.
            ActivityText.Text = "Descarga de " + game.Name + " cancelada.";
            return new QueueResult(QueueState.Cancelled, "Descarga cancelada.");
        }
        catch (Exception ex)
        {
            // Any other failure is logged and becomes a Failed entry, which the queue window can
            // offer to retry.
            _log.Error("Install failed: " + game.Id, ex);
            ActivityText.Text = "No se ha podido instalar " + game.Name + ": " + ex.Message;
            return new QueueResult(QueueState.Failed, ex.Message);
        }
        finally
        {
            _currentDownload = null;
            ActivityProgress.Visibility = Visibility.Collapsed;
            // Statuses are refreshed after every install, so a finished game changes to installed
            // before the next one starts.
            RefreshStatuses();
        }
    });

    private void StopQueue()
    {
        // Window_Closing reads this flag to skip its confirmation prompt on the calls that follow;
        // it is never reset.
        _stoppingQueue = true;
        // The queue is told to stop before the current install is cancelled, so the queue is
        // already stopping when that install ends.
        _queue.Stop();
        _currentDownload?.Cancel();
    }

    private void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is { } game)
        {
            Enqueue(game);
        }
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is not { } game)
        {
            return;
        }
        try
        {
            // A false result is a missing executable, which Repair can restore; thrown failures
            // are handled by the catch below.
            if (!_launcher.Launch(game, GamePath(game)))
            {
                MessageBox.Show(this, "No se encuentra el ejecutable del juego. Repara la instalación.", "JUGAR", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or InvalidDataException or IOException)
        {
            ShowError("NO SE HA PODIDO INICIAR EL JUEGO", ex);
            return;
        }
        _log.Info("Game started: " + game.Id);
        // Talmerel closes only after a start that succeeded and was logged.
        if (_settings.Settings.CloseTalmerelWhenGameStarts)
        {
            Close();
        }
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is not { } game)
        {
            return;
        }
        string root = GamePath(game);
        // Setting the flag and calling ShowDetails disables every game action until finally clears
        // it.
        _verifying = true;
        ShowDetails();
        ActivityProgress.IsIndeterminate = false;
        ActivityProgress.Value = 0;
        ActivityProgress.Visibility = Visibility.Visible;
        try
        {
            // Called inside the try, so its IO and access failures are shown like any verification
            // failure.
            GameIntegrityService.EnsureGameStopped(root);
            Progress<VerificationProgress> progress = new(p =>
            {
                // 30 of 120 files checked gives 25 on the bar.
                ActivityProgress.Value = p.CheckedFiles * 100.0 / p.TotalFiles;
                ActivityText.Text = $"Verificando {game.Name} ({p.CheckedFiles}/{p.TotalFiles}): {p.Path}";
            });
            // Hashing runs off the UI thread; the progress still arrives on it.
            GameVerificationResult result = await Task.Run(() => GameIntegrityService.VerifyAsync(root, game.Id, progress, CancellationToken.None));
            ActivityText.Text = result.Message;
            // A valid result, or a damaged game with nothing to download, only gets a message;
            // otherwise a confirmation offers a repair through the queue.
            if (result.IsValid || !game.HasDownload)
            {
                MessageBox.Show(this, result.Message, "VERIFICACIÓN", MessageBoxButton.OK, result.IsValid ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            else if (new ConfirmationWindow("VERIFICACIÓN", result.Message, "REPARAR", true) { Owner = this }.ShowDialog() == true)
            {
                Enqueue(game);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ShowError("NO SE HA PODIDO VERIFICAR", ex);
        }
        finally
        {
            _verifying = false;
            ActivityProgress.Visibility = Visibility.Collapsed;
            ShowDetails();
        }
    }

    private void Repair_Click(object sender, RoutedEventArgs e)
    {
        // Repair has no separate path: after confirmation it queues the same install, which
        // downloads the game again.
        if (_selected is { } game && new ConfirmationWindow("REPARAR INSTALACIÓN",
                $"Se descargará de nuevo {game.Name} y se sustituirán sus archivos. Tus partidas y ajustes se conservarán.",
                "REPARAR", true) { Owner = this }.ShowDialog() == true)
        {
            Enqueue(game);
        }
    }

    private void Notes_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is { } game)
        {
            new ReleaseNotesWindow(game.Name, [NotesOf(game)]) { Owner = this }.ShowDialog();
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is { } game)
        {
            _system.OpenFolder(GamePath(game));
        }
    }

    private async void Account_Click(object sender, RoutedEventArgs e)
    {
        new AccountWindow(_account) { Owner = this }.ShowDialog();
        // Signing in or out inside the dialog changes what the catalogue may show, so it is
        // reloaded whatever the dialog result.
        await LoadCatalogAsync();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        SettingsWindow window = new(_settings, _library) { Owner = this };
        // A cancelled dialog applies nothing.
        if (window.ShowDialog() != true)
        {
            return;
        }
        if (window.LibraryResultMessage is { } message)
        {
            MessageBox.Show(this, message, "BIBLIOTECA", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // StartMaximized is saved back from the window at close, so the window follows it now.
        WindowState = _settings.Settings.StartMaximized ? WindowState.Maximized : WindowState.Normal;
        // The library folder may have changed, so installed games are read again, statuses redrawn
        // and the timer restarted with any new interval.
        RefreshLibrary();
        RefreshStatuses();
        RestartUpdateTimer();
    }

    private void Queue_Click(object sender, RoutedEventArgs e)
    {
        // The window gets callbacks instead of the services: add, update all, remove, retry and
        // cancel the current install.
        DownloadQueueWindow window = new(_queue, Enqueue, UpdateAll, entry => _queue.Remove(entry), Retry,
            () => _currentDownload?.Cancel()) { Owner = this };
        // Refresh sends the downloadable games, whether any update exists, whether the queue runs,
        // and a predicate that marks failed or cancelled entries retryable only while their game
        // is still downloadable.
        void Refresh() => window.Refresh(Games.Where(g => g.HasDownload).ToList(), Games.Any(UpdateAvailable),
            _queue.IsRunning,
            entry => entry.State is QueueState.Failed or QueueState.Cancelled && Games.Any(g => g.Id == entry.Game.Id && g.HasDownload));
        // ShowDialog blocks until the window closes, so the handler is removed right after and a
        // closed window is never refreshed.
        _queue.Changed += Refresh;
        Refresh();
        window.ShowDialog();
        _queue.Changed -= Refresh;
    }

    private void Legal_Click(object sender, RoutedEventArgs e)
    {
        new LegalWindow { Owner = this }.ShowDialog();
    }

    private void ShowLauncherUpdate()
    {
        LauncherUpdateManifest? launcher = _manifest?.Launcher;
        // A catalogue without a launcher section offers nothing and logs no warning.
        _launcherUpdate = launcher is not null && !string.IsNullOrWhiteSpace(launcher.Version) && _updates.IsUpdateAvailable(launcher)
            ? launcher
            : null;
        LauncherUpdatePanel.Visibility = _launcherUpdate is null ? Visibility.Collapsed : Visibility.Visible;
        LauncherUpdateText.Text = _launcherUpdate is null ? ""
            : _launcherUpdate.Mandatory
                ? $"Talmerel {_launcherUpdate.Version} es una actualización obligatoria. Actualiza para seguir usando los juegos."
                : $"Hay una nueva versión de Talmerel: {_launcherUpdate.Version}.";
    }

    private void LauncherNotes_Click(object sender, RoutedEventArgs e)
    {
        if (_launcherUpdate is { } launcher)
        {
            new ReleaseNotesWindow("Talmerel", [new ReleaseNotesEntry(launcher.Version, launcher.ReleaseDate ?? "", launcher.ReleaseNotes ?? "", "Talmerel")]) { Owner = this }.ShowDialog();
        }
    }

    private async void UpdateLauncher_Click(object sender, RoutedEventArgs e)
    {
        if (_launcherUpdate is not { } launcher)
        {
            return;
        }
        // The button stays disabled while the package downloads, so a second click cannot start a
        // second update.
        UpdateLauncherButton.IsEnabled = false;
        try
        {
            string zip = await _updates.DownloadUpdateAsync(launcher, new Progress<DownloadProgressInfo>(p => ShowProgress("Talmerel", p)));
            // The updater gets the downloaded package and the install folder; Talmerel then exits
            // so the updater can replace its files.
            _updates.StartUpdater(Path.Combine(AppContext.BaseDirectory, UpdaterName), zip, AppContext.BaseDirectory);
            // StopQueue sets _stoppingQueue, so the close that Shutdown brings skips the prompt
            // about running downloads.
            StopQueue();
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            ShowError("NO SE HA PODIDO ACTUALIZAR TALMEREL", ex);
        }
        finally
        {
            UpdateLauncherButton.IsEnabled = true;
            ActivityProgress.Visibility = Visibility.Collapsed;
        }
    }

    private void RestartUpdateTimer()
    {
        // Stopping first resets the countdown, so a changed interval counts from now, and the
        // timer stays stopped when checks are off.
        _updateTimer.Stop();
        _updateTimer.Interval = TimeSpan.FromMinutes(_settings.Settings.UpdateCheckIntervalMinutes);
        if (_settings.Settings.AutomaticUpdateChecks)
        {
            _updateTimer.Start();
        }
    }

    /// <summary>
    /// Each game or launcher version is announced once; NotifiedUpdateVersions remembers it.
    /// </summary>
    private void AnnounceUpdates()
    {
        List<string> news = [];
        if (_launcherUpdate is { } launcher && _settings.Settings.NotifiedUpdateVersions.Add("Talmerel@" + launcher.Version))
        {
            news.Add("Talmerel " + launcher.Version);
        }
        foreach (GameManifest game in Games.Where(UpdateAvailable))
        {
            if (_settings.Settings.NotifiedUpdateVersions.Add(game.Id + "@" + game.Version))
            {
                news.Add(game.Name + " " + game.Version);
            }
        }
        if (news.Count == 0)
        {
            return;
        }
        // Settings are saved only when something new was announced, so the same versions are not
        // announced again after a restart.
        _settings.Save();
        MessageBox.Show(this, "Hay nuevas versiones disponibles:" + Environment.NewLine + string.Join(Environment.NewLine, news),
            "ACTUALIZACIONES", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        AppSettings settings = _settings.Settings;
        // RestoreBounds holds the normal-state size while maximized or minimized, so a maximized
        // window saves its restored size.
        Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        // A minimized window is saved as not maximized.
        settings.StartMaximized = WindowState == WindowState.Maximized;
        settings.WindowLeft = bounds.Left;
        settings.WindowTop = bounds.Top;
        settings.WindowWidth = bounds.Width;
        settings.WindowHeight = bounds.Height;
        _settings.Save();
        // With the queue idle the window closes at once.
        if (!_queue.IsRunning)
        {
            return;
        }
        // The window closes once the cancelled install has cleaned up its work folders.
        e.Cancel = true;
        // A close that is already waiting for the queue, or one the user declines, stays cancelled
        // and the window remains open.
        if (_stoppingQueue || new ConfirmationWindow("DESCARGA EN CURSO",
                "Si cierras Talmerel se cancelará la descarga en curso y las pendientes.", "CERRAR", true) { Owner = this }.ShowDialog() != true)
        {
            return;
        }
        // Close calls this handler again; by then IsRunning is false, so that call saves and
        // returns without cancelling. The subscription is never removed.
        _queue.Changed += () =>
        {
            if (!_queue.IsRunning)
            {
                Close();
            }
        };
        // The handler is attached before stopping so the Changed event that ends the run is not
        // missed.
        StopQueue();
    }
}
