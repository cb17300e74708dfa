/*
 * Declares the REST calls to a backend: login and password yield a Uoken, which GenerateWokenAsync
 * takes with a device id; registration runs over calls keyed by a regId string; and a log archive
 * can be uploaded with an auth token. Each call takes the base URL as an argument, so the contract
 * holds no URL state, and each reports its outcome through Result.
 */
using Hint.Common;
using Hint.Domain.Auth;
using Hint.Integration.Backend.Models;

namespace Hint.Integration.Backend.Rest;

public interface IAdvRestApiClient
{
    Task<Result<Uoken>> GenerateUokenAsync(
        string restBaseUrl,
        int appId,
        int versionCode,
        string login,
        string password,
        CancellationToken cancellationToken);

    Task<Result<WokenResponseDto>> GenerateWokenAsync(
        string restBaseUrl,
        int appId,
        int versionCode,
        Uoken uoken,
        string deviceId,
        CancellationToken cancellationToken);

    Task<Result<string>> BeginRegistrationAsync(
        string restBaseUrl,
        int appId,
        int versionCode,
        string login,
        string password,
        bool isEmail,
        CancellationToken cancellationToken);

    /// <summary>
    /// regId is a plain string; BeginRegistrationAsync is the only member here that returns
    /// Result&lt;string&gt;.
    /// </summary>
    Task<Result> SendRegistrationCodeAsync(
        string restBaseUrl,
        string regId,
        CancellationToken cancellationToken);

    Task<Result<RegistrationConfirmResponseDto>> ConfirmRegistrationCodeAsync(
        string restBaseUrl,
        string regId,
        string code,
        CancellationToken cancellationToken);

    Task<Result> UploadLogsAsync(
        string restBaseUrl,
        string authToken,
        string fileName,
        byte[] archiveBytes,
        CancellationToken cancellationToken);
}
