/*
 * Drives AccountService against a test server from Setup, covering sign-in, temporary passwords,
 * password changes that end other sessions, sign-out, remembered sessions and catalogue loading.
 * Bearer authorization of download requests is checked per URL, and DownloadService is checked for
 * progress reports and failure handling. Each test owns its Setup, and several AccountService
 * instances share a root folder to act as separate devices or later starts.
 */
using System.Text.Json.Nodes;
using Talmerel.Models;
using Talmerel.Services;
using Xunit;

namespace Talmerel.Tests;

public class AccountTests
{
    /// <summary>
    /// Long enough and different from Setup.Password, so it passes the checks that the short and
    /// repeated passwords fail.
    /// </summary>
    private const string NewPassword = "una-contraseña-nueva-y-larga";

    [Fact]
    public async Task SignInLoadsTheUserAndAWrongPasswordIsRefused()
    {
        using var setup = new Setup();
        // The failed attempt leaves no session, shown by the HasSession check that follows.
        await Assert.ThrowsAsync<AccountException>(() => setup.Account.LoginAsync("ana", "otra", false));
        Assert.False(setup.Account.HasSession);

        // Surrounding spaces are trimmed: " ana " signs in and CachedUsername is "ana".
        await setup.Account.LoginAsync(" ana ", Setup.Password, false);

        Assert.True(setup.Account.HasSession);
        Assert.Equal("ana", setup.Account.CachedUsername);
        Assert.Equal("Ana", setup.Account.User!.DisplayName);
        Assert.False(setup.Account.User.MustChangePassword);
    }

    [Fact]
    public async Task ATemporaryPasswordHoldsEverythingUntilItIsChanged()
    {
        using var setup = new Setup();
        setup.Server.AddUser("ben", Setup.Password, mustChangePassword: true);
        await setup.Account.LoginAsync("ben", Setup.Password, false);
        var url = setup.Server.AddPackage(7, [1, 2, 3]);

        Assert.True(setup.Account.User!.MustChangePassword);
        // A temporary password blocks downloads through the same AuthorizationFailure flag that
        // LoadAsync turns into Offline.
        Assert.True(Assert.Throws<AccountException>(() => setup.Account.AuthorizeDownload(new(HttpMethod.Get, url))).AuthorizationFailure);
        Assert.Equal(ConnectionState.Offline, (await setup.Account.LoadAsync()).State);

        // The rules are checked before any request reaches the server.
        var requests = setup.Server.Requests;
        await Assert.ThrowsAsync<AccountException>(() => setup.Account.ChangePasswordAsync(Setup.Password, "corta"));
        await Assert.ThrowsAsync<AccountException>(() => setup.Account.ChangePasswordAsync(Setup.Password, Setup.Password));
        Assert.Equal(requests, setup.Server.Requests);
        // A wrong current password is refused, and the temporary flag stays set.
        await Assert.ThrowsAsync<AccountException>(() => setup.Account.ChangePasswordAsync("no-es-la-actual", NewPassword));
        Assert.True(setup.Account.User!.MustChangePassword);

        await setup.Account.ChangePasswordAsync(Setup.Password, NewPassword);

        // After the change the same account is authorized for downloads and the catalogue loads
        // Online.
        Assert.False(setup.Account.User!.MustChangePassword);
        HttpRequestMessage request = new(HttpMethod.Get, url);
        setup.Account.AuthorizeDownload(request);
        Assert.Equal("Bearer", request.Headers.Authorization!.Scheme);
        Assert.Equal(ConnectionState.Online, (await setup.Account.LoadAsync()).State);
    }

    [Fact]
    public async Task ChangingThePasswordEndsTheOtherSessionsWhoseDownloadsThenDropThem()
    {
        using var setup = await Setup.SignedIn();
        // A second service on the same root and server acts as another device signed in as the
        // same user.
        using var other = new AccountService(setup.Root, setup.Server);
        await other.LoginAsync("ana", Setup.Password, false);
        var url = setup.Server.AddPackage(8, [4, 5]);

        await setup.Account.ChangePasswordAsync(Setup.Password, NewPassword);

        // The other device's token was ended by the change, so its download fails as an
        // authorization failure and its session is dropped.
        var ended = await Assert.ThrowsAsync<AccountException>(() =>
            new DownloadService(other, setup.Server).DownloadFileAsync(url, Path.Combine(setup.Root, "other.zip")));
        Assert.True(ended.AuthorizationFailure);
        Assert.False(other.HasSession);
        // The replacement token still downloads.
        await setup.Downloads.DownloadFileAsync(url, Path.Combine(setup.Root, "own.zip"));
        Assert.Equal([4, 5], File.ReadAllBytes(Path.Combine(setup.Root, "own.zip")));
    }

    [Fact]
    public async Task SignOutEndsTheTokenAndSignsOutEvenWhenTheServerIsDown()
    {
        using var setup = await Setup.SignedIn();
        HttpRequestMessage request = new(HttpMethod.Get, setup.Server.AddPackage(9, [1]));
        setup.Account.AuthorizeDownload(request);

        // A true result means the server ended the token; the request authorized earlier then gets
        // 401 Unauthorized.
        Assert.True(await setup.Account.LogoutAsync());

        Assert.False(setup.Account.HasSession);
        Assert.Null(setup.Account.User);
        using var client = new HttpClient(setup.Server, false);
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await client.SendAsync(request)).StatusCode);

        await setup.Account.LoginAsync("ana", Setup.Password, false);
        setup.Server.Available = false;
        // With the server down, LogoutAsync returns false, but the local session is still cleared.
        Assert.False(await setup.Account.LogoutAsync());
        Assert.False(setup.Account.HasSession);

        setup.Server.Available = true;
        await setup.Account.LoginAsync("ana", Setup.Password, true);
        // A handler that always times out makes RestoreAsync throw AccountException, the type
        // StartAsync catches.
        using var slow = new AccountService(setup.Root, new TimingOut());
        await Assert.ThrowsAsync<AccountException>(slow.RestoreAsync);
        // A time-out is a server failure, not a refused session, so it reports ServerUnavailable.
        Assert.Equal(ConnectionState.ServerUnavailable, (await slow.LoadAsync()).State);
        Assert.False(await slow.LogoutAsync());
        Assert.False(slow.HasSession);
    }

    /// <summary>Fails each request as HttpClient does when its time-out ends.</summary>
    private sealed class TimingOut : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            throw new TaskCanceledException("Tiempo agotado.", new TimeoutException());
    }

    [Fact]
    public async Task ARememberedSessionIsRestoredAtTheNextStartUntilSignOut()
    {
        using var setup = new Setup();
        await setup.Account.LoginAsync("ana", Setup.Password, true);
        // Remember is true, so the session is written to session.dat under the shared root.
        var file = Path.Combine(setup.Root, "session.dat");
        Assert.True(File.Exists(file));

        using var nextStart = new AccountService(setup.Root, setup.Server);
        await nextStart.RestoreAsync();
        Assert.Equal("ana", nextStart.User!.Username);
        // A restored session keeps Remember set.
        Assert.True(nextStart.Remember);
        Assert.True(nextStart.HasSession);

        await nextStart.LogoutAsync();
        // Signing out deletes the file, so the next start restores nothing.
        Assert.False(File.Exists(file));
        using var afterSignOut = new AccountService(setup.Root, setup.Server);
        await afterSignOut.RestoreAsync();
        Assert.Null(afterSignOut.User);
        Assert.False(afterSignOut.HasSession);
    }

    [Fact]
    public async Task NoSessionIsRestoredFromAPlainFileOrKeptForATemporaryPassword()
    {
        using var setup = new Setup();
        var file = Path.Combine(setup.Root, "session.dat");
        // A plain JSON file without a valid stored session is not restored, and RestoreAsync
        // deletes it.
        File.WriteAllBytes(file, "{\"Username\":\"ana\"}"u8.ToArray());

        await setup.Account.RestoreAsync();
        Assert.Null(setup.Account.User);
        Assert.False(setup.Account.HasSession);
        Assert.False(File.Exists(file));

        setup.Server.AddUser("ben", Setup.Password, mustChangePassword: true);
        await setup.Account.LoginAsync("ben", Setup.Password, true);
        Assert.True(setup.Account.HasSession);
        // With a temporary password the session is held in memory but not written, even though
        // Remember was true.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task TheCatalogueLoadsSignedInAndReportsWhyItCannot()
    {
        using var setup = new Setup();
        // A catalogue with a mandatory launcher update and one game whose camelCase keys must map
        // onto the model.
        setup.Server.Catalog["launcher"] = new JsonObject { ["version"] = "2.1.0", ["mandatory"] = true };
        setup.Server.Catalog["games"] = new JsonArray(new JsonObject
        {
            ["id"] = "aurora", ["name"] = "Aurora", ["version"] = "1.0", ["preservePaths"] = new JsonArray("Mods/")
        });

        var signedOut = await setup.Account.LoadAsync();
        Assert.Equal((ConnectionState.Offline, null), (signedOut.State, signedOut.Manifest));
        // Signed out, LoadAsync returns Offline without sending any request.
        Assert.Equal(0, setup.Server.Requests);

        await setup.Account.LoginAsync("ana", Setup.Password, false);
        var online = await setup.Account.LoadAsync();
        Assert.Equal(ConnectionState.Online, online.State);
        Assert.True(online.Manifest!.Launcher.Mandatory);
        // PreservePaths comes through from the preservePaths key.
        Assert.Equal(["Mods/"], online.Manifest.Games.Single(g => g.Id == "aurora").PreservePaths);

        setup.Server.Available = false;
        var failing = await setup.Account.LoadAsync();
        // A server that is down gives ServerUnavailable, no manifest and a non-empty message.
        Assert.Equal((ConnectionState.ServerUnavailable, null), (failing.State, failing.Manifest));
        Assert.False(string.IsNullOrWhiteSpace(failing.Message));
    }

    [Fact]
    public async Task ATokenThatCannotBeStoredIsRefused()
    {
        using var setup = new Setup();
        // The answer holds every field SetSession reads, so the refusal comes from the token
        // check.
        using var account = new AccountService(setup.Root, new Answering(
            "{\"token\":\"" + new string('A', 64) + "\",\"user\":\"ana\",\"device_id\":\"d\",\"expires_at\":\"2099-01-01T00:00:00+00:00\"}"));

        await Assert.ThrowsAsync<AccountException>(() => account.LoginAsync("ana", Setup.Password, false));

        Assert.False(account.HasSession);
    }

    /// <summary>
    /// Returns the same 200 answer for every request, whatever its address.
    /// </summary>
    private sealed class Answering(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(json) });
    }

    [Theory]
    [InlineData("https://belvezo.example/talmerel/api/v1/releases/12/download", true)]
    [InlineData("http://belvezo.example/talmerel/api/v1/releases/12/download", false)]
    [InlineData("https://belvezo.example.net/talmerel/api/v1/releases/12/download", false)]
    [InlineData("https://belvezo.example:8443/talmerel/api/v1/releases/12/download", false)]
    [InlineData("https://ana@belvezo.example/talmerel/api/v1/releases/12/download", false)]
    [InlineData("https://belvezo.example/talmerel/api/v1/releases/12/download?x=1", false)]
    [InlineData("https://belvezo.example/talmerel/api/v1/releases/012/download", false)]
    [InlineData("https://belvezo.example/talmerel/api/v1/catalog", false)]
    public async Task OnlyReleaseDownloadsOfThePrivateApiGetTheBearer(string url, bool authorized)
    {
        using var setup = await Setup.SignedIn();
        // Only an https address on the API host's default port, with no user info or query, and
        // the exact release download path with a plain number passes IsDownloadUri.
        Assert.Equal(authorized, AccountService.IsDownloadUri(new Uri(url)));
        HttpRequestMessage request = new(HttpMethod.Get, url);
        var refused = Record.Exception(() => setup.Account.AuthorizeDownload(request));
        Assert.Equal(authorized, refused is null);
        // Refused addresses throw and keep no header; accepted ones get a Bearer token of 64
        // characters.
        Assert.Equal(authorized, request.Headers.Authorization is { Scheme: "Bearer", Parameter.Length: 64 });
    }

    [Fact]
    public async Task ADownloadReportsItsProgressAndAnyOtherFailureFailsIt()
    {
        using var setup = await Setup.SignedIn();
        // 200000 random bytes are large enough to produce more than one progress report.
        var package = new byte[200_000];
        Random.Shared.NextBytes(package);
        var progress = new Recorder<DownloadProgressInfo>();
        var file = Path.Combine(setup.Root, "package.zip");

        await setup.Downloads.DownloadFileAsync(setup.Server.AddPackage(3, package), file, progress);

        Assert.Equal(package, File.ReadAllBytes(file));
        Assert.True(progress.Reports.Count > 1);
        Assert.All(progress.Reports, r => Assert.Equal(package.Length, r.TotalBytes));
        // BytesDownloaded never decreases, and the last report is the full length at 100 percent.
        Assert.Equal(progress.Reports.Select(r => r.BytesDownloaded).Order(), progress.Reports.Select(r => r.BytesDownloaded));
        Assert.Equal((package.Length, 100.0), (progress.Reports[^1].BytesDownloaded, progress.Reports[^1].Percentage));
        Assert.True(progress.Reports[^1].BytesPerSecond > 0);

        // Release 4 was never added; that failure is an HttpRequestException, not an authorization
        // failure, so the session stays.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            setup.Downloads.DownloadFileAsync("https://belvezo.example/talmerel/api/v1/releases/4/download", file));
        Assert.True(setup.Account.HasSession);
    }
}
