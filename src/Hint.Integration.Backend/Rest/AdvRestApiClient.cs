/*
 * Each public call builds a JSON or multipart body and goes through PostAsync. PostAsync checks
 * the base URL, sends the POST and turns the status into a Result holding the body text. Calls
 * that expect data then pass that text through Parse, which deserializes it. Each caller chooses
 * which error code a 401 becomes, so the same status reads as bad credentials at login and as a
 * bad token elsewhere.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Hint.Common;
using Hint.Domain.Auth;
using Hint.Integration.Backend.Models;

namespace Hint.Integration.Backend.Rest;

/// <summary>
/// JSON over HTTP; server and network failures come back as failed results, never as exceptions.
/// </summary>
public sealed class AdvRestApiClient : IAdvRestApiClient
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, so the anonymous bodies go
    /// out as appId, versionCode and so on, and answers such as {"woken": ..., "userId": ...} bind
    /// to the records.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;

    public AdvRestApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<Result<Uoken>> GenerateUokenAsync(
        string restBaseUrl,
        int appId,
        int versionCode,
        string login,
        string password,
        CancellationToken cancellationToken)
    {
        // A 401 here means the login or password is wrong, not that a token expired.
        var response = Parse<UokenResponse>(await PostAsync(
            restBaseUrl,
            "api/auth/uoken",
            JsonContent.Create(new { appId, versionCode, login, password }, options: JsonOptions),
            AppErrorCode.InvalidCredentials,
            null,
            cancellationToken));
        // Only the token string is kept, wrapped in Uoken.
        return response.IsSuccess
            ? Result<Uoken>.Success(new Uoken(response.Value.Uoken))
            : Result<Uoken>.Fail(response.Error);
    }

    public async Task<Result<WokenResponseDto>> GenerateWokenAsync(
        string restBaseUrl,
        int appId,
        int versionCode,
        Uoken uoken,
        string deviceId,
        CancellationToken cancellationToken)
        => Parse<WokenResponseDto>(await PostAsync(
            restBaseUrl,
            "api/auth/woken",
            JsonContent.Create(new { appId, versionCode, uoken = uoken.Value, deviceId }, options: JsonOptions),
            AppErrorCode.InvalidToken,
            null,
            cancellationToken));

    public async Task<Result<string>> BeginRegistrationAsync(
        string restBaseUrl,
        int appId,
        int versionCode,
        string login,
        string password,
        bool isEmail,
        CancellationToken cancellationToken)
    {
        var response = Parse<RegistrationResponse>(await PostAsync(
            restBaseUrl,
            "api/registration",
            JsonContent.Create(new { appId, versionCode, login, password, isEmail }, options: JsonOptions),
            AppErrorCode.InvalidToken,
            null,
            cancellationToken));
        // The returned RegId is what the send-code and confirm calls take.
        return response.IsSuccess
            ? Result<string>.Success(response.Value.RegId)
            : Result<string>.Fail(response.Error);
    }

    /// <summary>
    /// The regId is escaped so it stays one path segment. A null content sends a POST with no body.
    /// </summary>
    public async Task<Result> SendRegistrationCodeAsync(
        string restBaseUrl,
        string regId,
        CancellationToken cancellationToken)
        => await PostAsync(
            restBaseUrl,
            $"api/registration/{Uri.EscapeDataString(regId)}/code",
            null,
            AppErrorCode.InvalidToken,
            null,
            cancellationToken);

    public async Task<Result<RegistrationConfirmResponseDto>> ConfirmRegistrationCodeAsync(
        string restBaseUrl,
        string regId,
        string code,
        CancellationToken cancellationToken)
        => Parse<RegistrationConfirmResponseDto>(await PostAsync(
            restBaseUrl,
            $"api/registration/{Uri.EscapeDataString(regId)}/confirm",
            JsonContent.Create(new { code }, options: JsonOptions),
            AppErrorCode.InvalidToken,
            null,
            cancellationToken));

    public async Task<Result> UploadLogsAsync(
        string restBaseUrl,
        string authToken,
        string fileName,
        byte[] archiveBytes,
        CancellationToken cancellationToken)
    {
        // The archive is posted as form field "file" under the given file name, typed
        // application/zip, with the token sent as a Bearer header.
        var file = new ByteArrayContent(archiveBytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        var content = new MultipartFormDataContent { { file, "file", fileName } };
        return await PostAsync(restBaseUrl, "api/logs", content, AppErrorCode.InvalidToken, authToken, cancellationToken);
    }

    /// <summary>
    /// Sends one POST and gives the answer's text on success.
    /// </summary>
    private async Task<Result<string>> PostAsync(
        string restBaseUrl,
        string path,
        HttpContent? content,
        AppErrorCode unauthorizedCode,
        string? authToken,
        CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(restBaseUrl, UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            return Result<string>.Fail(new AppError(AppErrorCode.InvalidHost, $"Invalid server address: {restBaseUrl}"));
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, path)) { Content = content };
        if (authToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
        }

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // The body is read before the status is checked, so the error text of a non-success
            // answer becomes the ServerError message.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // A 401 is checked before the success test and gets the caller's code, with the reason
            // phrase or "Unauthorized" as its message.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return Result<string>.Fail(new AppError(unauthorizedCode, response.ReasonPhrase ?? "Unauthorized"));
            }

            return response.IsSuccessStatusCode
                ? Result<string>.Success(body)
                : Result<string>.Fail(new AppError(AppErrorCode.ServerError, body));
        }
        catch (HttpRequestException ex)
        {
            return Result<string>.Fail(new AppError(AppErrorCode.NetworkError, "The server did not answer", ex));
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not ask for is the HttpClient time-out and becomes
            // NetworkError; a caller's own cancellation propagates.
            return Result<string>.Fail(new AppError(AppErrorCode.NetworkError, "The server did not answer in time", ex));
        }
    }

    private static Result<T> Parse<T>(Result<string> response)
    {
        if (!response.IsSuccess)
        {
            return Result<T>.Fail(response.Error);
        }

        try
        {
            // A body holding the JSON literal null deserializes to null and fails as empty, while
            // an empty body throws JsonException and fails as unreadable.
            var value = JsonSerializer.Deserialize<T>(response.Value, JsonOptions);
            return value is null
                ? Result<T>.Fail(new AppError(AppErrorCode.Unexpected, "The server's answer is empty"))
                : Result<T>.Success(value);
        }
        catch (JsonException ex)
        {
            return Result<T>.Fail(new AppError(AppErrorCode.Unexpected, "The server's answer could not be read", ex));
        }
    }

    private sealed record UokenResponse(string Uoken);

    private sealed record RegistrationResponse(string RegId);
}
