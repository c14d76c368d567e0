// A plain stand-in for the program's sign-in and licence server, which can't be had here. It is
// not that server: it issues no token and refuses every account call, so no session ever starts
// against it. Its GETs serve the files of a folder you give it, so the public lists (supporters,
// community sets, avatars, downloads) come from there.
//
//   dotnet run --project stubs/AuthServer -- --urls http://127.0.0.1:5080 FOLDER
using Microsoft.AspNetCore.StaticFiles;

// The folder is the last argument, after the --name value pairs.
string folder = Path.GetFullPath(args.Length % 2 == 1 ? args[^1] : ".");
var app = WebApplication.CreateBuilder(args.Length % 2 == 1 ? args[..^1] : args).Build();
var contentTypes = new FileExtensionContentTypeProvider();

app.MapPost("v1/{**path}", (string path) => path switch
{
    "account/login" => Refuse("wrong_credentials", "The server refused this sign-in."),
    "account/register" or "account/redeem" or "reflex/redeem" => Refuse("invalid_key", "The server accepts no key."),
    _ => Refuse("session_expired", "The server holds no session. Please log in again."),
});

app.MapGet("{**path}", (string? path) =>
{
    string file = Path.GetFullPath(Path.Combine(folder, path ?? ""));
    if (!file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
        return Results.NotFound();
    // Files without an extension are the server's JSON answers.
    string type = !Path.HasExtension(file) ? "application/json"
        : contentTypes.TryGetContentType(file, out var known) ? known : "application/octet-stream";
    return Results.File(file, type);
});

app.Run();

static IResult Refuse(string code, string message) =>
    Results.Json(new { ok = false, code, message }, statusCode: StatusCodes.Status401Unauthorized);
