/*
 * JSON body of the woken call; AppSessionManager copies both values into SessionInfo.
 */
namespace Hint.Integration.Backend.Models;

public sealed record WokenResponseDto(string Woken, long UserId);
