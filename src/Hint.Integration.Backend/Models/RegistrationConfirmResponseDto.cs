/*
 * JSON body of a successful registration confirm, read with web naming.
 */
namespace Hint.Integration.Backend.Models;

public sealed record RegistrationConfirmResponseDto(long UserId, string Login);
