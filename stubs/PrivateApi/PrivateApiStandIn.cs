// Stand-in for Talmerel's private API (https://belvezo.example/talmerel/api/v1/), which can't be
// had here. It is an HttpMessageHandler that AccountService and DownloadService take in place of
// the network, and it answers the calls of the contract in ../shared/PROJECT.md from users,
// tokens, a catalogue and release packages held in memory and set up by its caller. Never built
// into the app.
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talmerel.Stubs;

public sealed class PrivateApiStandIn : HttpMessageHandler
{
    private const string BasePath = "/talmerel/api/v1/";

    private sealed class User(string password, string displayName, string role, bool mustChangePassword)
    {
        public string Password = password;
        public readonly string DisplayName = displayName;
        public readonly string Role = role;
        public bool MustChangePassword = mustChangePassword;
    }

    private sealed record Token(string Username, string DeviceId, DateTimeOffset ExpiresAt)
    {
        public bool Ended { get; set; }
    }

    private readonly Dictionary<string, User> _users = new();
    private readonly Dictionary<string, Token> _tokens = new();
    private readonly Dictionary<string, byte[]> _packages = new();

    /// <summary>The body of GET catalog: {"launcher": {…}, "games": […]}.</summary>
    public JsonObject Catalog { get; } = new() { ["launcher"] = new JsonObject(), ["games"] = new JsonArray() };
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(12);
    /// <summary>While false every call answers 503, as a server that is down.</summary>
    public bool Available { get; set; } = true;
    public int Requests { get; private set; }

    public void AddUser(string username, string password, bool mustChangePassword = false, string displayName = "", string role = "member") =>
        _users[username] = new User(password, displayName, role, mustChangePassword);

    /// <summary>Serves the package at releases/{id}/download and returns that address.</summary>
    public string AddPackage(long id, byte[] package)
    {
        _packages[id.ToString()] = package;
        return $"https://belvezo.example{BasePath}releases/{id}/download";
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests++;
        if (!Available) return Answer(HttpStatusCode.ServiceUnavailable, new JsonObject());
        var path = request.RequestUri!.AbsolutePath;
        if (request.RequestUri.Host != "belvezo.example" || !path.StartsWith(BasePath)) return Answer(HttpStatusCode.NotFound, new JsonObject());
        var route = $"{request.Method} {path[BasePath.Length..]}";
        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(cancellationToken));
        if (route == "POST auth/login")
        {
            var username = (string?)body?["username"] ?? "";
            if (!_users.TryGetValue(username, out var user) || !SamePassword(user, (string?)body?["password"]))
                return Answer(HttpStatusCode.Unauthorized, new JsonObject());
            return Answer(HttpStatusCode.OK, Issue(username, Guid.NewGuid().ToString("N")));
        }
        var bearer = request.Headers.Authorization is { Scheme: "Bearer" } header ? header.Parameter ?? "" : "";
        if (!_tokens.TryGetValue(bearer, out var token) || token.Ended || token.ExpiresAt <= DateTimeOffset.UtcNow)
            return Answer(HttpStatusCode.Unauthorized, new JsonObject());
        var account = _users[token.Username];
        switch (route)
        {
            case "GET auth/me":
                return Answer(HttpStatusCode.OK, new JsonObject
                {
                    ["user"] = token.Username,
                    ["display_name"] = account.DisplayName,
                    ["role"] = account.Role,
                    ["must_change_password"] = account.MustChangePassword,
                    ["device_id"] = token.DeviceId
                });
            case "POST auth/password":
                if (!SamePassword(account, (string?)body?["current"])) return Answer(HttpStatusCode.Forbidden, new JsonObject());
                account.Password = (string?)body?["replacement"] ?? "";
                account.MustChangePassword = false;
                // Every token of the user ends, the one that made the change included.
                foreach (var other in _tokens.Values.Where(t => t.Username == token.Username)) other.Ended = true;
                return Answer(HttpStatusCode.OK, Issue(token.Username, token.DeviceId));
            case "POST auth/logout":
                token.Ended = true;
                return Answer(HttpStatusCode.OK, new JsonObject());
            case "GET catalog":
                return account.MustChangePassword
                    ? Answer(HttpStatusCode.Forbidden, new JsonObject())
                    : Answer(HttpStatusCode.OK, Catalog.DeepClone());
        }
        var parts = route.Split('/');
        if (route.StartsWith("GET releases/") && parts.Length == 3 && parts[2] == "download")
        {
            if (!_packages.TryGetValue(parts[1], out var package)) return Answer(HttpStatusCode.NotFound, new JsonObject());
            var content = new ByteArrayContent(package);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = content, RequestMessage = request };
        }
        return Answer(HttpStatusCode.NotFound, new JsonObject());
    }

    private static bool SamePassword(User user, string? given) =>
        given is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(user.Password), Encoding.UTF8.GetBytes(given));

    private JsonObject Issue(string username, string deviceId)
    {
        var value = RandomNumberGenerator.GetHexString(64, lowercase: true);
        var token = new Token(username, deviceId, DateTimeOffset.UtcNow + TokenLifetime);
        _tokens[value] = token;
        return new JsonObject
        {
            ["token"] = value,
            ["user"] = username,
            ["device_id"] = deviceId,
            ["expires_at"] = token.ExpiresAt.ToString("O")
        };
    }

    private static HttpResponseMessage Answer(HttpStatusCode status, JsonNode body) =>
        new(status) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
}
