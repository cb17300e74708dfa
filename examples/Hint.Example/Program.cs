// The host's part, in short: starts the parts together and runs each job once against the server
// and NTP host that appsettings.json names, printing each result.
using Hint.Application.Abstractions.Servers;
using Hint.Application.Extensions;
using Hint.Application.Services;
using Hint.Common.Logging.Extensions;
using Hint.Common.Ntp;
using Hint.Common.Ntp.Extensions;
using Hint.Common.Platform.Extensions;
using Hint.Common.Preferences.Extensions;
using Hint.Common.Preferences.Storage;
using Hint.Common.Security.Extensions;
using Hint.Domain.Fuel;
using Hint.Domain.Trainer;
using Hint.Integration.Backend.Extensions;
using Hint.Localization;
using Hint.Localization.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Three arguments are required: a login and a password, used only when no stored session restores,
// and a coupon code. Exit code 2 means bad usage, 1 a failed sign-in, and 0 a full run.
if (args.Length < 3)
{
    Console.WriteLine("Usage: Hint.Example <login> <password> <coupon code>");
    return 2;
}

// The content root is the binary's directory, so appsettings.json beside the executable is read
// whatever the working directory is. A missing Ntp section falls back to default
// NtpTimeSyncOptions.
using var host = Host.CreateDefaultBuilder()
    .UseContentRoot(AppContext.BaseDirectory)
    .UseLogger()
    .ConfigureServices((context, services) => services
        .AddPreferencesServices()
        .AddSecurityServices()
        .AddPlatformServices()
        .AddBackendServices()
        .AddApplicationServices()
        .AddHintLocalization()
        .AddNtpServices(context.Configuration.GetSection("Ntp").Get<NtpTimeSyncOptions>() ?? new NtpTimeSyncOptions()))
    .Build();

var services = host.Services;
// Nothing here is ever cancelled; each step ends on its own result or time-out.
var ct = CancellationToken.None;

var localizer = services.GetRequiredService<ILocalizer>();
var savedLanguage = await services.GetRequiredService<ILanguagePreferenceStore>().LoadLanguageAsync(ct);
// The stored value goes through LanguageCatalog.Resolve, and only the resolved Code is set. The
// next line reads the language back through CurrentLanguage.
localizer.SetLanguage(LanguageCatalog.Resolve(savedLanguage.Value).Code);
Console.WriteLine($"Language: {localizer.CurrentLanguage.Endonym}, {localizer["app_title"]}");

// A failed synchronization is printed, but the run goes on.
var clock = await services.GetRequiredService<ISynchronizedClock>().EnsureSynchronizedAsync(ct);
Console.WriteLine(clock.IsSuccess
    ? $"Clock: {clock.CorrectedUtc:O} from {clock.Host}, offset {clock.Offset}"
    : $"Clock: not synchronized with {clock.Host}: {clock.ErrorMessage}");

// The Server section must be present. Its Host is saved as the selected server, and the same
// option is used for sign-in below.
var server = services.GetRequiredService<IConfiguration>().GetSection("Server").Get<ServerOption>()!;
Console.WriteLine($"Save selected server {server.Host}: {await services.GetRequiredService<ISelectedServerPreferenceStore>().SaveSelectedHostAsync(server.Host, ct)}");

var session = services.GetRequiredService<AppSessionManager>();
var fuel = services.GetRequiredService<IFuelRequestService>();
var userState = services.GetRequiredService<IUserStateStore>();
// This subscribes before restore or sign-in, so balance pushes that arrive once connected are
// printed; a null balance prints "none".
userState.Changed += (_, snapshot) => Console.WriteLine($"  balance: {snapshot.Balance?.ToString() ?? "none"}");

// Restore is tried first, and the arguments are used to sign in only when it fails.
var restored = await session.RestoreAsync(ct);
Console.WriteLine($"Restore session: {restored}");
if (!restored.IsSuccess)
{
    var signedIn = await session.SignInAsync(server, args[0], args[1], ct);
    Console.WriteLine($"Sign in as {args[0]}: {signedIn}");
    if (!signedIn.IsSuccess)
    {
        return 1;
    }
}

// Each wait is armed before its Load call, so an event raised during or just after the call is not
// missed; the event can arrive after the Load result is printed.
var agents = NextAsync<IReadOnlyList<FuelAgent>>(handler => fuel.AgentsReceived += handler);
Console.WriteLine($"Load fuel agents: {await fuel.LoadAgentsAsync(ct)}");
Console.WriteLine($"  agents: {string.Join(", ", await agents)}");

var requests = NextAsync<IReadOnlyList<FuelRequestEntry>>(handler => fuel.RequestsReceived += handler);
Console.WriteLine($"Load fuel history: {await fuel.LoadRequestsAsync(ct)}");
Console.WriteLine($"  history: {string.Join(", ", await requests)}");

// Sending needs at least one loaded agent; it sends 1 fuel to the first one.
if (fuel.Agents.Count > 0)
{
    var creation = NextAsync<FuelRequestCreation>(handler => fuel.CreationResultReceived += handler);
    Console.WriteLine($"Send 1 fuel to {fuel.Agents[0].Name}: {await fuel.SendRequestAsync(fuel.Agents[0].Id, 1, ct)}");
    Console.WriteLine($"  {await creation}");
}

var mode = await services.GetRequiredService<ITrainerModeService>().ChangeModeAsync(TrainerMode.Pro, ct);
Console.WriteLine($"Change trainer mode to Pro: {mode} {mode.Value}");

var coupons = services.GetRequiredService<ICouponService>();
var activation = await coupons.ActivateCouponAsync(args[2], ct);
Console.WriteLine($"Activate coupon {args[2]}: {activation} {activation.Value}");
var history = await coupons.GetActivatedCouponsAsync(ct);
// Value is null when the history call failed; the empty array then prints nothing after the
// result.
Console.WriteLine($"Activated coupons: {history} {string.Join(", ", history.Value ?? [])}");

var upload = await services.GetRequiredService<ISessionLogUploadService>().UploadAsync(["example run"], "example", ct);
Console.WriteLine($"Upload logs: {upload}");

// Sign-out also clears the stored session, so the next run signs in with the arguments again.
Console.WriteLine($"Sign out: {await session.SignOutAsync(ct)}");
return 0;

// The services answer through events: the next value of one, or a time-out.
static Task<T> NextAsync<T>(Action<EventHandler<T>> subscribe)
{
    // Continuations run asynchronously, so the awaiting code never runs inside the service's event
    // raise.
    var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
    // Only the first value counts; later raises are ignored, and the handler stays subscribed.
    subscribe((_, value) => next.TrySetResult(value));
    // After 10 seconds WaitAsync throws TimeoutException, and nothing here catches it, so the run
    // ends.
    return next.Task.WaitAsync(TimeSpan.FromSeconds(10));
}
