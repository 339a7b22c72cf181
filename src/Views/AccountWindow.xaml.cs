/*
 * Signs the user in, shows the signed-in account, and forces a password change while the account
 * still has a temporary password. Login, password change and logout each go through RunAsync.
 * RunAsync refuses re-entry, disables the window and turns known failures into a status message.
 * After each action succeeds, Refresh rebuilds the visible panels from AccountService.User. The
 * _busy flag is shared with the Closing handler so the window stays open while a request runs, and
 * the password boxes are emptied once the window has closed.
 */
using System.ComponentModel;
using System.Windows;
using Talmerel.Services;

namespace Talmerel.Views;

public partial class AccountWindow : ThemedWindow
{
    private readonly AccountService _account;
    /// <summary>
    /// True only while RunAsync is awaiting an action, so a double click starts no second request
    /// and closing is refused.
    /// </summary>
    private bool _busy;

    public AccountWindow(AccountService account, string? initialStatus = null)
    {
        _account = account;
        InitializeComponent();
        Refresh();
        // Refresh never writes Status, so the caller's initial message is kept; null becomes an
        // empty string.
        Status.Text = initialStatus ?? "";
        // Focus goes to the username box only when signed out, because otherwise its panel is
        // collapsed.
        Loaded += (_, _) => { if (_account.User is null) Username.Focus(); };
        Closed += (_, _) => ClearPasswords();
    }

    /// <summary>
    /// Derives all panel state from _account.User. Null shows the login panel. A user who must
    /// change the password sees the account panel and the password form, with the Change button
    /// hidden. Any other user sees the account panel with the Change button. IsDefault moves Enter
    /// to the button of whichever form is showing.
    /// </summary>
    private void Refresh()
    {
        var user = _account.User;
        LoginPanel.Visibility = user is null ? Visibility.Visible : Visibility.Collapsed;
        AccountPanel.Visibility = LogoutButton.Visibility = user is null ? Visibility.Collapsed : Visibility.Visible;
        PasswordPanel.Visibility = user?.MustChangePassword == true ? Visibility.Visible : Visibility.Collapsed;
        ChangeButton.Visibility = user?.MustChangePassword == true ? Visibility.Collapsed : Visibility.Visible;
        Description.Text = user is null
            ? "Accede con la cuenta que te ha facilitado Bramble Studio."
            : user.MustChangePassword
                ? "Antes de continuar, sustituye tu contraseña temporal por una propia."
                : "Has iniciado sesión en Talmerel.";
        // A blank display name shows the username alone; otherwise it shows the display name, a
        // middle dot, then the username.
        Identity.Text = user is null ? "" : string.IsNullOrWhiteSpace(user.DisplayName) ? user.Username : user.DisplayName + " · " + user.Username;
        // Any role other than exactly "admin", including a null user, gets the member label.
        Role.Text = user?.Role == "admin" ? "Administrador" : "Miembro del equipo";
        LoginButton.IsDefault = user is null;
        SavePasswordButton.IsDefault = user?.MustChangePassword == true;
    }

    /// <summary>
    /// Returns at once without running the action if one is already in flight. Only account, HTTP
    /// and cancellation errors become status text. Any other exception leaves through the async
    /// void caller after finally has restored the window.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        IsEnabled = false;
        Busy.Visibility = Visibility.Visible;
        try
        {
            await action();
        }
        catch (AccountException ex)
        {
            Status.Text = ex.Message;
        }
        catch (HttpRequestException)
        {
            Status.Text = "No se ha podido conectar con el servidor.";
        }
        catch (OperationCanceledException)
        {
            Status.Text = "La comprobación ha tardado demasiado.";
        }
        finally
        {
            Busy.Visibility = Visibility.Collapsed;
            IsEnabled = true;
            _busy = false;
        }
    }

    private async void Login_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A whitespace-only username is rejected, but the password is only checked for being
        // empty, so spaces are accepted.
        if (string.IsNullOrWhiteSpace(Username.Text) || Password.Password.Length == 0)
        {
            Status.Text = "Introduce tu usuario y contraseña.";
            return;
        }
        await RunAsync(async () =>
        {
            await _account.LoginAsync(Username.Text, Password.Password, Remember.IsChecked == true);
            Refresh();
            // A storage warning replaces the normal message. User! relies on LoginAsync having set
            // a user whenever it returns without throwing.
            Status.Text = _account.StorageWarning ?? (_account.User!.MustChangePassword
                ? "Introduce tu contraseña temporal y elige la nueva."
                : "Sesión iniciada.");
        });
    }

    /// <summary>
    /// Only reveals the form locally. A later Refresh hides it again unless the user must change
    /// the password.
    /// </summary>
    private void Change_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        PasswordPanel.Visibility = Visibility.Visible;
        ChangeButton.Visibility = Visibility.Collapsed;
        SavePasswordButton.IsDefault = true;
        Status.Text = "El cambio cerrará las demás sesiones de tu cuenta.";
        CurrentPassword.Focus();
    }

    private async void SavePassword_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only equality is checked here; every other password rule is left to ChangePasswordAsync.
        if (NewPassword.Password != ConfirmPassword.Password)
        {
            Status.Text = "Las nuevas contraseñas no coinciden.";
            return;
        }
        await RunAsync(async () =>
        {
            await _account.ChangePasswordAsync(CurrentPassword.Password, NewPassword.Password);
            Refresh();
            Status.Text = "Contraseña cambiada. " +
                (_account.StorageWarning ?? "Las demás sesiones se han cerrado.");
        });
    }

    private async void Logout_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            // The flag says whether the server revoked the session. When it is false, the message
            // still reports the session as removed from this PC.
            var revoked = await _account.LogoutAsync();
            Refresh();
            Status.Text = revoked
                ? "Sesión cerrada."
                : "La sesión se ha eliminado de este PC. No se ha podido revocarla en el servidor; caducará automáticamente.";
        });
    }

    private void ClearPasswords()
    {
        Password.Clear();
        CurrentPassword.Clear();
        NewPassword.Clear();
        ConfirmPassword.Clear();
    }

    /// <summary>
    /// Keeps the window open until the pending action finishes and RunAsync resets _busy.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e) { if (_busy) e.Cancel = true; }
}
