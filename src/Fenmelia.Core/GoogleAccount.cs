/*
 * Loads the desktop OAuth client settings, signs a user in through the browser with tokens kept in
 * the data folder, and makes authenticated Drive and Sheets REST calls. The constructor restores
 * any saved token without a prompt, so IsSignedIn and Email carry over between runs; SignInAsync
 * and SignOutAsync replace or drop that credential. Every REST call goes through SendAsync, which
 * attaches a current bearer token and turns error responses into HttpRequestException carrying
 * Google's message. PickAsync serves a one-off loopback page hosting Google Picker, whose script
 * redirects back with the chosen ids as query parameters. Host lets one environment variable
 * replace every Google base URL.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Util.Store;

namespace Fenmelia.Core;

/// <summary>google-client.json: Google's "installed" client JSON plus the Picker's API key.</summary>
public sealed record GoogleConfig(string ClientId, string ClientSecret, string AuthUri, string TokenUri, string? PickerApiKey)
{
    /// <summary>
    /// Throws InvalidDataException when "installed" or a required key is missing; picker_api_key is
    /// optional and is read from the root, not from "installed".
    /// </summary>
    public static GoogleConfig Load(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path))!;
        var c = root["installed"] ?? throw new InvalidDataException("bagian “installed” tidak ada");
        string Need(string key) => (string?)c[key] ?? throw new InvalidDataException($"“{key}” tidak ada");
        return new(Need("client_id"), Need("client_secret"), Need("auth_uri"), Need("token_uri"), (string?)root["picker_api_key"]);
    }
}

/// <summary>The Google account: sign-in (installed-app flow), tokens in the data folder, Drive and Sheets calls.</summary>
public sealed class GoogleAccount
{
    private const string User = "user";
    private static readonly string[] Scopes = ["openid", "email", "https://www.googleapis.com/auth/drive.file"];
    /// <summary>
    /// One client for all requests from this assembly; it is internal so that other classes here
    /// can share it.
    /// </summary>
    internal static readonly HttpClient Http = new();
    private readonly GoogleAuthorizationCodeFlow? flow;
    private UserCredential? credential;

    public GoogleConfig? Config { get; }
    public bool IsConfigured => Config != null;
    public bool IsSignedIn => credential != null;
    public bool Busy { get; internal set; }
    public string? Email { get; private set; }

    /// <summary>
    /// With no google-client.json, Config and flow stay null and IsConfigured is false. An
    /// unreadable file only adds a message to store.Errors, so startup continues without a Google
    /// account.
    /// </summary>
    public GoogleAccount(DataStore store)
    {
        string path = store.PathOf("google-client.json");
        if (!File.Exists(path)) return;
        try { Config = GoogleConfig.Load(path); }
        catch (Exception e) when (e is IOException or JsonException or InvalidDataException)
        {
            store.Errors.Add($"google-client.json tidak bisa dibaca ({e.Message}). Akun Google tidak tersedia.");
            return;
        }
        flow = new GoogleAuthorizationCodeFlow(new Endpoints(Config)
        {
            ClientSecrets = new ClientSecrets { ClientId = Config.ClientId, ClientSecret = Config.ClientSecret },
            Scopes = Scopes,
            DataStore = new FileDataStore(store.PathOf("google-tokens"), true),
        });
        // The constructor cannot await. The load therefore runs on the thread pool and is blocked
        // on there, so its continuations do not need the caller's synchronization context.
        var token = Task.Run(() => flow.LoadTokenAsync(User, CancellationToken.None)).GetAwaiter().GetResult();
        if (token != null)
        {
            credential = new UserCredential(flow, User, token);
            // A restored session shows its email right away; it is null when the stored token has
            // no id token.
            Email = EmailFrom(token.IdToken);
        }
    }

    /// <summary>Google's flow (offline access) with the config's endpoints.</summary>
    private sealed class Endpoints(GoogleConfig c) : GoogleAuthorizationCodeFlow.Initializer(c.AuthUri, c.TokenUri, c.TokenUri);

    /// <summary>Google's hosts, or FENMELIA_GOOGLE_URL in their place (trying and testing).</summary>
    public static string Host(string google) =>
        Environment.GetEnvironmentVariable("FENMELIA_GOOGLE_URL") is { Length: > 0 } url ? url.TrimEnd('/') : google;

    /// <summary>Browser sign-in with a loopback redirect; the tokens stay in the data folder.</summary>
    public async Task SignInAsync(CancellationToken cancel)
    {
        var app = new AuthorizationCodeInstalledApp(flow!,
            new LocalServerCodeReceiver("<p>Login selesai. Kembali ke Fenmelia Report Assistant.</p>",
                LocalServerCodeReceiver.CallbackUriChooserStrategy.ForceLoopbackIp));
        credential = await app.AuthorizeAsync(User, cancel);
        Email = EmailFrom(credential.Token.IdToken);
    }

    public async Task SignOutAsync()
    {
        // Removes the stored tokens; when the account is not configured, only the in-memory state
        // is cleared.
        if (flow != null) await flow.DeleteTokenAsync(User, CancellationToken.None);
        credential = null;
        Email = null;
    }

    /// <summary>The "email" claim of an id token (its payload; the signature is Google's business).</summary>
    public static string? EmailFrom(string? idToken)
    {
        // An id token is header.payload.signature; fewer than two parts yields null.
        var parts = idToken?.Split('.');
        if (parts is not { Length: >= 2 }) return null;
        // The payload is base64url without padding: the URL-safe characters are mapped back and
        // '=' is added up to a multiple of four. For example, length 10 gets 2 pad characters, and
        // length 12 gets none.
        string b64 = parts[1].Replace('-', '+').Replace('_', '/');
        var payload = JsonNode.Parse(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=')));
        return (string?)payload?["email"];
    }

    /// <summary>
    /// Requires a signed-in user; the library refreshes the access token first when it has expired.
    /// </summary>
    public async Task<string> AccessTokenAsync() => await credential!.GetAccessTokenForRequestAsync();

    private async Task<JsonNode?> SendAsync(HttpMethod method, string url, HttpContent? content = null)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AccessTokenAsync());
        using var response = await Http.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string? detail = body;
            // Falls back to the raw body; a JSON body without error.message leaves detail null, so
            // the message ends after the status code.
            try { if (JsonNode.Parse(body) is { } j) detail = (string?)j["error"]?["message"]; }
            catch (JsonException) { } // not JSON (a gateway's error page, say): the body as it is
            throw new HttpRequestException($"Google menjawab {(int)response.StatusCode}: {detail}", null, response.StatusCode);
        }
        // An empty body gives null, so callers must allow for it.
        return body.Length == 0 ? null : JsonNode.Parse(body);
    }

    /// <summary>Uploads a file into a Drive folder (multipart); returns the new file's id.</summary>
    public async Task<string> UploadAsync(string path, string name, string folderId)
    {
        // Drive's multipart upload reads the first part as the metadata JSON and the second as the
        // file bytes, so the order of the Add calls matters.
        var content = new MultipartContent("related");
        content.Add(new StringContent(new JsonObject { ["name"] = name, ["parents"] = new JsonArray(folderId) }.ToJsonString(),
            Encoding.UTF8, "application/json"));
        var file = new ByteArrayContent(await File.ReadAllBytesAsync(path));
        // Only .png is labelled image/png; every other extension is sent as image/jpeg.
        file.Headers.ContentType = new MediaTypeHeaderValue(Path.GetExtension(path).ToLowerInvariant() == ".png" ? "image/png" : "image/jpeg");
        content.Add(file);
        // fields=id trims the response to the new file's id, which is all this method returns.
        var answer = await SendAsync(HttpMethod.Post, Host("https://www.googleapis.com") + "/upload/drive/v3/files?uploadType=multipart&fields=id", content);
        return (string)answer!["id"]!;
    }

    /// <summary>
    /// The range is escaped for the URL path; "A:H" becomes "A%3AH".
    /// </summary>
    private static string Values(string sheetId, string range) =>
        $"{Host("https://sheets.googleapis.com")}/v4/spreadsheets/{sheetId}/values/{Uri.EscapeDataString(range)}";

    /// <summary>The rows of a range.</summary>
    public async Task<List<string[]>> ReadAsync(string sheetId, string range)
    {
        var answer = await SendAsync(HttpMethod.Get, Values(sheetId, range));
        // A response without "values" (an empty range) gives an empty list, and null cells become
        // "".
        return answer?["values"]?.AsArray().Select(r => r!.AsArray().Select(c => c?.ToString() ?? "").ToArray()).ToList() ?? [];
    }

    /// <summary>Clears the first sheet's columns A–H and writes the rows from A1.</summary>
    public async Task WriteAsync(string sheetId, List<string[]> rows)
    {
        // A range with no sheet name refers to the first sheet. Clearing A:H first keeps earlier
        // rows beyond the new row count from lingering under the new data.
        await SendAsync(HttpMethod.Post, Values(sheetId, "A:H") + ":clear", new StringContent("{}", Encoding.UTF8, "application/json"));
        var body = new JsonObject { ["range"] = "A1", ["majorDimension"] = "ROWS", ["values"] = JsonSerializer.SerializeToNode(rows) };
        // USER_ENTERED parses each value as if typed, so formulas, numbers and dates are stored as
        // such rather than as text.
        await SendAsync(HttpMethod.Put, Values(sheetId, "A1") + "?valueInputOption=USER_ENTERED",
            new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
    }

    /// <summary>
    /// Serves the Google Picker page on a loopback port, opens it, and waits for the page to send the picked
    /// ids back to "/picked". <paramref name="sheetId"/> set: only that Sheet is offered (granting access to it).
    /// </summary>
    public async Task<Dictionary<string, string>?> PickAsync(Action<string> open, string? sheetId, CancellationToken cancel)
    {
        // Binding to port 0 lets the OS pick a free port, which is then released and reused for
        // HttpListener.
        var tcp = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Cancelling stops the listener, which makes the pending GetContextAsync throw; the filter
        // below turns that into OperationCanceledException.
        using var stop = cancel.Register(listener.Stop);
        // The token is fetched before the page opens, because the page embeds it for the Picker.
        string token = await AccessTokenAsync();
        open($"http://127.0.0.1:{port}/");
        // Any request other than /picked, such as a reload, is answered with the Picker page
        // again; only /picked ends the loop.
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (cancel.IsCancellationRequested) { throw new OperationCanceledException(cancel); }
            var query = context.Request.QueryString;
            bool picked = context.Request.Url?.AbsolutePath == "/picked";
            byte[] page = Encoding.UTF8.GetBytes(picked ? "<p>Selesai. Kembali ke Fenmelia Report Assistant.</p>" : PickerPage(token, sheetId));
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page, cancel);
            context.Response.Close();
            if (picked)
                return query["cancel"] != null ? null : query.AllKeys.OfType<string>().ToDictionary(k => k, k => query[k] ?? "");
        }
    }

    /// <summary>
    /// Values are embedded as JSON string literals so their quotes are escaped in the script. appId
    /// is the client id's text before its first hyphen. Without sheetId, a folder picker comes
    /// first and then the sheet picker; with it, only that one Sheet is offered. A cancel at either
    /// step redirects to /picked?cancel=1.
    /// </summary>
    private string PickerPage(string token, string? sheetId) => $$"""
        <!doctype html><meta charset="utf-8"><title>Fenmelia · Google Picker</title>
        <script src="https://apis.google.com/js/api.js"></script>
        <script>
        const token = {{JsonSerializer.Serialize(token)}}, key = {{JsonSerializer.Serialize(Config!.PickerApiKey)}};
        const appId = {{JsonSerializer.Serialize(Config.ClientId.Split('-')[0])}}, onlySheet = {{JsonSerializer.Serialize(sheetId)}};
        const result = new URLSearchParams();
        function pick(view, title, next) {
          new google.picker.PickerBuilder().addView(view).setOAuthToken(token).setDeveloperKey(key).setAppId(appId).setTitle(title)
            .setCallback(d => {
              if (d.action === google.picker.Action.CANCEL) location.href = '/picked?cancel=1';
              if (d.action === google.picker.Action.PICKED) next(d.docs[0]);
            }).build().setVisible(true);
        }
        function sheet(then) {
          const view = new google.picker.DocsView(google.picker.ViewId.SPREADSHEETS);
          if (onlySheet) view.setFileIds(onlySheet);
          pick(view, 'Pilih Google Sheet', doc => { result.set('sheetId', doc.id); result.set('sheetName', doc.name); then(); });
        }
        gapi.load('picker', () => {
          const done = () => location.href = '/picked?' + result;
          if (onlySheet) return sheet(done);
          const folders = new google.picker.DocsView(google.picker.ViewId.FOLDERS).setSelectFolderEnabled(true)
            .setMimeTypes('application/vnd.google-apps.folder');
          pick(folders, 'Pilih folder dengan nama Anda', doc => { result.set('folderId', doc.id); result.set('folderName', doc.name); sheet(done); });
        });
        </script>
        """;
}
