// Stand-in for Google's servers, for trying and testing Fenmelia Report Assistant without Google:
// sign-in (the authorization URL redirects straight back with a code; the token endpoint issues tokens and an id token
// with an e-mail), Drive multipart upload into a folder on disk, Sheets values get/update/clear kept in memory, and a
// Sheet's CSV export. Only what Fenmelia.Core calls. Each request it serves is printed.
//   dotnet run --project stubs/GoogleStandIn --urls http://127.0.0.1:PORT [--drive DIR] [--email ADDRESS] [--refuse-sign-in true]
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

GoogleStandIn.Build(args).Run();

public static class GoogleStandIn
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        string drive = Path.GetFullPath(app.Configuration["drive"] ?? "drive-standin");
        string email = app.Configuration["email"] ?? "tenaga.ahli@example.id";
        bool refuse = app.Configuration.GetValue<bool>("refuse-sign-in");
        var sheets = new Dictionary<string, List<(string Name, List<List<string>> Rows)>>();

        app.Use(async (context, next) =>
        {
            Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString}");
            await next();
        });

        // Sign-in: no consent screen; the browser goes straight back to the app with a code (or a refusal).
        app.MapGet("/o/oauth2/auth", (string redirect_uri, string? state) =>
            Results.Redirect(QueryHelpers.AddQueryString(redirect_uri,
                refuse ? new Dictionary<string, string?> { ["error"] = "access_denied", ["state"] = state }
                       : new Dictionary<string, string?> { ["code"] = Guid.NewGuid().ToString("N"), ["state"] = state })));

        // Issues tokens for any form it receives and never checks the code, client or secret.
        // Google rejects an unknown or reused code with invalid_grant.
        app.MapPost("/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string Part(object o) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(o)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The id token is unsigned (alg none, empty signature), unlike Google's id tokens,
            // which are signed.
            var idToken = $"{Part(new { alg = "none" })}.{Part(new { iss = "google-stand-in", aud = form["client_id"].ToString(), email, email_verified = true, sub = email, exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() })}.";
            return Results.Json(new
            {
                access_token = Guid.NewGuid().ToString("N"), token_type = "Bearer", expires_in = 3600, id_token = idToken,
                refresh_token = form["grant_type"] == "refresh_token" ? form["refresh_token"].ToString() : Guid.NewGuid().ToString("N"),
                scope = "openid email https://www.googleapis.com/auth/drive.file",
            });
        });

        // Drive: multipart upload (metadata JSON, then the file) into DIR/<folder id>/<name>.
        app.MapPost("/upload/drive/v3/files", async (HttpRequest request) =>
        {
            string boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).ToString();
            var reader = new MultipartReader(boundary, request.Body);
            var meta = JsonNode.Parse(await new StreamReader((await reader.ReadNextSectionAsync())!.Body).ReadToEndAsync())!;
            var content = await reader.ReadNextSectionAsync();
            string folder = Path.Combine(drive, (string?)meta["parents"]?[0] ?? "root");
            Directory.CreateDirectory(folder);
            // A second upload with the same name into the same folder overwrites the first file.
            // Google Drive keeps both as separate files, and the id returned here is not stored
            // anywhere.
            await using (var file = File.Create(Path.Combine(folder, Path.GetFileName((string)meta["name"]!))))
                await content!.Body.CopyToAsync(file);
            return Results.Json(new { id = Guid.NewGuid().ToString("N") });
        });

        // Sheets values: a range is "Tab!A1:H", or A1 notation on the first tab.
        (string Name, List<List<string>> Rows) Tab(string id, string range, bool create)
        {
            var tabs = sheets.TryGetValue(id, out var t) ? t : sheets[id] = [];
            string? name = range.Contains('!') ? range[..range.IndexOf('!')].Trim('\'')
                : Regex.IsMatch(range, @"^[A-Za-z]+\d*(:[A-Za-z]+\d*)?$") ? null : range;
            var tab = tabs.FirstOrDefault(x => name == null || x.Name == name);
            if (tab.Rows == null && create) tabs.Add(tab = (name ?? "Sheet1", []));
            return tab;
        }

        app.MapGet("/v4/spreadsheets/{id}/values/{**range}", (string id, string range) =>
        {
            lock (sheets)
            {
                var tab = Tab(id, range, false);
                return tab.Rows == null ? Results.Json(new { error = new { message = $"Unable to parse range: {range}" } }, statusCode: 400)
                    : Results.Json(new { range, majorDimension = "ROWS", values = tab.Rows });
            }
        });

        // The valueInputOption parameter is ignored and values are stored as their text. Google
        // requires that parameter on an update.
        app.MapPut("/v4/spreadsheets/{id}/values/{**range}", async (string id, string range, HttpRequest request) =>
        {
            var values = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())!["values"]!.AsArray();
            var start = Regex.Match(range[(range.IndexOf('!') + 1)..], @"^([A-Za-z]*)(\d*)");
            int column = start.Groups[1].Value.ToUpperInvariant().Aggregate(0, (n, c) => n * 26 + c - 'A' + 1) - 1;
            int row = start.Groups[2].Value.Length > 0 ? int.Parse(start.Groups[2].Value) - 1 : 0;
            lock (sheets)
            {
                var rows = Tab(id, range, true).Rows;
                for (int r = 0; r < values.Count; r++)
                {
                    while (rows.Count <= row + r) rows.Add([]);
                    var cells = rows[row + r];
                    var given = values[r]!.AsArray();
                    for (int c = 0; c < given.Count; c++)
                    {
                        while (cells.Count <= Math.Max(column, 0) + c) cells.Add("");
                        cells[Math.Max(column, 0) + c] = given[c]?.ToString() ?? "";
                    }
                }
                return Results.Json(new { spreadsheetId = id, updatedRange = range, updatedRows = values.Count });
            }
        });

        app.MapPost("/v4/spreadsheets/{id}/values/{**range}", (string id, string range) =>
        {
            if (!range.EndsWith(":clear")) return Results.NotFound();
            // Empties the whole tab whatever the range says. Google clears only the cells in the
            // given range.
            lock (sheets) Tab(id, range[..^6], true).Rows.Clear();
            return Results.Json(new { spreadsheetId = id, clearedRange = range[..^6] });
        });

        // A Sheet's CSV export (gviz), every field quoted.
        app.MapGet("/spreadsheets/d/{id}/gviz/tq", (string id, string sheet) =>
        {
            lock (sheets)
            {
                var tab = sheets.TryGetValue(id, out var tabs) ? tabs.FirstOrDefault(t => t.Name == sheet) : default;
                if (tab.Rows == null) return Results.NotFound();
                var csv = new StringBuilder();
                foreach (var row in tab.Rows) csv.Append(string.Join(",", row.Select(c => "\"" + c.Replace("\"", "\"\"") + "\""))).Append('\n');
                return Results.Text(csv.ToString(), "text/csv");
            }
        });
        return app;
    }
}
