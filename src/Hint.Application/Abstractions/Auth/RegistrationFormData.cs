/*
 * Record with the same three values: login, password, and an email flag.
 */
namespace Hint.Application.Abstractions.Auth;

public sealed record RegistrationFormData(string Login, string Password, bool IsEmail);
