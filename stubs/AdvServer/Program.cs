// Stand-in for the backend server, which can't be had: the REST calls and the real-time endpoint
// that the client's code uses, as ../shared/protocol.md gives them, over in-memory state seeded
// from seed.json. The addresses it listens on are the setting "Urls" (appsettings.json).
using AdvServer;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
var app = builder.Build();

var state = AdvState.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
var rtm = new RtmEndpoint(state);
var uploads = app.Configuration["Uploads"] is { Length: > 0 } folder
    ? folder
    : Path.Combine(Path.GetTempPath(), "adv-uploads");

app.UseWebSockets();

app.MapPost("/api/auth/uoken", (CredentialsRequest request) =>
    state.IssueUoken(request.Login, request.Password) is { } uoken
        ? Results.Ok(new { uoken })
        : Results.Unauthorized());

app.MapPost("/api/auth/woken", (WokenRequest request) =>
    state.IssueWoken(request.Uoken) is ({ } woken, { } user)
        ? Results.Ok(new { woken, userId = user.Id })
        : Results.Unauthorized());

app.MapPost("/api/registration", (RegistrationRequest request) =>
    state.BeginRegistration(request.Login, request.Password) is { } regId
        ? Results.Ok(new { regId })
        : Results.Conflict("The login is blank or taken"));

// Stand-in for mail or SMS: the code is printed on the server's console.
app.MapPost("/api/registration/{regId}/code", (string regId) =>
{
    if (state.NewRegistrationCode(regId) is not { } code)
    {
        return Results.NotFound("Unknown registration");
    }

    app.Logger.LogInformation("Registration code for {RegId}: {Code}", regId, code);
    return Results.NoContent();
});

app.MapPost("/api/registration/{regId}/confirm", (string regId, CodeRequest request) =>
    state.ConfirmRegistration(regId, request.Code) is { } user
        ? Results.Ok(new { userId = user.Id, login = user.Login })
        : Results.BadRequest("Wrong or unknown registration code"));

app.MapPost("/api/logs", async (HttpRequest request) =>
{
    if (state.FindByWoken(BearerToken(request)) is not { } user)
    {
        return Results.Unauthorized();
    }

    var form = await request.ReadFormAsync();
    if (form.Files["file"] is not { } file)
    {
        return Results.BadRequest("No file");
    }

    Directory.CreateDirectory(uploads);
    var path = Path.Combine(uploads, $"{user.Login}-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Path.GetFileName(file.FileName)}");
    await using (var stream = File.Create(path))
    {
        await file.CopyToAsync(stream);
    }

    app.Logger.LogInformation("Saved log upload of {Login} to {Path}", user.Login, path);
    return Results.NoContent();
});

app.Map("/Adv", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }

    await rtm.RunAsync(context, BearerToken(context.Request));
});

app.Run();

static string? BearerToken(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
}

internal sealed record CredentialsRequest(int AppId, int VersionCode, string Login, string Password);

internal sealed record WokenRequest(int AppId, int VersionCode, string Uoken, string DeviceId);

internal sealed record RegistrationRequest(int AppId, int VersionCode, string Login, string Password, bool IsEmail);

internal sealed record CodeRequest(string Code);
