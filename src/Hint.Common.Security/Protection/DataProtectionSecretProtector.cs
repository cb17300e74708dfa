/*
 * Adapts ASP.NET Core Data Protection to ISecretProtector, encrypting and decrypting strings with
 * one protector bound to a fixed purpose string.
 */
using Microsoft.AspNetCore.DataProtection;

namespace Hint.Common.Security.Protection;

public sealed class DataProtectionSecretProtector : ISecretProtector
{
    private readonly IDataProtector _protector;

    public DataProtectionSecretProtector(IDataProtectionProvider provider)
    {
        // Payloads only unprotect under this exact purpose, so changing it orphans saved tokens.
        _protector = provider.CreateProtector("HintDesktop.TokenStore.v1");
    }

    public string Protect(string textToProtect) => _protector.Protect(textToProtect);

    public string Unprotect(string protectedText) => _protector.Unprotect(protectedText);
}
