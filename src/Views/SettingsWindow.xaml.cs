/*
 * Dialog that edits the launcher settings and, when the library folder changes, moves the library
 * through GameLibraryService. SaveButton_Click writes the settings, asks SaveLibrary whether the
 * path changed, and if so awaits MoveAsync with a new cancellation source. CancelButton_Click and
 * Window_Closing share the _moving, _committing and _closeRequested flags with it. During a move
 * they cancel the token instead of closing, until the commit step starts. A close requested
 * mid-move is carried out once the save ends without success, and LibraryResultMessage passes the
 * move result to the caller.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Talmerel.Services;

namespace Talmerel.Views;

public partial class SettingsWindow : ThemedWindow
{
    private readonly SettingsService _settingsService;
    private readonly GameLibraryService _library;
    private CancellationTokenSource? _cancellation;
    private bool _moving;
    private bool _committing;
    private bool _closeRequested;
    public string? LibraryResultMessage { get; private set; }

    public SettingsWindow(SettingsService settingsService, GameLibraryService library)
    {
        InitializeComponent();
        _settingsService = settingsService;
        _library = library;
        StartMaximizedCheckBox.IsChecked = settingsService.Settings.StartMaximized;
        CloseWhenGameStartsCheckBox.IsChecked = settingsService.Settings.CloseTalmerelWhenGameStarts;
        AutomaticChecksCheckBox.IsChecked = settingsService.Settings.AutomaticUpdateChecks;
        // Any stored interval other than 15 or 60 shows as index 1, which Save writes back as 30.
        // For example, 45 minutes is displayed and then saved as 30.
        CheckIntervalCombo.SelectedIndex = settingsService.Settings.UpdateCheckIntervalMinutes switch
        {
            15 => 0,
            60 => 2,
            _ => 1
        };
        LibraryPathText.Text = library.RootPath;
        if (!library.IsAvailable)
        {
            LibraryStatusText.Text = "La biblioteca no está disponible. Reconecta la unidad antes de trasladar los juegos.";
        }
    }

    /// <summary>
    /// Browsing only fills the text box; nothing moves until GUARDAR. The folder is preselected
    /// only if the current root still exists.
    /// </summary>
    private void BrowseLibraryButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dialog = new()
        {
            Title = "Elige una carpeta vacía para la biblioteca",
            Multiselect = false
        };
        if (Directory.Exists(_library.RootPath))
        {
            dialog.InitialDirectory = _library.RootPath;
        }
        if (dialog.ShowDialog(this) == true)
        {
            LibraryPathText.Text = dialog.FolderName;
            LibraryStatusText.Text = "Pulsa GUARDAR para trasladar la biblioteca a esta carpeta.";
        }
    }

    /// <summary>
    /// Saving first stores the settings; only when the library path changes does the move run, and it
    /// locks every input except CANCELAR until it ends.
    /// </summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Any earlier source is cancelled and replaced, so the token passed below belongs to this
        // save alone.
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        CancellationTokenSource cancellation = new();
        _cancellation = cancellation;
        bool moved = false;
        try
        {
            _settingsService.Settings.StartMaximized = StartMaximizedCheckBox.IsChecked == true;
            _settingsService.Settings.CloseTalmerelWhenGameStarts = CloseWhenGameStartsCheckBox.IsChecked == true;
            _settingsService.Settings.AutomaticUpdateChecks = AutomaticChecksCheckBox.IsChecked == true;
            // These values are assigned before the library step, so they stay applied even if the
            // move later fails or is cancelled.
            _settingsService.Settings.UpdateCheckIntervalMinutes = CheckIntervalCombo.SelectedIndex switch
            {
                0 => 15,
                2 => 60,
                _ => 30
            };
            bool libraryChanged = _settingsService.SaveLibrary(LibraryPathText.Text.Trim());
            if (libraryChanged)
            {
                // This is set before the await, so CANCELAR and closing now cancel the token
                // instead of closing the window.
                _moving = true;
                CheckBox[] checkBoxes =
                [
                    StartMaximizedCheckBox, CloseWhenGameStartsCheckBox, AutomaticChecksCheckBox
                ];
                foreach (CheckBox checkBox in checkBoxes)
                {
                    checkBox.IsEnabled = false;
                }
                CheckIntervalCombo.IsEnabled = false;
                BrowseLibraryButton.IsEnabled = false;
                SaveButton.IsEnabled = false;
                MoveProgress.Value = 0;
                MoveProgress.IsIndeterminate = true;

                // Progress<string> is built on the UI thread, so each report is posted back there
                // before it touches LibraryStatusText.
                void Report(string message)
                {
                    LibraryStatusText.Text = message;
                }
                // The dispatcher marshals the call onto the UI thread. From then on, neither
                // CANCELAR nor closing cancels the token.
                void StartCommit()
                {
                    Dispatcher.Invoke(() =>
                    {
                        _committing = true;
                        CancelButton.IsEnabled = false;
                    });
                }
                // MoveAsync runs on a worker thread and takes the token itself, so a cancel before
                // it starts also ends as OperationCanceledException; either result closes the window.
                LibraryMoveResult result = await _library.MoveAsync(
                    LibraryPathText.Text.Trim(), new Progress<string>(Report), cancellation.Token, StartCommit);
                // Marking the move done keeps the inputs disabled in finally, because the window
                // is about to close.
                moved = true;
                LibraryResultMessage = result.Message;
                // The move is over, so Window_Closing lets DialogResult close the window.
                _moving = false;
            }
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            LibraryStatusText.Text = _committing
                ? "Estaba terminando el cambio de biblioteca; espera un momento antes de cerrar."
                : "Cambio de biblioteca cancelado. La biblioteca sigue en su ubicación actual.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            LibraryStatusText.Text = ex.Message;
            MessageBox.Show(ex.Message, "NO SE HA MOVIDO LA BIBLIOTECA", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The field is cleared only if no newer save has replaced it.
            if (ReferenceEquals(_cancellation, cancellation))
            {
                _cancellation = null;
            }
            cancellation.Dispose();
            if (!moved)
            {
                MoveProgress.IsIndeterminate = false;
                MoveProgress.Value = 0;
                CheckBox[] checkBoxes =
                [
                    StartMaximizedCheckBox, CloseWhenGameStartsCheckBox, AutomaticChecksCheckBox
                ];
                foreach (CheckBox checkBox in checkBoxes)
                {
                    checkBox.IsEnabled = true;
                }
                CheckIntervalCombo.IsEnabled = true;
                BrowseLibraryButton.IsEnabled = true;
                SaveButton.IsEnabled = true;
            }
            _moving = false;
            _committing = false;
            CancelButton.IsEnabled = true;
            // The close that Window_Closing vetoed during the move runs now; _moving is false at
            // this point, so it is let through.
            if (_closeRequested && DialogResult != true)
            {
                Close();
            }
        }
    }

    /// <summary>
    /// During a move this only cancels, and only before the commit starts; it never closes the
    /// window until the move ends.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (_moving)
        {
            if (!_committing)
            {
                _cancellation?.Cancel();
            }
            return;
        }
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Vetoes every close while a move runs, whether from the close buttons or the system,
    /// remembers the request and cancels the move if it has not reached the commit step.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_moving)
        {
            return;
        }
        e.Cancel = true;
        _closeRequested = true;
        if (!_committing)
        {
            _cancellation?.Cancel();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
